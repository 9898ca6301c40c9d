// Stand-in for the FabConnect SECS/GEM library (no HSMS/TCP transport).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using FabConnect.SecsGemInterface.Common;
using FabConnect.SecsGemInterface.Common.ToolModel;
using Values = System.Collections.Concurrent.ConcurrentDictionary<string, object>;
using Report = System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<string, string>>;

namespace FabConnect.SecsGemInterface.GemModel
{
    public enum CommunicationState { DISABLED, NOT_COMMUNICATING, COMMUNICATING }

    public enum ControlState { EQUIPMENT_OFFLINE, EQUIPMENT_ONLINE }

    public enum ControlRemoteSwitch { LOCAL, REMOTE }

    public enum SpoolingState { INACTIVE, ACTIVE }

    public static class GEMVariables
    {
        public const string SpoolCountActual = "SpoolCountActual", SpoolCountTotal = "SpoolCountTotal",
            SpoolFullTime = "SpoolFullTime", SpoolStartTime = "SpoolStartTime", SpoolEnabled = "SpoolEnabled";
    }

    public class GEMController
    {
        private static readonly object Sync = new object();
        private Values[] _values = new Values[3];
        private List<string> _events = new List<string>(), _alarms = new List<string>();
        private string _logDir;

        public event EventHandler<SECsEventArgs> CommunicationStateChanged, ControlStateChanged;
        public event Func<SECsTransaction, bool> RemoteCommandS2F49In;
        public event EventHandler<SECsPrimaryInEventArgs> PrimaryMessageIn;

        public bool ShowTrialMessageBox { get; set; }
        public EquipmentModel EquipmentModel { get; private set; }
        public GEMServices Services { get; } = new GEMServices();
        public CommunicationState CommunicationState { get; private set; }
        public ControlState ControlState { get; private set; }
        public ControlRemoteSwitch ControlRemoteSwitch { get; private set; }
        public SpoolingState SpoolingState { get; }
        public bool IsConnected => CommunicationState == CommunicationState.COMMUNICATING;
        private string States => CommunicationState + " " + ControlState + " " + ControlRemoteSwitch;

        public void Initialize(string modelFile, string logDir)
        {
            _logDir = Directory.CreateDirectory(logDir).FullName;
            var root = XDocument.Load(modelFile).Root;
            var model = new EquipmentModel();
            model.StatusVariables.SVIDCollection.AddRange(Variables(root, "SV"));
            model.DataVariables.DVIDCollection.AddRange(Variables(root, "DV"));
            _values = new[] { "SV", "EC", "DV" }.Select(k => new Values(root.Elements(k).ToDictionary(e => (string)e.Attribute("name"), e => (object)((string)e.Attribute("value") ?? "")))).ToArray();
            _events = Enabled(root, "Event");
            _alarms = Enabled(root, "Alarm");
            EquipmentModel = model;
            SECsHost.Controller = this;
            Log("Loaded " + modelFile);
        }

        private static IEnumerable<VariableType> Variables(XElement root, string kind) => root.Elements(kind).Select(e => new VariableType
        {
            logicalName = (string)e.Attribute("name"), valueType = (SECSFormats)Enum.Parse(typeof(SECSFormats), (string)e.Attribute("format") ?? "asciiFMT")
        });

        private static List<string> Enabled(XElement root, string kind) => root.Elements(kind).Where(e => (bool)e.Attribute("enabled")).Select(e => (string)e.Attribute("name")).ToList();

        public void SetEnable() => SetStates(CommunicationState.COMMUNICATING, null, null);
        public void SetDisable() => SetStates(CommunicationState.DISABLED, null, null);
        public void SetOnline() => SetStates(null, ControlState.EQUIPMENT_ONLINE, null);
        public void SetOffline() => SetStates(null, ControlState.EQUIPMENT_OFFLINE, null);
        public void SetLocal() => SetStates(null, null, ControlRemoteSwitch.LOCAL);
        public void SetRemote() => SetStates(null, null, ControlRemoteSwitch.REMOTE);

        private void SetStates(CommunicationState? comm, ControlState? control, ControlRemoteSwitch? remote)
        {
            lock (Sync)
            {
                string before = States;
                CommunicationState = comm ?? CommunicationState;
                ControlState = control ?? ControlState;
                ControlRemoteSwitch = remote ?? ControlRemoteSwitch;
                if (States == before)
                {
                    return;
                }
                Log(States);
            }
            (comm == null ? ControlStateChanged : CommunicationStateChanged)?.Invoke(this, new SECsEventArgs());
        }

        public string GetAttribute(string name, AttributeType type)
        {
            object value = null;
            _values[(int)type]?.TryGetValue(name, out value);
            return value?.ToString();
        }

        public bool SetAttribute(string name, AttributeType type, string value) => Set(name, type, value);
        public bool SetListAttribute(string name, AttributeType type, SECsDataItem value) => Set(name, type, value);
        public void SetCurrentSelectedProgram(string name) => Set("PPExecName", AttributeType.SVID, name);
        public ArrayList GetAllEnabledEvents() => new ArrayList(_events);
        public ArrayList GetAllEnabledAlarms() => new ArrayList(_alarms);

        private bool Set(string name, AttributeType type, object value)
        {
            var values = _values[(int)type];
            if (values == null || !values.ContainsKey(name))
            {
                return false;
            }
            values[name] = value ?? "";
            if (type == AttributeType.ECV)
            {
                Log("EC " + name + " = " + value);
            }
            return true;
        }

        public bool SendCollectionEvent(string name)
        {
            if (!_events.Contains(name))
            {
                return false;
            }
            var report = new Report(name, _values[2].ToDictionary(p => p.Key, p => p.Value.ToString()));
            return Deliver("S6F11 " + name + " " + string.Join(", ", report.Value), () => SECsHost.ReceivedEvents.Enqueue(report));
        }

        public bool SetAlarm(string tag) => _alarms.Contains(tag) && Deliver("S5F1 " + tag, () => SECsHost.ReceivedAlarms.Enqueue(tag));

        private bool Deliver(string text, Action send)
        {
            bool sent = IsConnected && ControlState == ControlState.EQUIPMENT_ONLINE;
            Log(text + (sent ? "" : " (not sent)"));
            if (sent)
            {
                send();
            }
            return sent;
        }

        public void SendReply(SECsMessage msg, int transactionId)
        {
            Log("Reply " + transactionId + " " + msg);
            SECsHost.Replies.TryUpdate(transactionId, msg, null);
        }

        internal void Dispatch(SECsMessage primary, int id)
        {
            Log("Primary " + id + " " + primary);
            int code = primary.Stream * 100 + primary.Function;
            if (code == 249)
            {
                RemoteCommandS2F49In?.Invoke(new SECsTransaction { Id = id, Primary = primary });
            }
            else if (Enum.IsDefined(typeof(PrimaryEventType), code))
            {
                PrimaryMessageIn?.Invoke(this, new SECsPrimaryInEventArgs { EventId = (PrimaryEventType)code, Inputs = primary, TransactionID = id });
            }
        }

        private void Log(string text)
        {
            lock (Sync)
            {
                try
                {
                    File.AppendAllText(Path.Combine(_logDir, "FabConnect_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        DateTime.Now.ToString("HH:mm:ss.fff ") + text + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public static class SECsHost
    {
        public static readonly ConcurrentQueue<Report> ReceivedEvents = new ConcurrentQueue<Report>();
        public static readonly ConcurrentQueue<string> ReceivedAlarms = new ConcurrentQueue<string>();
        internal static readonly ConcurrentDictionary<int, SECsMessage> Replies = new ConcurrentDictionary<int, SECsMessage>();
        internal static volatile GEMController Controller;
        private static int _lastId;

        public static SECsMessage Send(SECsMessage primary)
        {
            var gem = Controller;
            SECsMessage reply = null;
            if (gem != null && gem.IsConnected)
            {
                int id = Interlocked.Increment(ref _lastId);
                Replies[id] = null;
                gem.Dispatch(primary, id);
                Replies.TryRemove(id, out reply);
            }
            return reply;
        }
    }

    public class GEMServices
    {
        // One object serves both service groups.
        public GEMServices ProcessProgram => this;
        public GEMServices CustomMessage => this;

        public SECsMessage CreateMessage(int stream, int function, bool replyExpected) => new SECsMessage(stream, function, replyExpected);
        public SECsMessage ProcessProgramLoadGrant(int grant) => Message(2, null, "PPGNT", (byte)grant);
        public SECsMessage ProcessProgramAcknowledge(byte ack) => Message(4, null, "ACKC7", ack);
        public SECsMessage ProcessProgramData(string ppid, byte[] body) => Message(6, ppid, "PPBODY", body);

        private SECsMessage Message(int function, string ppid, string name, object value)
        {
            var msg = CreateMessage(7, function, false);
            var item = msg.DataItem;
            if (ppid != null)
            {
                item = item.AddList();
                item.Add("PPID", ppid, SECsFormat.String);
            }
            item.Add(name, value, SECsFormat.Binary);
            return msg;
        }
    }
}
