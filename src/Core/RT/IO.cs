/*
 * Maps PLC group buffers onto named IO points and exposes devices by name.
 * IOGroupManager.Initialize reads one IO define file per group and turns each DI, DO, AI or AO
 * element's Address into an offset in that group's buffer. It registers every point in the static
 * IO tables and as an IO.<name> data item, opens a simulator device per group and starts a 50 ms
 * exchange job. Each cycle copies inputs into IO.DI and IO.AI and writes IO.DO and IO.AO back out,
 * while DoItem.SetValue routes DO changes through the interlock rules. DeviceManager builds
 * BaseDevice instances from a model file by class name, and DEVICE.Do dispatches
 * "device.operation" strings to each device's handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.PLC;
using Torrozo.Core.Util;
using Torrozo.TritonC.RT.PLC;
using Torrozo.TritonC.RT.Simulator;

namespace Torrozo.Core.RT.IOCore
{
    public class IoItem<T>
    {
        public string Name { get; internal set; }
        public T Value { get; set; }
    }

    public class DoItem : IoItem<bool>
    {
        public bool SetValue(bool value, out string reason)
        {
            return Singleton<IOGroupManager>.Instance.SetDo(this, value, out reason);
        }
    }

    public static class IO
    {
        /// <summary>
        /// Point tables keyed by name, filled by IOGroupManager.Initialize and then read or written
        /// by the cycle thread and other callers.
        /// </summary>
        public static readonly Dictionary<string, IoItem<bool>> DI = new Dictionary<string, IoItem<bool>>();
        public static readonly Dictionary<string, DoItem> DO = new Dictionary<string, DoItem>();
        public static readonly Dictionary<string, IoItem<float>> AI = new Dictionary<string, IoItem<float>>();
        public static readonly Dictionary<string, IoItem<float>> AO = new Dictionary<string, IoItem<float>>();
    }

    /// <summary>
    /// The maps hold (io define index, buffer offset, name) for each item of one PLC group.
    /// </summary>
    public class IoGroup
    {
        public IDataDevice Device;
        public readonly List<Tuple<int, int, string>> DiMap = new List<Tuple<int, int, string>>();
        public readonly List<Tuple<int, int, string>> DoMap = new List<Tuple<int, int, string>>();
        public readonly List<Tuple<int, int, string>> AiMap = new List<Tuple<int, int, string>>();
        public readonly List<Tuple<int, int, string>> AoMap = new List<Tuple<int, int, string>>();
    }

    public class IOGroupManager
    {
        public readonly Dictionary<string, IoGroup> Groups = new Dictionary<string, IoGroup>();
        /// <summary>
        /// Action elements from the interlock file; each names a DO in its do attribute and holds
        /// Limit conditions.
        /// </summary>
        private List<XElement> _interlock = new List<XElement>();
        private PeriodicJob _job;

        public void Initialize(Dictionary<string, string> ioDefineFiles, string interlockFile, Dictionary<string, int[]> ioBases, List<string> diItemNames)
        {
            foreach (var file in ioDefineFiles)
            {
                var group = new IoGroup();
                // The group's bases give the first word address of DI, DO, AI and AO, in that
                // order; a group missing from ioBases throws KeyNotFoundException.
                int[] bases = ioBases[file.Key];
                foreach (var e in XDocument.Load(file.Value).Root.Elements())
                {
                    int index = (int)e.Attribute("Index");
                    string name = (string)e.Attribute("Name");
                    // Address is word.bit for digital points; analog points use only the word
                    // part.
                    string[] address = ((string)e.Attribute("Address")).Split('.');
                    // Elements with any other name are skipped.
                    switch (e.Name.LocalName)
                    {
                        case "DI":
                            // Digital offsets count bits at 16 per word. For example, Address
                            // 102.5 with a DI base of 100 gives (102 - 100) * 16 + 5 = 37.
                            group.DiMap.Add(Tuple.Create(index, (int.Parse(address[0]) - bases[0]) * 16 + int.Parse(address[1]), name));
                            IO.DI[name] = new IoItem<bool> { Name = name };
                            break;
                        case "DO":
                            group.DoMap.Add(Tuple.Create(index, (int.Parse(address[0]) - bases[1]) * 16 + int.Parse(address[1]), name));
                            IO.DO[name] = new DoItem { Name = name };
                            break;
                        case "AI":
                            // Analog offsets are the word minus the base; for example, 205 with an
                            // AI base of 200 gives 5.
                            group.AiMap.Add(Tuple.Create(index, int.Parse(address[0]) - bases[2], name));
                            IO.AI[name] = new IoItem<float> { Name = name };
                            break;
                        case "AO":
                            group.AoMap.Add(Tuple.Create(index, int.Parse(address[0]) - bases[3], name));
                            IO.AO[name] = new IoItem<float> { Name = name };
                            break;
                    }
                }
                Groups[file.Key] = group;
                group.Device = new SimulatorFinsDataDevice();
                // One immediate cycle fills the points with device values before they are
                // published as data items.
                group.Device.Open(file.Key);
                Cycle(file.Key, group);
            }
            // Adds DI names that have no PLC address. A point whose name appears in no DiMap is
            // never written by the cycle, so it keeps whatever Value others set.
            foreach (var name in diItemNames)
                IO.DI[name] = new IoItem<bool> { Name = name };
            _interlock = XDocument.Load(interlockFile).Root.Elements("Action").ToList();

            // foreach gives each lambda its own item, so IO.<name> reads that point's live Value
            // at poll time.
            foreach (var item in IO.DI.Values)
                DATA.Subscribe("IO." + item.Name, () => item.Value);
            foreach (var item in IO.DO.Values)
                DATA.Subscribe("IO." + item.Name, () => item.Value);
            foreach (var item in IO.AI.Values.Concat(IO.AO.Values))
                DATA.Subscribe("IO." + item.Name, () => item.Value);

            // Every 50 ms the job runs Cycle for each group in turn.
            _job = new PeriodicJob(50, () =>
            {
                foreach (var group in Groups)
                    Cycle(group.Key, group.Value);
                return true;
            }, "IO Group Thread", true, true);
            LOG.Write("IOGroupManager initialized, " + Groups.Count + " group(s)");
        }

        public void Terminate()
        {
            if (_job != null)
                _job.Stop();
            foreach (var group in Groups.Values)
                group.Device.Close();
        }

        private void Cycle(string name, IoGroup group)
        {
            object read = group.Device.Read<PLC_INPUT_DATA>(name);
            // A null read skips the whole cycle, including the output write, so points keep their
            // last values.
            if (read == null)
                return;
            var input = (PLC_INPUT_DATA)read;
            foreach (var m in group.DiMap)
                IO.DI[m.Item3].Value = input.DI[m.Item2] != 0;
            foreach (var m in group.AiMap)
                IO.AI[m.Item3].Value = input.AI[m.Item2];

            // Each buffer is sized to the highest mapped offset plus one. For example, DO offsets
            // 3 and 37 give a 38-byte DO array, and with no mappings DefaultIfEmpty yields 0 and
            // an empty array. Unmapped slots below the maximum are sent as 0.
            var output = new PLC_OUTPUT_DATA { DO = new byte[group.DoMap.Select(m => m.Item2 + 1).DefaultIfEmpty().Max()], AO = new float[group.AoMap.Select(m => m.Item2 + 1).DefaultIfEmpty().Max()] };
            foreach (var m in group.DoMap)
                output.DO[m.Item2] = IO.DO[m.Item3].Value ? (byte)1 : (byte)0;
            foreach (var m in group.AoMap)
                output.AO[m.Item2] = IO.AO[m.Item3].Value;
            // The full output image goes to the device every cycle, not only the points that
            // changed.
            group.Device.Write(name, output);
        }

        /// <summary>
        /// A DO may be switched on only while every limit of each interlock rule for it holds.
        /// </summary>
        internal bool SetDo(DoItem item, bool value, out string reason)
        {
            reason = string.Empty;
            // Switching a DO off is never checked against interlocks.
            if (value)
            {
                // Several rules may name the same DO, and all of them are checked.
                foreach (var rule in _interlock.Where(r => (string)r.Attribute("do") == item.Name))
                {
                    foreach (var limit in rule.Elements("Limit"))
                    {
                        string di = (string)limit.Attribute("di");
                        // A limit names either a di or a do point; a name missing from its table
                        // throws KeyNotFoundException, as does a missing value attribute on the
                        // bool cast.
                        bool actual = di != null ? IO.DI[di].Value : IO.DO[(string)limit.Attribute("do")].Value;
                        if (actual != (bool)limit.Attribute("value"))
                        {
                            // The first failing limit ends the check: its rule's reason is
                            // returned and posted as a warning, and the DO keeps its old value.
                            reason = (string)rule.Attribute("reason");
                            EV.PostMessage("System", EventEnum.DefaultWarning, "System", "Interlock: " + reason);
                            return false;
                        }
                    }
                }
            }
            // Only the cached Value changes here; the PLC receives it on the next cycle's output
            // write.
            item.Value = value;
            return true;
        }
    }
}

namespace Torrozo.Core.RT.Device
{
    public abstract class BaseDevice
    {
        public string Name { get; set; }
        public string Module { get; set; }
        public abstract object Data { get; }
        /// <summary>
        /// Marked protected internal so subclasses can register handlers by operation name and
        /// DEVICE.Do can look them up.
        /// </summary>
        protected internal readonly Dictionary<string, Func<object[], bool>> Operations = new Dictionary<string, Func<object[], bool>>();
    }

    public class DeviceManager
    {
        internal readonly Dictionary<string, BaseDevice> Devices = new Dictionary<string, BaseDevice>();

        public void Initialize(string modelFile, string module)
        {
            foreach (var e in XDocument.Load(modelFile).Root.Elements("Device"))
            {
                // Class must be a type name that Type.GetType can resolve, with a public
                // parameterless constructor; otherwise Initialize throws.
                var device = (BaseDevice)Activator.CreateInstance(Type.GetType((string)e.Attribute("Class"), true));
                device.Name = (string)e.Attribute("Name");
                // A device with no Module attribute takes the module passed in.
                device.Module = (string)e.Attribute("Module") ?? module;
                Devices[device.Name] = device;
                // Each device gets one key, for example Device.PM1.Lid for module PM1 and device
                // Lid. The getter reads device.Data at each poll.
                DATA.Subscribe(string.Format("Device.{0}.{1}", device.Module, device.Name), () => device.Data);
            }
            // The handler treats args[0] as the device name and args[1] as the operation, and
            // passes the rest on. For example, ("Lid", "Open", 5) calls Lid's Open handler with
            // {5}.
            OP.Subscribe("DeviceOperation", (name, args) => DEVICE.Do(string.Format("{0}.{1}", args[0], args[1]), 0, true, args.Skip(2).ToArray()));
            LOG.Write("DeviceManager initialized, " + Devices.Count + " device(s)");
        }

        public void Terminate()
        {
        }
    }

    public static class DEVICE
    {
        public static bool Do(string operation, int timeout, bool sync, params object[] args)
        {
            string[] parts = operation.Split('.');
            BaseDevice device;
            Func<object[], bool> handler = null;
            // The split must give exactly two parts. A missing dot, an extra dot, an unknown
            // device or an unknown operation all post a warning and return false.
            if (parts.Length != 2 || !Singleton<DeviceManager>.Instance.Devices.TryGetValue(parts[0], out device) || !device.Operations.TryGetValue(parts[1], out handler))
            {
                EV.PostMessage("System", EventEnum.DefaultWarning, "System", "Undefined device operation " + operation);
                return false;
            }
            // The handler runs on the caller's thread, and its result is returned unchanged.
            return handler(args);
        }
    }
}

namespace Torrozo.Core.Common.DeviceData
{
    public enum LidStatus
    {
        Open,
        Close,
        Unknown
    }

    public class AITLidData
    {
        public LidStatus Status { get; set; }
    }
}
