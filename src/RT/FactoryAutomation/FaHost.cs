/*
 * Connects the equipment to a SECS/GEM host through one GEMController and an IHostCallback
 * supplied by the equipment. Initialize wires the controller's events, loads the model file, fills
 * the sets of built-in variable names and starts two periodic jobs: a log cleaner and a monitor.
 * Events and alarms from NotifyEvent and NotifyAlarm are queued and later drained by
 * MonitorFaTask, which first copies status variable values from the equipment into the model and
 * then sets data variables and sends each event or alarm. Host requests are answered on the
 * controller's callbacks: stream 7 process-program messages work against the "System" recipe
 * store, and S2F49 remote commands are dispatched to the equipment callback. Initialize must run
 * before Terminate, since both periodic jobs are created there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.Util;
using Torrozo.RT.Properties;
using Torrozo.TritonC.RT.Module;
using FabConnect.SecsGemInterface.Common;
using FabConnect.SecsGemInterface.Common.ToolModel;
using FabConnect.SecsGemInterface.GemModel;


namespace Torrozo.RT.FactoryAutomation
{
    public class FaHost : IFaHost
    {
        /// <summary>
        /// The single GEM controller used by every handler below; it exists from construction, but
        /// its event handlers are attached only in Initialize.
        /// </summary>
        protected readonly GEMController _gem = new GEMController();
        /// <summary>
        /// Set in Initialize; the S2F49 handler and SynchronizeSVIDValue call into it, so they need
        /// Initialize to have run.
        /// </summary>
        public IHostCallback _equipment;

        /// <summary>
        /// Replaced in Initialize by a set of six equipment constant names.
        /// </summary>
        private HashSet<string> _systemBuildInEc = new HashSet<string>();
        /// <summary>
        /// Names of status variables that SynchronizeSVIDValue skips, so these standard GEM
        /// variables are never overwritten with values from the equipment callback.
        /// </summary>
        private HashSet<string> _systemBuildInVariables = new HashSet<string>();
        /// <summary>
        /// Producer side is NotifyEvent and NotifyAlarm, consumer side is MonitorFaTask on the
        /// monitor job, so callers never send GEM messages themselves; the queue is created with a
        /// size of 300.
        /// </summary>
        private FixSizeQueue<FaEventItem> _lstEvent = new FixSizeQueue<FaEventItem>(300);
        private FALogFileCleaner _logCleaner = new FALogFileCleaner();
        private PeriodicJob _faMonitorThread;
        /// <summary>
        /// Last control state seen by _gem_ControlStateChanged, starting offline, so the handler
        /// reacts to transitions only and not to repeated notifications.
        /// </summary>
        private ControlState _state = ControlState.EQUIPMENT_OFFLINE;

        public string FaCommunicationState { get { return _gem.CommunicationState.ToString(); } }

        public string FaControlState { get { return _gem.ControlState.ToString(); } }

        public string FaControlSubState { get { return _gem.ControlRemoteSwitch.ToString(); } }

        public bool IsConnected => _gem.IsConnected;

        public int SpoolingState { get { return (int) (_gem.SpoolingState); }}

        public string SpoolingActual { get { return _gem.GetAttribute(GEMVariables.SpoolCountActual, AttributeType.SVID); }}

        public string SpoolingTotal { get { return _gem.GetAttribute(GEMVariables.SpoolCountTotal, AttributeType.SVID);}} 

        public string SpoolingFullTime { get { return _gem.GetAttribute(GEMVariables.SpoolFullTime, AttributeType.SVID);}}

        public string SpoolingStartTime { get { return _gem.GetAttribute(GEMVariables.SpoolStartTime, AttributeType.SVID);}}

        /// <summary>
        /// Convert.ToBoolean accepts "True" or "False" in any case; other text throws a
        /// FormatException.
        /// </summary>
        public bool IsSpoolingEnable { get { return Convert.ToBoolean(_gem.GetAttribute(GEMVariables.SpoolEnabled, AttributeType.ECV));}}


        /// <summary>
        /// Handlers are attached before _gem.Initialize loads the model, and the monitor job is
        /// created last, after the built-in name sets are filled.
        /// </summary>
        public void Initialize(IHostCallback equipment, string modelFile)
        {
            _equipment = equipment;

            _gem.CommunicationStateChanged += OnCommunicationStateChanged;
            _gem.RemoteCommandS2F49In += _gem_RemoteCommandS2F49In;
            _gem.ControlStateChanged += _gem_ControlStateChanged;

            //Set Trial Mode.
            _gem.ShowTrialMessageBox = false;
            _gem.PrimaryMessageIn += _gem_PrimaryMessageIn;
            // Loads the equipment model from modelFile and directs the controller's logs to the
            // application log directory.
            _gem.Initialize(modelFile, PathManager.GetLogDir());

            _systemBuildInEc = new HashSet<string> { "EstablishCommunicationsTimeout", "MaxSpoolTransmit", "OverWriteSpool", "MaxSpoolCapacity", "SpoolEnabled", "TimeFormat" };

            _systemBuildInVariables.Add("AlarmsEnabled");
            _systemBuildInVariables.Add("AlarmsSet");
            _systemBuildInVariables.Add("Clock");
            _systemBuildInVariables.Add("ControlState");
            _systemBuildInVariables.Add("EventsEnabled");
            _systemBuildInVariables.Add("PPExecName");
            _systemBuildInVariables.Add("PreviousProcessState");
            _systemBuildInVariables.Add("ProcessState");
            _systemBuildInVariables.Add("SpoolCountActual");
            _systemBuildInVariables.Add("SpoolCountTotal");
            _systemBuildInVariables.Add("SpoolFullTime");
            _systemBuildInVariables.Add("SpoolStartTime");
            _systemBuildInVariables.Add("SpoolState");
            _systemBuildInVariables.Add("SpoolSubstate");

            // clear Log over 1 month 
            _logCleaner.Run();
            // Starts MonitorFaTask with a period argument of 200; it is started only after
            // _systemBuildInVariables is filled, so the first synchronization already skips the
            // built-in names.
            _faMonitorThread = new PeriodicJob(200, MonitorFaTask, "Monitor FA Thread", true, true);
        }

        /// <summary>
        /// Only a change away from the cached _state counts; entering EQUIPMENT_ONLINE logs a
        /// notice and switches the process module to auto mode, and every other transition only
        /// updates the cache.
        /// </summary>
        private void _gem_ControlStateChanged(object sender, SECsEventArgs e)
        {
            if (_state != _gem.ControlState)
            {
                _state = _gem.ControlState;
                if (_state == ControlState.EQUIPMENT_ONLINE)
                {
                    EV.PostInfoLog("FA", Resources.HostControlModeChangeTo_stateNotifySystemChangeToAutoMode, 2);
                    // Online control is passed on to the process module as SetAutoMode.
                    Singleton<PMEntity>.Instance.PostMsg(PMEntity.MSG.SetAutoMode);
                }
            }
        }

        /// <summary>
        /// Routes stream 7 process-program messages; any other primary message id falls through the
        /// switch with no reply sent from here.
        /// </summary>
        private void _gem_PrimaryMessageIn(object sender, SECsPrimaryInEventArgs e)
        {
            switch (e.EventId)
            {
                case PrimaryEventType.S7F25_ProcessProgramVerificationSend:
                    // Example: if "RecipeA" is among the System recipes the grant is 1, otherwise
                    // it stays 0.
                    int grant = 0;
                    // The recipe name is read from the first entry of the message's top-level
                    // list.
                    string recipeName = e.Inputs.DataItem[0][0].Value.ToString();
                    if (Singleton<RecipeFileManager>.Instance.GetRecipes("System", false).Contains(recipeName)) grant = 1;

                    SECsMessage rsp = _gem.Services.ProcessProgram.ProcessProgramLoadGrant(grant);
                    _gem.SendReply(rsp, e.TransactionID);
                    break;

                case PrimaryEventType.S7F3_ProcessProgramSend:
                    Handle_S7F3( e);
                    break;

                case PrimaryEventType.S7F5_ProcessProgramRequest:
                    Handle_S7F5(e);
                    break;
                case PrimaryEventType.S7F19_CurrentEPPDRequest:
                    Handle_S7F19(e);
                    break;
            }
        }

        /// <summary>
        /// Stores a recipe sent by the host: the body list holds the name and then the program. A
        /// save failure is acknowledged with CANNOT_PERFORM_NOW, and any exception, such as a body
        /// with fewer items, with NOT_DONE, so each path replies on the same transaction.
        /// </summary>
        private void Handle_S7F3(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Handle_S7F4, Request down load recipe");
                string recipeName = e.Inputs.DataItem[0][0].Value.ToString();
                string reason = string.Empty;
                SECsFormat format = e.Inputs.DataItem[0][1].Format;
                bool success = false;

                // Binary bodies are decoded as UTF-8 bytes; other formats are passed on as the
                // data item's string form.
                if (format == SECsFormat.Binary)
                {
                    success = DownLoadRecipeInByte(recipeName, (byte[])e.Inputs.DataItem[0][1].Value, out reason);
                }
                else
                {
                    success = DownLoadRecipe(recipeName, e.Inputs.DataItem[0][1].ToString(), out reason);
                }

                if (success)
                {
                    var sendMsg = _gem.Services.ProcessProgram.ProcessProgramAcknowledge(
                        (byte)PPAcknowledge.PROCPROGRAMACCEPTED);
                    _gem.SendReply(sendMsg, e.TransactionID);
                }
                else
                {
                    var sendMsg = _gem.Services.ProcessProgram.ProcessProgramAcknowledge(
                        (byte) PPAcknowledge.CANNOT_PERFORM_NOW);
                    _gem.SendReply(sendMsg, e.TransactionID);
                }
            }
            catch(Exception ex)
            {
                LOG.Write("Handle_S7F4 exception:" + ex.Message);
                var sendMsg = _gem.Services.ProcessProgram.ProcessProgramAcknowledge(
                    (byte)PPAcknowledge.NOT_DONE);
                _gem.SendReply(sendMsg, e.TransactionID);
            }
        }

        /// <summary>
        /// Saves text content under the "System" recipe group with both SaveRecipe flags false;
        /// reason is filled and logged only when the save fails.
        /// </summary>
        protected bool DownLoadRecipe(string name, string content, out string reason)
        {
            bool success = false;
            reason = string.Empty;

            success = Singleton<RecipeFileManager>.Instance.SaveRecipe("System", name, content, false, false);

            if (!success)
            {
                reason = $"save recipe content failed,recipeName:{name}";
                LOG.Write(reason);
            }
            return success;
        }
        /// <summary>
        /// Same as DownLoadRecipe after decoding the bytes as UTF-8; Encoding.UTF8 replaces invalid
        /// byte sequences with U+FFFD rather than throwing.
        /// </summary>
        protected bool DownLoadRecipeInByte(string name, byte[] content, out string reason)
        {
            bool success = false;
            reason = string.Empty;

            success = Singleton<RecipeFileManager>.Instance.SaveRecipe("System", name, Encoding.UTF8.GetString(content), false, false);

            if (!success)
            {
                reason = $"save recipe content failed,recipeName:{name}";
                LOG.Write(reason);
            }
            return success;
        }

        /// <summary>
        /// Sends a stored recipe back to the host; the S7F5 body is a single recipe name item, so
        /// DataItem[0] is read directly.
        /// </summary>
        private void Handle_S7F5(SECsPrimaryInEventArgs e)
        {
            try
            {
                string recipeName = e.Inputs.DataItem[0].ToString();
                string reason = string.Empty;

                var strContent = Singleton<RecipeFileManager>.Instance.LoadRecipe("System", recipeName, false);
                // An empty or missing recipe is answered with an S7F6 carrying RVIACK 1 and the
                // reason as CPVALUE.
                if (!string.IsNullOrEmpty(strContent))
                {
                    // Encoding as UTF-8 mirrors the decoding in DownLoadRecipeInByte, so a recipe
                    // downloaded in binary form comes back byte-for-byte when it holds valid
                    // UTF-8.
                    var bytesContent = Encoding.UTF8.GetBytes(strContent);
                    var sendMsg = _gem.Services.ProcessProgram.ProcessProgramData(recipeName, bytesContent);
                    _gem.SendReply(sendMsg, e.TransactionID);
                }
                else
                {
                    reason = "recipe " + recipeName + " not found";
                    SECsMessage sendMsg2 = _gem.Services.CustomMessage.CreateMessage(7, 0x6, false);
                    sendMsg2.DataItem.AddList();
                    sendMsg2.DataItem[0].Add("RVIACK", 1, SECsFormat.Binary);
                    sendMsg2.DataItem[0].Add("CPVALUE", reason, SECsFormat.String);
                    _gem.SendReply(sendMsg2, e.TransactionID);
                }
            }
            catch (Exception)
            {
                // Any exception is answered with an S7F6 holding only an empty list.
                SECsMessage sendMsg = _gem.Services.CustomMessage.CreateMessage(7, 0x6, false);
                sendMsg.DataItem.AddList();
                _gem.SendReply(sendMsg, e.TransactionID);
            }	
        }

        /// <summary>
        /// Answers S7F19 with an S7F20 whose single list holds one PPID string per recipe in the
        /// "System" group; an empty group gives an empty list, and on an exception the error is
        /// logged and an empty list is sent.
        /// </summary>
        private void Handle_S7F19(SECsPrimaryInEventArgs e)
        {
            try
            {
                IEnumerable<string> recipeNameList = Singleton<RecipeFileManager>.Instance.GetRecipes("System", false);
                SECsMessage sendMsg = _gem.Services.CustomMessage.CreateMessage(7, 20, false);
                sendMsg.DataItem.AddList();
                for (int i = 0; i < recipeNameList.Count(); i++)
                {
                    sendMsg.DataItem[0].Add("PPID", recipeNameList.ElementAt(i), SECsFormat.String);
                }
                _gem.SendReply(sendMsg, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                SECsMessage sendMsg = _gem.Services.CustomMessage.CreateMessage(7, 20, false);
                sendMsg.DataItem.AddList();
                _gem.SendReply(sendMsg, e.TransactionID);
            }
        }

        /// <summary>
        /// Dispatches control actions by name; an unknown name matches the default case and does
        /// nothing. The args parameter is not read by any case.
        /// </summary>
        public void Invoke(string method, params object[] args)
        {
            switch (method)
            {
                case "FAEnable":
                    _gem.SetEnable();
                    break;

                case "FADisable":
                    _gem.SetDisable();
                    break;

                case "FAOnline":
                    _gem.SetOnline();
                    break;

                case "FAOffline":
                    _gem.SetOffline();
                    break;

                case "FALocal":
                    _gem.SetLocal();
                    break;

                case "FARemote":
                    _gem.SetRemote();
                    break;

                case "FAEnableSpooling":
                    SetEnableSpooling();
                    break;

                case "FADisableSpooling":
                    SetDisableSpooling();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Builds an S2F42 reply: success is fixed at true, so the normal reply is HCACK 0; an
        /// exception produces HCACK 3 with the message. It returns true in both cases.
        /// </summary>
        private bool _gem_RemoteCommandS2F41In(SECsTransaction trans)
        {
            try
            {
                bool success = true;
                SECsMessage sendMessage = _gem.Services.CustomMessage.CreateMessage(2, 42, false);
                sendMessage.DataItem.AddList();

                if (success)
                {
                    sendMessage.DataItem[0].Add("HCACK", 0, SECsFormat.Binary);
                }
                _gem.SendReply(sendMessage, trans.Id);
            }
            catch (Exception ex)
            {
                LOG.Write($"Handle_S2F41 Exception: {ex.Message}");

                SECsMessage sendMessage = _gem.Services.CustomMessage.CreateMessage(2, 42, false);
                sendMessage.DataItem.AddList();

                // The error reply nests CPVALUE two lists deep: the body is HCACK followed by a
                // list whose first element is a list holding the message.
                sendMessage.DataItem[0].Add("HCACK", 3, SECsFormat.Binary);
                sendMessage.DataItem[0].AddList();
                sendMessage.DataItem[0][1].AddList();
                sendMessage.DataItem[0][1].Add("CPVALUE", ex.Message, SECsFormat.String);
                _gem.SendReply(sendMessage, trans.Id);
            }
            return true;
        }

        /// <summary>
        /// The S2F49 body has the command name at item 2 and a list of name/value parameter pairs
        /// at item 3. Example: parameters [[RecipeId, R1], [LotId, L1], [JobId, J1]] call
        /// RunRecipe("L1", "J1", "R1"). A reply is sent in every case, and the method returns true.
        /// </summary>
        private bool _gem_RemoteCommandS2F49In(SECsTransaction trans)
        {
            try
            {
                bool success = true;
                string message = string.Empty;
                SECsMessage sendMessage = _gem.Services.CustomMessage.CreateMessage(2, 50, false);
                // The third item of the S2F49 body is the command name; matching ignores case, and
                // an unknown command is answered with HCACK 3.
                var remotecommand = trans.Primary.DataItem[0][2].ToString();
                switch (remotecommand.ToUpper())
                {
                    // Accepted with no action, so the host gets HCACK 0.
                    case "GOREMOTE":
                        break;

                    case "PP-SELECT":
                        // Parameter names are checked at fixed positions and with exact case,
                        // unlike the command name; a mismatch throws and reaches the catch block
                        // below.
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "RecipeId" || trans.Primary.DataItem[0][3][1][0].ToString() != "LotId")
                            throw new Exception("PP-SELECT Command Format Not Correct");
                        string recipeName = trans.Primary.DataItem[0][3][0][1].ToString();
                        string lotID = trans.Primary.DataItem[0][3][1][1].ToString();
                        string jobID = "";
                        // JobId is optional: it is read only when a third pair exists and carries
                        // that name, otherwise jobID stays empty.
                        if (trans.Primary.DataItem[0][3].Count > 2 && trans.Primary.DataItem[0][3][2][0].ToString() == "JobId")
                        {
                            jobID = trans.Primary.DataItem[0][3][2][1].ToString();
                        }
                        success = _equipment.RunRecipe(lotID, jobID, recipeName, out message);
                        break;

                    case "TRANSFERSTART":
                        // A TransferType pair must come first; its value is passed as-is to the
                        // equipment.
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "TransferType")
                            throw new Exception("TransferStart Command Format Not Correct");
                        string transferType = trans.Primary.DataItem[0][3][0][1].ToString();

                        success = _equipment.TransferStart(transferType, out message);
                        break;

                    case "TRANSFERSTOP":
                        // Both pairs are required in this order; the TransferSucceed value is
                        // passed on as a string, not parsed.
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "TransferType" || trans.Primary.DataItem[0][3][1][0].ToString() != "TransferSucceed")
                            throw new Exception("TransferStop Command Format Not Correct");
                        string transportType = trans.Primary.DataItem[0][3][0][1].ToString();
                        string transportResult = trans.Primary.DataItem[0][3][1][1].ToString();

                        success = _equipment.TransferStop(transportType, transportResult, out message);
                        break;

                    // These commands take no parameters; the equipment's result and message become
                    // the reply.
                    case "OPENDOOR":
                        success = _equipment.OpenDoor(out message);
                        break;

                    case "CLOSEDOOR":
                        success = _equipment.CloseDoor(out message);
                        break;

                    case "START":
                        success = _equipment.Start(out message);
                        break;

                    case "STOP":
                        success = _equipment.Stop(out message);
                        break;

                    case "PAUSE":
                        success = _equipment.Pause(out message);
                        break;

                    case "RESUME":
                        success = _equipment.Resume(out message);
                        break;

                    // An unknown command is not an exception: it takes the normal failure path
                    // with HCACK 3 and a message naming the command.
                    default:
                        success = false;
                        message = "unknown remote command " + remotecommand;
                        break;
                }

                // A successful reply is [HCACK 0]; a failed one is the flat list [HCACK 3, CPVALUE
                // message].
                sendMessage.DataItem.AddList();
                if (success)
                {
                    sendMessage.DataItem[0].Add("HCACK", 0, SECsFormat.Binary);
                }
                else
                {
                    sendMessage.DataItem[0].Add("HCACK", 3, SECsFormat.Binary);
                    sendMessage.DataItem[0].Add("CPVALUE", message, SECsFormat.String);
                }
                _gem.SendReply(sendMessage, trans.Id);
            }
            catch (Exception ex)
            {
                // Format exceptions thrown above and indexing errors on a short body end up here;
                // this reply nests CPVALUE inside two lists under HCACK 3, unlike the flat failure
                // reply.
                SECsMessage sendMessage = _gem.Services.CustomMessage.CreateMessage(2, 50, false);
                sendMessage.DataItem.AddList();

                sendMessage.DataItem[0].Add("HCACK", 3, SECsFormat.Binary);
                sendMessage.DataItem[0].AddList();
                sendMessage.DataItem[0][1].AddList();
                sendMessage.DataItem[0][1].Add("CPVALUE", ex.Message, SECsFormat.String);
                _gem.SendReply(sendMessage, trans.Id);
            }
            return true;
        }

        /// <summary>
        /// Stops the monitor job and then the log cleaner; both are created in Initialize, which
        /// must have run first.
        /// </summary>
        public void Terminate()
        {
            _faMonitorThread.Stop();
            _logCleaner.Stop();
        }

        public void Enable()
        {
            _gem.SetEnable();
        }

        public void Disable()
        {
            _gem.SetDisable();
        }

        /// <summary>
        /// Only queues the event; data variables and the collection event are sent later on the
        /// monitor job. A null dvid is allowed, since MonitorFaTask skips it.
        /// </summary>
        public void NotifyEvent(string eventName, Dictionary<string, string> dvid)
        {
            _lstEvent.Enqueue(new FaEventItem { dvid = dvid, EventName = eventName, IsAlarm = false });
        }

        /// <summary>
        /// Same as NotifyEvent but flagged so MonitorFaTask raises an alarm instead of a collection
        /// event.
        /// </summary>
        public void NotifyAlarm(string alarmName, Dictionary<string, string> dvid)
        {
            _lstEvent.Enqueue(new FaEventItem { dvid = dvid, EventName = alarmName, IsAlarm = true });
        }

        /// <summary>
        /// Runs on a separate task and returns at once, so the control state may not have changed
        /// yet when this returns; any exception thrown inside the task is not seen by the caller.
        /// </summary>
        public void SetLocalControl()
        {

            Task.Factory.StartNew(() =>
            {
                _gem.SetLocal();
            });
        }

        public void SetRemoteControl()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetRemote();
            });
        }

        /// <summary>
        /// Writes the SpoolEnabled equipment constant on a separate task; IsSpoolingEnable reads
        /// the same constant back.
        /// </summary>
        public void SetEnableSpooling()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetAttribute(GEMVariables.SpoolEnabled, AttributeType.ECV, "true");
            });
        }

        public void SetDisableSpooling()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetAttribute(GEMVariables.SpoolEnabled, AttributeType.ECV, "false");
            });
        }

        /// <summary>
        /// Each pass refreshes all status variables, then drains the queue in arrival order. For
        /// each item its data variables are set first, then EventName, then the event or alarm is
        /// sent, so the report carries the values queued with it. An exception ends the pass: the
        /// item in hand is lost, and items still queued wait for the next pass.
        /// </summary>
        public bool MonitorFaTask()
        {
            // A single instance is reused as the ref target of TryDequeue on every iteration.
            FaEventItem item = new FaEventItem();
            try
            {
                SynchronizeSVIDValue();

                while (_lstEvent.TryDequeue(ref item))
                {
                    if (item.dvid != null)
                    {
                        foreach(var dv in item.dvid)
                        {
                            // Keys that are not data variables in the model are ignored by
                            // SetDVIDValue.
                            SetDVIDValue(dv.Key, dv.Value);
                        }
                    }

                    // Sets the EventName data variable only if the model defines one with that
                    // name; otherwise SetDVIDValue returns false and nothing changes.
                    SetDVIDValue("EventName", item.EventName);
                    if (item.IsAlarm)
                    {
                        // SetAlarm works on a separate task, so an alarm can be raised after
                        // collection events queued behind it.
                        SetAlarm(item.EventName);
                    }
                    else
                    {
                        SendEvent(item.EventName);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return true;
        }

        /// <summary>
        /// On reaching COMMUNICATING the controller is switched to online and then to remote
        /// control; other communication states are ignored.
        /// </summary>
        private void OnCommunicationStateChanged(object sender, SECsEventArgs e)
        {
            if (_gem.CommunicationState == CommunicationState.COMMUNICATING)
            {
                _gem.SetOnline();
                _gem.SetRemote();
            }
        }

        /// <summary>
        /// Copies each model status variable from the equipment, except nulls and built-in names.
        /// List-type variables receive the equipment's list, or an empty list when it returns null
        /// or nothing, so an old list is cleared. A scalar keeps its previous value when the
        /// equipment returns null or empty. An exception is logged and ends the pass for all
        /// remaining variables.
        /// </summary>
        public void SynchronizeSVIDValue()
        {
            try
            {
                foreach (VariableType vt in _gem.EquipmentModel.StatusVariables.SVIDCollection)
                {
                    if (vt == null) continue;
                    if (_systemBuildInVariables.Contains(vt.logicalName)) continue;
                    if (vt.valueType == SECSFormats.listFMT)
                    {
                        var alst = _equipment.GetListSvidValue(vt.logicalName);

                        if (alst != null && alst.Count > 0)
                        {
                            SECsDataItem dataList = new SECsDataItem(SECsFormat.List);

                            foreach (var one in alst)
                            {
                                // Each list element is added with the element itself as both its
                                // name and its value.
                                dataList.Add(one, one);
                            }
                            _gem.SetListAttribute(vt.logicalName, AttributeType.SVID, dataList);
                        }
                        else
                        {
                            SECsDataItem dataList = new SECsDataItem(SECsFormat.List);
                            dataList.Clear();
                            _gem.SetListAttribute(vt.logicalName, AttributeType.SVID, dataList);
                        }
                        
                    }
                    else
                    {
                        string svVal = _equipment.GetSvidValue(vt.logicalName);
                        if (!string.IsNullOrEmpty(svVal))
                        {
                            // Boolean variables are normalized through ConvertToBoolean, e.g. "0"
                            // becomes "False" and "1" becomes "True".
                            if (vt.valueType == SECSFormats.booleanFMT)
                                svVal = ConvertToBoolean(svVal).ToString();
                            _gem.SetAttribute(vt.logicalName, AttributeType.SVID, svVal);                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Write("Synchronize FA Model Data exception:" + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Returns false, leaving the model unchanged, when the value is null, no model is loaded
        /// or the name is not a data variable. Otherwise it looks up the variable's format so
        /// boolean values are normalized, e.g. "false" becomes "False".
        /// </summary>
        private bool SetDVIDValue(string localName, string value)
        {
            if (value == null)
                return false;

            if (_gem.EquipmentModel == null || !_gem.EquipmentModel.DataVariables.DVIDCollection.IsExistLogicalName(localName))
                return false;

            foreach (VariableType vt in _gem.EquipmentModel.DataVariables.DVIDCollection)
            {
                if (vt.logicalName == localName)
                {
                    if (vt.valueType == SECSFormats.booleanFMT)
                    {
                        value = ConvertToBoolean(value).ToString();
                    }
                    break;
                }
            }
            _gem.SetAttribute(localName, AttributeType.DVVAL, value);
            return true;
        }
        /// <summary>
        /// Only "0" and "false" in any case map to false; every other string, including "no", maps
        /// to true. A null value would throw on ToLower, which the callers avoid by checking for
        /// null first.
        /// </summary>
        private bool ConvertToBoolean(string value)
        {
            if (value == "0" || value.ToLower() == "false") return false;
            return true;
        }

        /// <summary>
        /// Sends the collection event only if it appears in the controller's enabled events; a
        /// disabled or unknown name is dropped silently, and errors are logged rather than thrown.
        /// </summary>
        private void SendEvent(string eventName)
        {
            try
            {
                if (_gem.EquipmentModel != null)
                {
                    ArrayList allenabledEvents = _gem.GetAllEnabledEvents();
                    if (allenabledEvents.Contains(eventName))
                    {
                        _gem.SendCollectionEvent(eventName);
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Write("SendEvent Error:" + ex.Message);
            }
        }
        /// <summary>
        /// Runs on a separate task: only an alarm found in the enabled list is set, and exceptions
        /// inside the task are not caught here.
        /// </summary>
        public void SetAlarm(string alarmTag)
        {
            Task.Factory.StartNew(() =>
            {
                ArrayList allenabledAlarms = _gem.GetAllEnabledAlarms();
                if (allenabledAlarms.Contains(alarmTag))
                {
                    _gem.SetAlarm(alarmTag);
                }
            });
        }
    }

    class FALogFileCleaner
    {
        private PeriodicJob _threadDeleteLogs;
        public void Run()
        {
            // The period is 24 * 60 * 60 * 1000 = 86,400,000, the number of milliseconds in a day.
            _threadDeleteLogs = new PeriodicJob(24 * 60 * 60 * 1000, OnDeleteLog, "DeleteFALog Thread", true, true);
        }

        /// <summary>
        /// Deletes .log files whose names contain "FabConnect" and whose last write date is more
        /// than a month old. "Logs" is a relative path, so it is resolved against the process's
        /// current directory. Errors, including a missing folder, are logged, and the method
        /// returns true.
        /// </summary>
        private bool OnDeleteLog()
        {
            try
            {
                //since GEM log files are saved in Logs folder,
                string logFileFolder = "Logs";

                FileInfo[] fileinfos;
                DirectoryInfo directory = new DirectoryInfo(logFileFolder);
                fileinfos = directory.GetFiles();

                foreach (FileInfo file in fileinfos)
                {
                    if (file.Name.Contains("FabConnect") && file.Extension == ".log")
                    {
                        // The short-date round trip drops the time of day and uses the same
                        // culture both ways. A file written on the same calendar day one month
                        // back counts as midnight, which is earlier than keepDate's time, so it is
                        // deleted.
                        DateTime fileDate = DateTime.Parse(file.LastWriteTime.ToShortDateString());
                        DateTime keepDate = DateTime.Now.AddMonths(-1);
                        if (fileDate < keepDate)
                        {
                            File.Delete(file.FullName);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }

            return true;
        }

        public void Stop()
        {
            _threadDeleteLogs.Stop();
        }
    }


    /// <summary>
    /// Holds a recipe name and content with its lot and job ids; Clear resets all four to empty
    /// strings rather than null.
    /// </summary>
    public class PPSelectInfo
    {
        public string RecipeName { get; set; }
        public string RecipeContent { get; set; }

        public string LotId { get; set; }
        public string JobId { get; set; }

        public void Clear()
        {
            RecipeName = "";
            RecipeContent = "";
            LotId = "";
            JobId = "";
        }
    }
}
