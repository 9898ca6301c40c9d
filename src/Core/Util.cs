/*
 * Small shared helpers: a lazily created instance per type, a thread that runs a job at a fixed
 * interval until stopped, a bounded queue that drops its oldest item when full, folder paths under
 * the application base directory, and a switch of the UI culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Torrozo.Core.Util
{
    public class Singleton<T> where T : class, new()
    {
        /// <summary>
        /// Lazy with true is thread-safe, so concurrent first reads still create a single T; it is
        /// created on the first Instance read.
        /// </summary>
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T(), true);

        public static T Instance
        {
            get { return _instance.Value; }
        }
    }

    public class PeriodicJob
    {
        private readonly Thread _thread;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);

        public PeriodicJob(int intervalMs, Func<bool> job, string name, bool startNow, bool isBackground)
        {
            // The job runs once at start and then after each wait. Setting the stop event ends the
            // wait early and ends the loop, and a job that returns false ends it too. A thrown
            // exception is logged and the loop goes on.
            _thread = new Thread(() =>
            {
                do
                {
                    try
                    {
                        if (!job())
                            break;
                    }
                    catch (Exception ex)
                    {
                        RT.Log.LOG.Error(name, ex);
                    }
                }
                while (!_stop.WaitOne(intervalMs));
            }) { Name = name, IsBackground = isBackground };
            if (startNow)
                _thread.Start();
        }

        public void Stop()
        {
            _stop.Set();
        }
    }

    public class FixSizeQueue<T>
    {
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly int _capacity;

        public FixSizeQueue(int capacity)
        {
            _capacity = capacity;
        }

        public void Enqueue(T item)
        {
            lock (_queue)
            {
                // A full queue drops its oldest item first, so with capacity 3 holding 1, 2, 3,
                // enqueuing 4 leaves 2, 3, 4.
                if (_queue.Count >= _capacity)
                    _queue.Dequeue();
                _queue.Enqueue(item);
            }
        }

        /// <summary>
        /// item is left unchanged when the queue is empty.
        /// </summary>
        public bool TryDequeue(ref T item)
        {
            lock (_queue)
            {
                if (_queue.Count == 0)
                    return false;
                item = _queue.Dequeue();
                return true;
            }
        }
    }
}

namespace Torrozo.Common.Util
{
    public static class PathManager
    {
        public static string GetCfgDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config") + Path.DirectorySeparatorChar;
        }

        public static string GetLogDir()
        {
            // Only the log folder is created here if missing; the config and recipe paths are
            // returned as they are.
            return Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs")).FullName + Path.DirectorySeparatorChar;
        }

        public static string GetRecipeDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recipes") + Path.DirectorySeparatorChar;
        }
    }
}

namespace Torrozo.Core.Utilities
{
    public static class CultureSupported
    {
        public static void UpdateCoreCultureResource(string culture)
        {
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(culture);
            Thread.CurrentThread.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture;
        }
    }
}
