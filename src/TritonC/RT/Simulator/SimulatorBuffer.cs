/*
 * Simulated PLC IO image. It keeps input arrays (DI, AI) and output arrays (DO, AO) and maps IO
 * names and definition indices to array slots through tuple lists given to Initialize. Simulation
 * code sets inputs by name or copies a DO value into a DI. Write copies controller output into the
 * image. Forced values from DiForce and AiForce override what callers set. Initialize must run
 * before any Find, Set or Get, because the maps are null until then.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.PLC;
using Torrozo.Core.RT.Simulator;
using Torrozo.Core.Util;
using Torrozo.TritonC.RT.PLC;

namespace Torrozo.TritonC.RT.Simulator
{
    public class SimulatorBuffer : IDataBuffer<PLC_INPUT_DATA, PLC_OUTPUT_DATA>
    {
        private PLC_INPUT_DATA _input;
        public PLC_INPUT_DATA Input
        {
            get { return _input; }
            set { _input = value; }
        }

        private PLC_OUTPUT_DATA _output;
        public PLC_OUTPUT_DATA Output
        {
            get { return _output; }
            set { _output = value; }
        }

        /// <summary>
        /// Each tuple holds the IO definition index (Item1), the slot in the matching array (Item2)
        /// and the name (Item3). Lookups scan the list linearly.
        /// </summary>
        private List<Tuple<int, int, string>> _diMap;
        private List<Tuple<int, int, string>> _doMap;

        private List<Tuple<int, int, string>> _aiMap;
        private List<Tuple<int, int, string>> _aoMap;

        /// <summary>
        /// Every array has a fixed size of 200, so each mapped Item2 must be between 0 and 199.
        /// </summary>
        public SimulatorBuffer()
        {
            _input = new PLC_INPUT_DATA();
            _input.DI = new byte[200];
            _input.AI = new float[200];

            _output = new PLC_OUTPUT_DATA();
            _output.DO = new byte[200];
            _output.AO = new float[200];
        }

        public void Initialize(List<Tuple<int, int, string>> diMap, List<Tuple<int, int, string>> doMap,
            List<Tuple<int, int, string>> aiMap, List<Tuple<int, int, string>> aoMap)
        {
            _diMap = diMap;
            _doMap = doMap;
            _aiMap = aiMap;
            _aoMap = aoMap;
        }

        public Tuple<int, int, string> FindAI(string name)
        {
            // List.Find returns the first matching tuple, or null when none matches.
            return _aiMap.Find(item=>item.Item3 == name);
        }

        public Tuple<int, int, string> FindAI(int iodefineIndex)
        {
            return _aiMap.Find(item=>item.Item1 == iodefineIndex);
        }

        public Tuple<int, int, string> FindAO(string name)
        {
            return _aoMap.Find(item => item.Item3 == name);
        }

        public Tuple<int, int, string> FindAO(int iodefineIndex)
        {
            return _aoMap.Find(item => item.Item1 == iodefineIndex);
        }

        public Tuple<int, int, string> FindDI(string name)
        {
            return _diMap.Find(item => item.Item3 == name);
        }

        public Tuple<int, int, string> FindDI(int iodefineIndex)
        {
            return _diMap.Find(item => item.Item1 == iodefineIndex);
        }

        public Tuple<int, int, string> FindDO(int iodefineIndex)
        {
            return _doMap.Find(item => item.Item1 == iodefineIndex);
        }

        public Tuple<int, int, string> FindDO(string name)
        {
            return _doMap.Find(item=>item.Item3 == name);
        }

        /// <summary>
        /// The Update methods have empty bodies; inputs change only through the Set methods.
        /// </summary>
        public void UpdateDI(bool[] values)
        {
        }

        #region Override configure simulate io
        public void SetDI(string name, bool value)
        {
            if (value)
                SetDI(name, 1);
            else
                SetDI(name, 0);
        }

        public void SetDI(string name, byte value)
        {
            // A forced value overrides the argument: if the name is forced to true, SetDI(name, 0)
            // still stores 1.
            if (Singleton<DiForce>.Instance.ForceValues.ContainsKey(name))
                value = Singleton<DiForce>.Instance.ForceValues[name] ? (byte)1 : (byte)0;

            var diItem = FindDI(name);
            // Names without a DI mapping are ignored silently.
            if (diItem != null)
            {
                _input.DI[diItem.Item2] = value;
            }
        }

        /// <summary>
        /// Copies the current DO slot into the DI through SetDI, so DI forcing still applies. An
        /// unknown DO name leaves the DI unchanged.
        /// </summary>
        public void SetDI(string diName, string doName)
        {
            var doItem = FindDO(doName);
            if (doItem == null)
                return;

            SetDI(diName, _output.DO[doItem.Item2]);
        }

        public void SetAI(string aiName, float value)
        {
            if (Singleton<AiForce>.Instance.ForceValues.ContainsKey(aiName))
                value = Singleton<AiForce>.Instance.ForceValues[aiName];

            var aiItem = FindAI(aiName);
            if (aiItem != null)
            {
                _input.AI[aiItem.Item2] = value;
            }
        }

        public float GetAI(string aiName)
        {
            var item = FindAI(aiName);
            if (item != null)
            {
                return _input.AI[item.Item2];
            }
            // Unknown names read as 0, the same as a mapped channel holding 0.
            return 0;
        }

        public float GetAO(string aoName)
        {
            var item = FindAO(aoName);
            if (item != null)
            {
                return _output.AO[item.Item2];
            }
            return 0;
        }

        public byte GetDI(string diName)
        {
            var item = FindDI(diName);
            if (item != null)
            {
                return _input.DI[item.Item2];
            }
            return 0;
        }

        public byte GetDO(string doName)
        {
            var item = FindDO(doName);
            if (item != null)
            {
                return _output.DO[item.Item2];
            }
            return 0;
        }
        #endregion

        public void UpdateAI(float[] values)
        {
        }

        public void UpdateDO(bool[] values)
        {
        }

        public void UpdateAO(float[] values)
        {
        }

        /// <summary>
        /// Copies each incoming array into the image starting at index 0. An input longer than 200
        /// makes Array.Copy throw ArgumentException.
        /// </summary>
        public bool Write(PLC_OUTPUT_DATA data)
        {
            //1. 写数据
            Array.Copy(data.DO, _output.DO, data.DO.Length);
            Array.Copy(data.AO, _output.AO, data.AO.Length);
            return true;
        }
    }
}
