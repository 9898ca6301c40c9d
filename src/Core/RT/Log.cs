/*
 * Appends timestamped lines to a daily log file in the log directory, named by the local date as
 * yyyyMMdd.log. One static lock serializes every writer in this process, and the manager's methods
 * only write marker lines.
 */
using System;
using System.IO;
using Torrozo.Common.Util;

namespace Torrozo.Core.RT.Log
{
    public class LogManager
    {
        public void Initialize()
        {
            LOG.Write("LogManager initialized");
        }

        public void Terminate()
        {
            LOG.Write("LogManager terminated");
        }
    }

    public static class LOG
    {
        private static readonly object _lock = new object();

        public static void Write(string message)
        {
            lock (_lock)
            {
                // The file is opened, appended and closed on each call, and the date in its name
                // changes at local midnight, so each day gets its own file.
                File.AppendAllText(PathManager.GetLogDir() + DateTime.Now.ToString("yyyyMMdd") + ".log",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
            }
        }

        public static void Write(Exception ex)
        {
            Write(ex == null ? "null exception" : ex.ToString());
        }

        public static void Error(string message, Exception ex)
        {
            // The exception's ToString adds its type, message and stack trace; a null ex leaves
            // the message followed by ": ".
            Write(message + ": " + ex);
        }
    }
}
