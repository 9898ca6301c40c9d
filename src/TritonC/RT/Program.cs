/*
 * Entry point of the runtime process. It hooks handlers for exceptions on the UI thread and on
 * other threads, then runs RtApplication's message loop. Any exception reaching either handler is
 * logged and shown with the current time, and then the process exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Torrozo.Core.RT.Log;
using Torrozo.RT;

namespace Torrozo.TritonC.RT
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
            Application.ThreadException += ThreadHandler;
            // CatchException sends UI-thread exceptions to ThreadException instead of the default
            // dialog; WinForms requires this call before any window is created, so it precedes
            // Run.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new RtApplication());
        }

        static private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            Application.ThreadException -= ThreadHandler;
        }

        /// <summary>
        /// A single delegate instance kept in a static field, so ProcessExit removes exactly the
        /// handler that Main added.
        /// </summary>
        private static ThreadExceptionEventHandler ThreadHandler = new ThreadExceptionEventHandler(Application_ThreadException);

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ShowMessageDialog(e.Exception);
        }

        static private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ShowMessageDialog(e.ExceptionObject as Exception);
        }

        static private void ShowMessageDialog(Exception ex)
        {
            try
            {
                LOG.Write(ex);
                string info = String.Format("TritonC RT进程异常退出：{0}。\n", DateTime.Now);
                MessageBox.Show(info + ex.Message);
            }
            finally
            {
                // Runs in finally so the process exits with code 0 even when logging or the
                // message box throws.
                Environment.Exit(0);
            }
        }
    }
}
