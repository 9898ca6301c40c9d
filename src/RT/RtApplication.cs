/*
 * Runs a tray-resident RT server process. The constructor first claims a named mutex so a second
 * copy cannot start, then calls Init, which brings up the subsystem singletons one after another;
 * any exception ends the process. After that, a tray icon offers login and exit. RTEntity is the
 * command entry point: it registers Invoke under every TritonOperation name, logs each call,
 * refuses manual operations while PMEntity is in auto mode, and turns the rest into messages
 * posted to PMEntity or DeviceEntity once their Check passes. It also forwards EventManager events
 * to FaManager and turns alarm events into abort messages for PMEntity.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Torrozo.Common.Util;
using Torrozo.Core.Account;
using Torrozo.Core.RT.ConfigCenter;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DataCollection;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Job;
using Torrozo.Core.RT.Key;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Core.Utilities;
using Torrozo.Core.WCF;
using Torrozo.TritonC.Common;
using Torrozo.TritonC.RT;
using Torrozo.TritonC.RT.Device;
using Torrozo.TritonC.RT.Module;
using Torrozo.TritonC.RT.WCF;
using Torrozo.Core.Backend;
using Torrozo.RT.FactoryAutomation;
using Torrozo.RT.Module;
using Torrozo.RT.Properties;

namespace Torrozo.RT
{
    /// <summary>
    /// As an ApplicationContext, the message loop runs with no main form, so the tray icon and its
    /// menu are the only user interface.
    /// </summary>
    internal class RtApplication : ApplicationContext
    {
        /// <summary>
        /// Kept in a static field for the life of the process so the named mutex stays referenced
        /// and held while this instance runs.
        /// </summary>
        private static Mutex _mutex;
        NotifyIcon _notifyIcon = new NotifyIcon();

        /// <summary>
        /// The order matters: the single-instance check runs before anything is initialized, and
        /// the tray icon is created only after Init succeeds, because a failed Init ends the
        /// process with exit code 0.
        /// </summary>
        public RtApplication()
        {
            CheckAnotherInstanceRunning("TritonC.RT");
            if (!Init())
            {
                Environment.Exit(0);
            }
            InitIconDisplay();
        }

        /// <summary>
        /// Shutdown on finalization; Terminate catches its own exceptions, so a failing manager
        /// does not throw out of the finalizer.
        /// </summary>
        ~RtApplication()
        {
            Terminate();
        }

        /// <summary>
        /// Managers start in a fixed order: logging and configuration first, then the database,
        /// events, WCF services and SC, then IO groups before devices, and FA last. The first
        /// exception stops the sequence, shows a message box and returns false, and the constructor
        /// then exits.
        /// </summary>
        public bool Init()
        {
            try
            {
                Resources.Culture = new CultureInfo("en-US");

                Singleton<LogManager>.Instance.Initialize();
                Singleton<ConfigManager>.Instance.Initialize();
                // If there is no "PostgreSQL" connection string, the indexer returns null and
                // reading ConnectionString throws, which fails Init through the catch block.
                Singleton<DatabaseManager>.Instance.Initialize(ConfigurationManager.ConnectionStrings["PostgreSQL"].ConnectionString,
                                              RtInstance.DbName,
                                              PathManager.GetCfgDir() + @"SqlUpdate.sql");
                Singleton<EventManager>.Instance.Initialize(PathManager.GetCfgDir() + @"EventDefine.xml", true, true, false, PathManager.GetCfgDir() + @"RtEventDefine.xml");
                Singleton<OperationManager>.Instance.Initialize();
                Singleton<DataManager>.Instance.Initialize();
                Singleton<RecipeFileManager>.Instance.Initialize(new RtRecipeFileContext());
                Singleton<WcfServiceManager>.Instance.Initialize(new[] { typeof(AccountService), typeof(InvokeService), typeof(QueryDataService), typeof(RecipeService) });

                // A false result becomes an exception so it takes the same failure path as every
                // other init error.
                if (!Singleton<SCManager>.Instance.Initialize())
                    throw new Exception("SC System Initialize false.");

                // Only a System_Language value of 2 selects zh-CN; any other integer keeps en-US,
                // and a non-int value fails the cast and aborts Init.
                UpdateCultureResource((int)SC.GetItemValue("System_Language") == 2 ? "zh-CN" : "en-US");

                Singleton<LeakCheckResultManager>.Instance.Initialize();

                const string strFilePath = @"Config\" + RtInstance.InterlockFileName;
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, strFilePath);
                Dictionary<string, string> dicCfgs = new Dictionary<string, string>();
                Dictionary<string, int[]> dicConfigs = new Dictionary<string, int[]>();

                // The local IO definition is registered only when a file name is configured;
                // otherwise IOGroupManager receives empty dictionaries. The base array order is
                // DI, DO, AI, AO.
                string localNewConfig = RtInstance.LocalIoDefineFileName;
                if (!string.IsNullOrEmpty(localNewConfig))
                {
                    dicCfgs.Add("local", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\", localNewConfig));
                    dicConfigs.Add("local", new int[] { RtInstance.LocalPlcIoBaseDi, RtInstance.LocalPlcIoBaseDo, RtInstance.LocalPlcIoBaseAi, RtInstance.LocalPlcIoBaseAo });
                }

                // The DI item names are the names of the public fields that reflection finds on
                // LogicDi.
                List<string> diItemNames = new List<string>();
                var tDi = typeof(LogicDi);

                foreach (var name in tDi.GetFields())
                {
                    diItemNames.Add(name.Name);
                }

                Singleton<IOGroupManager>.Instance.Initialize(dicCfgs, path, dicConfigs, diItemNames);

                Singleton<DeviceManager>.Instance.Initialize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\", RtInstance.DeviceModelFileName), ModuleName.TritonC.ToString());
                Singleton<RTEntity>.Instance.Initialize();
                Singleton<DataCollectionManager>.Instance.Initialize(new RtDataCollectionCallback());
                Singleton<JobManager>.Instance.Initialize();
                // SetDefaultConfig runs after the job manager starts and before KeyManager, which
                // receives DeviceModel.PlcDateTime.
                RtInstance.SetDefaultConfig();
                Singleton<KeyManager>.Instance.Initialize(DeviceModel.PlcDateTime);
                Singleton<FaManager>.Instance.Initialize();
            }
            catch (Exception ex)
            {
                MessageBox.Show("System Initialize Failed, please check the log file for detail information. \r\n" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Managers stop roughly in reverse of start order. Everything runs in one try block, so an
        /// exception from one Terminate skips every manager after it.
        /// </summary>
        public void Terminate()
        {
            try
            {
                Singleton<FaManager>.Instance.Terminate();
                Singleton<JobManager>.Instance.Terminate();
                Singleton<RTEntity>.Instance.Terminate();
                Singleton<DeviceManager>.Instance.Terminate();
                Singleton<IOGroupManager>.Instance.Terminate();
                Singleton<SCManager>.Instance.Terminate();
                Singleton<DataCollectionManager>.Instance.Terminate();
                Singleton<WcfServiceManager>.Instance.Terminate();
                Singleton<EventManager>.Instance.Terminate();
                Singleton<LogManager>.Instance.Terminate();
                Singleton<DatabaseManager>.Instance.Terminate();
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
        }

        /// <summary>
        /// The mutex is requested with initial ownership. If the name already exists, the code
        /// waits one second for the other holder to release it, for example while a previous copy
        /// is shutting down. If it is acquired, startup continues; otherwise a message box is shown
        /// and the process exits.
        /// </summary>
        private void CheckAnotherInstanceRunning(string appName)
        {
            bool createdNew;
            _mutex = new Mutex(true, appName, out createdNew);
            if (!createdNew)
            {
                bool exit = _mutex.WaitOne(1000);
                if (!exit)
                {
                    string strInfo = appName + " is already running，can not start again";
                    MessageBox.Show(strInfo, appName + " Launch Failed", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Environment.Exit(0);
                }
            }
        }


        /// <summary>
        /// The tray menu has two entries; "&amp;L" and "&amp;Q" make L and Q their access keys.
        /// </summary>
        void InitIconDisplay()
        {
            MenuItem miLogin = new MenuItem(string.Format("Login {0} RT Server(&L)", ModuleName.TritonC.ToString()), ConfirmLogin);
            MenuItem miExit = new MenuItem(string.Format("Exit {0} RT Server(&Q)", ModuleName.TritonC.ToString()), ConfirmExit);

            _notifyIcon.Icon = Resources.logo;
            _notifyIcon.ContextMenu = new ContextMenu(new[] { miLogin, miExit });
            _notifyIcon.Visible = true;
            _notifyIcon.Text = string.Format("{0} RT Server", ModuleName.TritonC.ToString());
        }

        private void ConfirmLogin(object sender, EventArgs e)
        {
            LOG.Write("user login server");
            UserLoginView.Display();
        }

        /// <summary>
        /// Only a Yes answer exits. The icon is disposed first so it is removed from the tray
        /// before Environment.Exit ends the process.
        /// </summary>
        private void ConfirmExit(object sender, EventArgs e)
        {
            if (MessageBox.Show(string.Format("are you sure you want to exit {0} RT server?", ModuleName.TritonC.ToString()), "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _notifyIcon.Dispose();
                UserLoginView.StopUpdate();
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Two resource sets are switched together: this assembly's Resources and the core culture
        /// resources. Init calls this, and so does SET_DATA when System_Language changes.
        /// </summary>
        public static void UpdateCultureResource(string culture)
        {
            Resources.Culture = new CultureInfo(culture);
            CultureSupported.UpdateCoreCultureResource(culture);
        }
    }

    /// <summary>
    /// Singleton that turns named operations into state-machine messages and routes event
    /// notifications. RtApplication.Init calls its Initialize after DeviceManager.
    /// </summary>
    public class RTEntity : Singleton<RTEntity>
    {
        /// <summary>
        /// Null until Initialize runs, which is why Terminate checks it.
        /// </summary>
        RouteManager rm = null;

        public RTEntity()
        { }

        /// <summary>
        /// Starts the route manager, registers the operation names and hooks both EventManager
        /// events. It always returns true; exceptions propagate to RtApplication.Init.
        /// </summary>
        public bool Initialize()
        {
            rm = Singleton<RouteManager>.Instance;
            rm.Initialize();
            RegisterMethod();
            Singleton<EventManager>.Instance.OnAlarmEvent += new Action<EventItem>(Instance_OnAlarmEvent);
            Singleton<EventManager>.Instance.FireEvent += new Action<EventItem>(InstanceOnOnEvent);
            TestSuit();
            return true;
        }

        /// <summary>
        /// Alarm-level events go to NotifyAlarm; events of every other level go to NotifyEvent.
        /// </summary>
        private void InstanceOnOnEvent(EventItem obj)
        {
            if (obj.Level == EventLevel.Alarm)
            {
                Singleton<FaManager>.Instance.NotifyAlarm(obj.EventEnum, obj.dvid);
            }
            else
            {
                Singleton<FaManager>.Instance.NotifyEvent(obj.EventEnum, obj.dvid);
            }
        }

        /// <summary>
        /// Maps the event level to an abort message: Stop becomes TC_ALARM_RECIPE_ABORT, Alarm
        /// becomes TC_ALARM_ABORT, and any other level becomes TC_ALARM_STEP_ABORT. The void
        /// PostMsg overload posts it without a Check, with the event id and description as
        /// arguments.
        /// </summary>
        void Instance_OnAlarmEvent(EventItem obj)
        {
            FSM_MSG fmsg = FSM_MSG.TC_ALARM_STEP_ABORT;
            if (obj.Level == EventLevel.Stop) fmsg = FSM_MSG.TC_ALARM_RECIPE_ABORT;
            else if (obj.Level == EventLevel.Alarm) fmsg = FSM_MSG.TC_ALARM_ABORT;
            PostMsg<PMEntity, FSM_MSG>(fmsg, obj.Id, obj.Description);
        }

        /// <summary>
        /// Every TritonOperation name is subscribed with the same Invoke delegate, so the cmd
        /// string decides which case runs.
        /// </summary>
        private void RegisterMethod()
        {
            foreach (var name in Enum.GetNames(typeof(TritonOperation)))
                OP.Subscribe(name, new Func<string, object[], bool>(Invoke));
        }

        public void Terminate()
        {
            if (rm != null)
            {
                rm.Terminate();
            }
        }

        /// <summary>
        /// Returns false for an unknown name, a denied operation or an exception, and true
        /// otherwise. args must not be null, because its Length is read before the try block.
        /// </summary>
        public bool Invoke(string cmd, params object[] args)
        {
            bool ret = true;

            var strArg = "";

            // Null arguments are written as NULL. For example, ("Valve1", null) gives "(Valve1,
            // NULL)".
            if (args.Length == 0) strArg = "()";
            else
            {
                strArg += "(";
                foreach (var o in args)
                {
                    if (o == null)
                    {
                        strArg += "NULL, ";
                    }
                    else
                    {
                        strArg += o.ToString();
                        strArg += ", ";
                    }
                }
                // This strips the trailing ", " left by the last argument. For example, args
                // ("Valve1", 5) gives "(Valve1, 5)".
                if (strArg.Length > 2)
                    strArg = strArg.Remove(strArg.Length - 2, 2);
                strArg += ")";
            }
            // Every operation except RESET is echoed as an operation message before it is parsed,
            // so unknown names are logged twice.
            if (cmd != TritonOperation.RESET.ToString())
                EV.PostMessage(ModuleName.TritonC.ToString(), EventEnum.DefaultOP, string.Format(Resources.RTEntity_Invoke_Operation01, cmd, strArg));

            TritonOperation op;
            // Parsing ignores case, so "pump" is accepted as PUMP.
            if (!Enum.TryParse(cmd, true, out op))
            {
                EV.PostMessage(ModuleName.TritonC.ToString(), EventEnum.DefaultOP, string.Format(Resources.RTEntity_Invoke_UndefinedOperation0, cmd));
                return false;
            }

            try
            {
                bool autoMode = Singleton<PMEntity>.Instance.IsAutoMode;

                string reason = string.Empty;
                // In auto mode, the listed manual operations are refused with an OperateDenied
                // message. The one exception is DEVICE on "Lid" while PMEntity is idle. For
                // example, DEVICE("Lid", ...) passes when idle, but DEVICE("Valve1", ...) is
                // denied.
                if (autoMode)
                {
                    List<TritonOperation> manualOperations = new List<TritonOperation>()
                    {
                        TritonOperation.DEVICE,
                        TritonOperation.GAS_FLOW,
                        TritonOperation.LEAK_CHECK,
                        TritonOperation.PUMP,
                        TritonOperation.PURGE,
                        TritonOperation.RF_POWER,
                        TritonOperation.VENT,
                        TritonOperation.StopPump,
                        TritonOperation.StopGasFlow
                    };
                    reason = string.Format("System in auto mode, can not do {0}", op.ToString());
                    if (manualOperations.Contains(op))
                    {
                        bool exclude = false;
                        if (op == TritonOperation.DEVICE)
                        {
                            // A non-string first argument or an empty args array throws here, and
                            // the catch below turns that into false.
                            string dvName = (string)args[0];
                            if (dvName == "Lid")
                            {
                                exclude = Singleton<PMEntity>.Instance.IsIdle;
                            }
                        }
                        if (!exclude)
                        {
                            EV.PostMessage(ModuleName.TritonC.ToString(), EventEnum.OperateDenied, reason);
                            return false;
                        }
                    }
                }
                switch (op)
                {
                    // args are (device name, command, extra...), and the extras are converted to
                    // strings. ("Valve1", "Open", true) becomes "Valve1.Open" with { "True" }. ret
                    // stays true because DeviceCmd returns nothing.
                    case TritonOperation.DEVICE:
                        string name = (string)args[0];
                        string cmd1 = (string)args[1];
                        object[] darg = new object[args.Length - 2];
                        for (int i = 2; i < args.Length; i++)
                            darg[i - 2] = args[i].ToString();
                        DeviceCmd(name, cmd1, darg);
                        break;
                    case TritonOperation.PUMP:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.PumpDown, out reason);
                        break;
                    case TritonOperation.StopPump:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.StopPumpDown, out reason);
                        break;
                    case TritonOperation.GAS_FLOW:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.GasFlow, out reason, args);
                        break;
                    case TritonOperation.StopGasFlow:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.StopGasFlow, out reason);
                        break;
                    case TritonOperation.RF_POWER:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RfPower, out reason, args);
                        break;
                    case TritonOperation.PURGE:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.CyclePurge, out reason);
                        break;
                    case TritonOperation.VENT:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.Vent, out reason);
                        break;
                    case TritonOperation.SET_AUTO_MODE:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.SetAutoMode, out reason);
                        break;
                    case TritonOperation.SET_MANUAL_MODE:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.SetManualMode, out reason);
                        break;
                    case TritonOperation.ABORT:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.Abort, out reason);
                        break;
                    // The value is stored first. The culture is refreshed only when the key is
                    // System_Language, and the stored value is read back to decide.
                    case TritonOperation.SET_DATA:
                        SC.SetItemValue((string)args[0], args[1]);
                        if ((string)args[0] == "System_Language")
                        {
                            RtApplication.UpdateCultureResource((int)SC.GetItemValue("System_Language") == 2 ? "zh-CN" : "en-US");
                        }
                        break;
                    // LOAD_RECIPE expects args as (recipe path, lot id). The recipe is
                    // read and then validated, and it is posted to the PM entity only if both
                    // steps succeed. The path, the XML and the lot id are passed on in
                    // that order.
                    case TritonOperation.LOAD_RECIPE:
                        string path = (string)args[0];
                        string lotId = (string)args[1];
                        string xml = Singleton<RecipeFileManager>.Instance.LoadRecipe(ModuleName.TritonC.ToString(), path, true);
                        if (string.IsNullOrEmpty(xml))
                        {
                            EV.PostMessage(ModuleName.TritonC.ToString(), EventEnum.DefaultWarning, ModuleName.TritonC.ToString(), string.Format(Resources.RTEntity_Invoke_ErrorDuringReadRecipeFile0, path));
                            return false;
                        }
                        List<string> reasons;
                        if (!Singleton<RecipeFileManager>.Instance.CheckRecipe(ModuleName.TritonC.ToString(), xml, out reasons))
                        {
                            EV.PostMessage(ModuleName.TritonC.ToString(), EventEnum.DefaultWarning, ModuleName.TritonC.ToString(), string.Format(Resources.RTEntity_Invoke_RecipeFileContentNotValid0, path));
                            string lstReason = "";
                            // Reasons are joined with no separator before being shown in the alarm
                            // pop-up.
                            foreach (var s in reasons)
                                lstReason += s;
                            EV.PostPopDialogMessage(EventLevel.Alarm, string.Format(Resources.RTEntity_Invoke_RecipeFileNotValid0, path), lstReason);
                            return false;
                        }
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RunRecipe, out reason, path, xml, lotId);
                        break;
                    case TritonOperation.RECIPE_SKIP_STEP:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RecipeSkipStep, out reason);
                        break;
                    case TritonOperation.RECIPE_ABORT:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RciepeAbort, out reason);
                        break;
                    case TritonOperation.LEAK_CHECK:
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.LeakCheck, out reason, args);
                        break;
                    case TritonOperation.DeleteLeakCheckData:
                        Singleton<LeakCheckResultManager>.Instance.Delete(args[0].ToString());
                        break;
                    // Alarms are cleared before the resets are posted. Recycle is attempted even
                    // if Reset was refused, and ret is true only if both were accepted; reason
                    // keeps only the last result.
                    case TritonOperation.RESET:
                        EV.ClearAlarmEvent();
                        ret = PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.Reset, out reason);
                        ret &= PostMsg<DeviceEntity, DeviceEntity.MSG>(DeviceEntity.MSG.Recycle, out reason);
                        break;
                    // An operation name with no case here returns true and does nothing.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format(Resources.RTEntity_Invoke_Invoke0Exception, cmd), ex);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// This overload posts with no Check and reports nothing back; only the alarm path uses it.
        /// </summary>
        private void PostMsg<TEntity, TMsg>(TMsg msg, params object[] objs) where TEntity : class, IEntity, new() where TMsg : struct
        {
            Singleton<TEntity>.Instance.PostMsg(msg, objs);
        }

        /// <summary>
        /// The message is checked as its integer value together with the arguments. On refusal,
        /// Check's reason is posted as OperateDenied and false is returned; otherwise the message
        /// is posted and true is returned.
        /// </summary>
        private bool PostMsg<TEntity, TMsg>(TMsg msg, out string reason, params object[] objs) where TEntity : class, IEntity, new() where TMsg : struct
        {
            if (!Singleton<TEntity>.Instance.Check(Convert.ToInt32(msg), out reason, objs))
            {
                EV.PostMessage(ModuleName.TritonC.ToString(), EventEnum.OperateDenied, reason);
                return false;
            }

            Singleton<TEntity>.Instance.PostMsg(msg, objs);
            return true;
        }

        /// <summary>
        /// Builds the target as "name.cmd", for example "Valve1.Open", and passes the remaining
        /// arguments unchanged.
        /// </summary>
        private void DeviceCmd(string name, string cmd, params object[] args)
        {
            DEVICE.Do(string.Format("{0}.{1}", name, cmd), 0, true, args);
        }

        private void TestSuit()
        {
        }
    }
}
