/*
 * Provides the shared test host. AppFixture builds one RtApplication for the whole "App"
 * collection, enqueues every event the event manager fires into a static queue, and terminates the
 * application on dispose. AppTest, the base of the test classes in that collection, returns the
 * machine to a known state before each test: it drops forced inputs, aborts, switches to manual
 * mode, resets, waits for Idle, and then empties the event queue. Its static helpers read values
 * through DATA.Poll, poll conditions with a timeout, open WCF channels, and drive the chamber to
 * vacuum or atmosphere.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Simulator;
using Torrozo.Core.Util;
using Torrozo.RT;
using Xunit;

namespace TritonC.RT.Tests
{
    /// <summary>
    /// Starts the program once, as Program.Main does, against the local PostgreSQL.
    /// </summary>
    public class AppFixture : IDisposable
    {
        /// <summary>
        /// This queue is static so that AppTest's static helpers can reach it. AppTest empties it
        /// at the start of each test.
        /// </summary>
        internal static readonly ConcurrentQueue<EventItem> Events = new ConcurrentQueue<EventItem>();
        internal readonly RtApplication App;

        public AppFixture()
        {
            App = new RtApplication();
            // The fixture is built once per collection, so this handler is attached only once.
            Singleton<EventManager>.Instance.FireEvent += Events.Enqueue;
        }

        public void Dispose()
        {
            App.Terminate();
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    [Collection("App")]
    public abstract class AppTest
    {
        protected AppTest()
        {
            // Forces left by an earlier test are cleared, followed by a 500 ms pause, but only
            // when any are set, and always before the abort and reset below.
            var force = Singleton<DiForce>.Instance.ForceValues;
            if (!force.IsEmpty)
            {
                force.Clear();
                Thread.Sleep(500);
            }
            OP.DoOperation("ABORT");
            OP.DoOperation("SET_MANUAL_MODE");
            OP.DoOperation("RESET");
            // A failed wait here fails the test in its constructor after the default 20 seconds.
            Wait(() => State == "Idle" && !(bool)Poll("PM.IsAutoMode"));
            EventItem item;
            // Draining after the reset means events raised by the reset itself are not seen by
            // Posted in the test.
            while (Events.TryDequeue(out item))
            {
            }
        }

        protected static ConcurrentQueue<EventItem> Events
        {
            get { return AppFixture.Events; }
        }

        protected static string State
        {
            get { return (string)DATA.Poll("PM.State"); }
        }

        protected static object Poll(string key)
        {
            return DATA.Poll(key);
        }

        /// <summary>
        /// The polled value is unboxed, so it must be a float; AI("Vacuum") or a missing key throws
        /// instead of returning a number.
        /// </summary>
        protected static float AI(string name)
        {
            return (float)DATA.Poll("IO." + name);
        }

        protected static bool DIO(string name)
        {
            return (bool)DATA.Poll("IO." + name);
        }

        /// <summary>
        /// The condition is checked before the deadline, so a condition that is already true passes
        /// at once. Otherwise the condition is polled every 50 ms, and the assertion fails on the
        /// first false check after the deadline.
        /// </summary>
        protected static void Wait(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Matches a substring of Description, checked across every event queued since the last
        /// drain.
        /// </summary>
        protected static bool Posted(string eventEnum, string text)
        {
            return Events.Any(e => e.EventEnum == eventEnum && e.Description.Contains(text));
        }

        protected static void WaitPosted(string eventEnum, string text)
        {
            Wait(() => Posted(eventEnum, text));
        }

        /// <summary>
        /// Raises the receive limit from WCF's default of 65536 bytes so that large replies fit.
        /// The address is the WcfBaseAddress app setting plus "/" plus the service name.
        /// </summary>
        protected static T Client<T>(string service)
        {
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
            return new ChannelFactory<T>(binding, ConfigurationManager.AppSettings["WcfBaseAddress"] + "/" + service).CreateChannel();
        }

        /// <summary>
        /// Stops the pump only after the Vacuum input is true, then waits for Idle.
        /// </summary>
        protected static void PumpToVacuum()
        {
            OP.DoOperation("PUMP");
            Wait(() => DIO("Vacuum"));
            OP.DoOperation("StopPump");
            Wait(() => State == "Idle");
        }

        /// <summary>
        /// Does nothing when ATM already reads true, so it is cheap to call at the start of any
        /// test.
        /// </summary>
        protected static void VentToAtm()
        {
            if (!DIO("ATM"))
            {
                OP.DoOperation("VENT");
                Wait(() => DIO("ATM") && State == "Idle");
            }
        }
    }
}
