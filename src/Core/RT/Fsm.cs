/*
 * Defines the message-driven base class for runtime entities, plus several device, simulator and
 * force-value contracts. Entity.Start launches a background thread that waits up to 100 ms for a
 * queued message, handles it if one arrived, and then calls Monitor. Monitor therefore runs after
 * each message and after each empty wait. PostMsg can be called from any thread, because the
 * BlockingCollection hands messages over to the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Torrozo.Core.RT.Log;
using Torrozo.TritonC.RT.PLC;

namespace Torrozo.Core.RT.Fsm
{
    public interface IEntity
    {
        bool Check(int msg, out string reason, params object[] args);
        void PostMsg(object msg, params object[] args);
    }

    public enum FSM_MSG
    {
        /// <summary>
        /// Numbering starts at 1000, so the following members are 1001 and 1002.
        /// </summary>
        TC_ALARM_STEP_ABORT = 1000,
        TC_ALARM_RECIPE_ABORT,
        TC_ALARM_ABORT
    }

    /// <summary>
    /// Messages are queued and handled one at a time on the entity's own thread, which also
    /// calls Monitor every cycle.
    /// </summary>
    public abstract class Entity
    {
        private readonly BlockingCollection<Tuple<int, object[]>> _queue = new BlockingCollection<Tuple<int, object[]>>();
        /// <summary>
        /// Marked volatile so the worker sees Stop's write. The loop ends after its current wait of
        /// at most 100 ms, and any messages still queued are not handled.
        /// </summary>
        private volatile bool _running;

        public void Start()
        {
            _running = true;
            // A background thread does not keep the process alive, and the thread name is the
            // concrete entity type.
            new Thread(Run) { Name = GetType().Name, IsBackground = true }.Start();
        }

        public void Stop()
        {
            _running = false;
        }

        public void PostMsg(object msg, params object[] args)
        {
            // msg is converted to int, so enum members such as FSM_MSG values pass as their
            // numbers. A value that cannot convert throws on the caller's thread, before anything
            // is queued.
            _queue.Add(Tuple.Create(Convert.ToInt32(msg), args ?? new object[0]));
        }

        private void Run()
        {
            while (_running)
            {
                try
                {
                    Tuple<int, object[]> msg;
                    if (_queue.TryTake(out msg, 100))
                        Handle(msg.Item1, msg.Item2);
                    Monitor();
                }
                catch (Exception ex)
                {
                    // An exception from Handle or Monitor is logged and the loop goes on to the
                    // next cycle.
                    LOG.Error(GetType().Name, ex);
                }
            }
        }

        protected abstract void Handle(int msg, object[] args);

        protected abstract void Monitor();
    }
}

namespace Torrozo.Core.RT.PLC
{
    public enum BlockType
    {
        WR,
        D
    }

    public interface IDataDevice
    {
        bool IsOpened { get; }
        bool Open();
        void Close();
        object Read<T>(string type);
        bool Write<T>(string type, T buffer);
        List<string> GetTypes();
        bool IsOpen(string type);
        bool Open(string type);
        void Close(string type);
    }
}

namespace Torrozo.Jet.RT.Simulator
{
    public interface ISimulatorManager
    {
        object Read(string type);
        void Write(string type, PLC_OUTPUT_DATA data);
    }
}

namespace Torrozo.Core.RT.Simulator
{
    public interface IDataBuffer<TIn, TOut>
    {
        TIn Input { get; set; }
        TOut Output { get; set; }
        bool Write(TOut data);
    }

    public class DiForce
    {
        public readonly ConcurrentDictionary<string, bool> ForceValues = new ConcurrentDictionary<string, bool>();
    }

    public class AiForce
    {
        public readonly ConcurrentDictionary<string, float> ForceValues = new ConcurrentDictionary<string, float>();
    }
}
