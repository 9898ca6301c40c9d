/*
 * Exposes a simulated PLC through the IDataDevice interface. Open builds a SimulatorTritonC and
 * marks the device open, and Read and Write pass calls through to it. The overloads that take a
 * type ignore that argument and act on the single shared state.
 */
using System;
using System.Collections.Generic;
using Torrozo.Jet.RT.Simulator;
using Torrozo.Core.RT.PLC;
using Torrozo.TritonC.RT.PLC;

namespace Torrozo.TritonC.RT.Simulator
{
    public class SimulatorFinsDataDevice: IDataDevice
    {
        ISimulatorManager _simulator;
        public bool IsOpened
        {
            get
            {
                return _isOpened;
            }
        }

        public bool Open()
        {
            _simulator = new SimulatorTritonC();
            _types = new List<string> { "local" };
            _isOpened = true;
            return true;
        }

        public void Close()
        {
            _isOpened = false;
        }

        /// <summary>
        /// T is ignored here. Before Open, the simulator field is null, so the call throws, the
        /// exception is logged, and null is returned.
        /// </summary>
        public object Read<T>(string type)
        {
            try
            {
                return _simulator.Read(type);
            }
            catch (Exception e)
            {
                Core.RT.Log.LOG.Write(e);
            }
            return null;
        }

        /// <summary>
        /// Returns false after a logged failure; a buffer that is not PLC_OUTPUT_DATA fails the
        /// cast.
        /// </summary>
        public bool Write<T>(string type, T buffer)
        {
            try
            {
                _simulator.Write(type, (PLC_OUTPUT_DATA)(object)buffer);
            }
            catch (Exception e)
            {
                Core.RT.Log.LOG.Write(e);
                return false;
            }
            return true;
        }


        private bool _isOpened;

        /// <summary>
        /// The list starts with two entries, but Open replaces it with a list holding only local.
        /// </summary>
        private List<string> _types = new List<string> { "local", "remote" };

        public List<string> GetTypes()
        {
            return _types;
        }

        /// <summary>
        /// Reports the one shared flag, whatever type is passed.
        /// </summary>
        public bool IsOpen(string type)
        {
            return IsOpened;
        }

        public bool Open(string type)
        {
            return Open();
        }

        public void Close(string type)
        {
            Close();
        }
    }
}
