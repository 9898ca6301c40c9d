/*
 * Drives the process chamber as a state machine. Check screens each request against the current
 * state, Handle sets valves and setpoints and moves to a new state, and Monitor ends timed or
 * pressure-based states on each pass. All three share State and the time it was entered; a paused
 * recipe keeps its elapsed step time because that start time is moved forward. Recipe runs and
 * leak check results are recorded through the managers, and State and the mode are published to
 * DATA.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.Util;
using Torrozo.TritonC.Common;
using Torrozo.TritonC.RT.Device;
using N = Torrozo.TritonC.RT.Simulator.IoNameTritonC;

namespace Torrozo.TritonC.RT.Module
{
    public enum PMMessageEnum
    {
        /// <summary>
        /// ACT starts at 100, above every MSG value, so the two enums can share Handle's switch.
        /// </summary>
        ACT = 100,
        Paused,
        Resumed,
        Stopped
    }

    /// <summary>
    /// The process module: each operation drives the chamber through IO on the entity's thread.
    /// </summary>
    public class PMEntity : Entity, IEntity
    {
        public enum MSG
        {
            Reset,
            SetAutoMode,
            SetManualMode,
            PumpDown,
            StopPumpDown,
            GasFlow,
            StopGasFlow,
            RfPower,
            CyclePurge,
            Vent,
            LeakCheck,
            RunRecipe,
            RecipeSkipStep,
            RciepeAbort,
            Abort
        }

        public enum STATE
        {
            Idle,
            PumpDown,
            Vent,
            Purge,
            GasFlow,
            LeakCheck,
            Process,
            Paused,
            Error
        }

        /// <summary>
        /// Purge time, the wait for vacuum before the first recipe step, and the settle time before
        /// the leak check start pressure is read, all in seconds.
        /// </summary>
        private const int PurgeSeconds = 5;
        private const int VacuumTimeoutSeconds = 60;
        private const int LeakCheckSettleSeconds = 1;
        /// <summary>
        /// Valves and setpoints go by index: MFC n is index n - 1 in both arrays.
        /// </summary>
        private static readonly string[] MfcValves = { N.DO_MFC1_valve__, N.DO_MFC2_valve, N.DO_MFC3_valve, N.DO_MFC4_valve, N.DO_MFC5_valve };
        private static readonly string[] MfcSetpoints = { N.AO_MFC1_flow_setpoint, N.AO_MFC2_flow_setpoint, N.AO_MFC3_flow_setpoint, N.AO_MFC4_flow_setpoint, N.AO_MFC5_flow_setpoint };

        /// <summary>
        /// Written by Handle and read through the getter published to DATA; volatile makes each
        /// read see the latest write.
        /// </summary>
        private volatile bool _isAutoMode;
        /// <summary>
        /// Time the current state, or the current recipe step, began; Monitor measures elapsed
        /// seconds from it.
        /// </summary>
        private DateTime _stateTime;
        /// <summary>
        /// NaN while the leak check is still settling.
        /// </summary>
        private float _startPressure;
        private int _leakCheckSeconds;
        private List<XElement> _steps;
        /// <summary>
        /// -1 while waiting for vacuum before the first step.
        /// </summary>
        private int _step;
        /// <summary>
        /// Null when no run is open.
        /// </summary>
        private string _runGuid;

        public STATE State { get; private set; }

        public bool IsAutoMode
        {
            get { return _isAutoMode; }
        }

        public bool IsIdle
        {
            get { return State == STATE.Idle; }
        }

        public PMEntity()
        {
            DATA.Subscribe("PM.State", () => State.ToString());
            DATA.Subscribe("PM.IsAutoMode", () => IsAutoMode);
        }

        /// <summary>
        /// An empty reason means allowed; messages not listed, including ACT, always pass.
        /// </summary>
        public bool Check(int msg, out string reason, params object[] args)
        {
            reason = string.Empty;
            switch ((MSG)msg)
            {
                case MSG.PumpDown:
                case MSG.GasFlow:
                case MSG.CyclePurge:
                case MSG.Vent:
                case MSG.LeakCheck:
                case MSG.RunRecipe:
                    if (State != STATE.Idle)
                        reason = string.Format("PM is {0}, can not do {1}", State, (MSG)msg);
                    break;
                case MSG.RfPower:
                    if (State != STATE.GasFlow)
                        reason = "Gas is not flowing, can not set RF power";
                    break;
                case MSG.RecipeSkipStep:
                    if (State != STATE.Process)
                        reason = "No recipe is running, can not skip step";
                    break;
            }
            return reason == string.Empty;
        }

        protected override void Handle(int msg, object[] args)
        {
            switch (msg)
            {
                case (int)MSG.Reset:
                    // Reset only leaves Error; in any other state it does nothing.
                    if (State == STATE.Error)
                        SetState(STATE.Idle);
                    break;
                case (int)MSG.SetAutoMode:
                    _isAutoMode = true;
                    break;
                case (int)MSG.SetManualMode:
                    _isAutoMode = false;
                    break;
                case (int)MSG.PumpDown:
                    Set(N.DO_Chamber_vent_valve, false);
                    Set(N.DO_Pumping_valve_, true);
                    SetState(STATE.PumpDown);
                    break;
                case (int)MSG.StopPumpDown:
                    if (State == STATE.PumpDown)
                    {
                        Set(N.DO_Pumping_valve_, false);
                        SetState(STATE.Idle);
                    }
                    break;
                case (int)MSG.Vent:
                    Set(N.DO_Pumping_valve_, false);
                    Set(N.DO_Chamber_vent_valve, true);
                    SetState(STATE.Vent);
                    break;
                case (int)MSG.CyclePurge:
                    Set(N.DO_Chamber_vent_valve, false);
                    Set(N.DO_Pumping_valve_, true);
                    Set(N.DO_Chamber_purge_valve, true);
                    SetState(STATE.Purge);
                    break;
                case (int)MSG.GasFlow:
                    // Arguments are converted with the invariant culture, so "2.5" reads as 2.5
                    // whatever the machine's locale.
                    SetGas(args.Select(a => Convert.ToSingle(a, CultureInfo.InvariantCulture)).ToArray());
                    SetState(STATE.GasFlow);
                    break;
                case (int)MSG.StopGasFlow:
                    if (State == STATE.GasFlow)
                    {
                        AllOff();
                        SetState(STATE.Idle);
                    }
                    break;
                case (int)MSG.RfPower:
                    // The state is tested again here, so the request does nothing if gas is no
                    // longer flowing when it is handled.
                    if (State == STATE.GasFlow)
                        SetRf(Convert.ToSingle(args[0], CultureInfo.InvariantCulture));
                    break;
                case (int)MSG.LeakCheck:
                    // Every output is cleared before the timer starts, and NaN marks the settle
                    // phase for Monitor.
                    AllOff();
                    _leakCheckSeconds = Convert.ToInt32(args[0], CultureInfo.InvariantCulture);
                    _startPressure = float.NaN;
                    SetState(STATE.LeakCheck);
                    break;
                case (int)MSG.RunRecipe:
                    StartRecipe((string)args[0], (string)args[1], (string)args[2]);
                    break;
                case (int)PMMessageEnum.ACT:
                    // ACT is not a MSG value, so Check lets it through and the idle test is made
                    // here; a refusal is posted as OperateDenied.
                    if (State != STATE.Idle)
                        EV.PostMessage(ModuleName.PM.ToString(), EventEnum.OperateDenied, string.Format("PM is {0}, can not start recipe {1}", State, args[0]));
                    else
                        StartRecipe((string)args[0], (string)args[1], (string)args[2]);
                    break;
                case (int)MSG.RecipeSkipStep:
                case (int)FSM_MSG.TC_ALARM_STEP_ABORT:
                    // A negative _step means the run is still waiting for vacuum, which a skip
                    // does not cut short.
                    if (State == STATE.Process && _step >= 0)
                        NextStep();
                    break;
                // State is set directly, not through SetState, so the step start time is kept for
                // Monitor to shift while paused.
                case (int)PMMessageEnum.Paused:
                    if (State == STATE.Process)
                        State = STATE.Paused;
                    break;
                case (int)PMMessageEnum.Resumed:
                    if (State == STATE.Paused)
                        State = STATE.Process;
                    break;
                case (int)MSG.RciepeAbort:
                case (int)PMMessageEnum.Stopped:
                case (int)FSM_MSG.TC_ALARM_RECIPE_ABORT:
                    if (State == STATE.Process || State == STATE.Paused)
                        EndRecipe("Aborted", STATE.Idle);
                    break;
                case (int)MSG.Abort:
                    // Abort ends the run from any state; with no open run it only clears outputs
                    // and returns to Idle.
                    EndRecipe("Aborted", STATE.Idle);
                    break;
                case (int)FSM_MSG.TC_ALARM_ABORT:
                    // An alarm abort also records Alarm for an open run, but it leaves the module
                    // in Error until Reset.
                    EndRecipe("Alarm", STATE.Error);
                    break;
            }
        }

        protected override void Monitor()
        {
            double seconds = (DateTime.Now - _stateTime).TotalSeconds;
            switch (State)
            {
                case STATE.Vent:
                    // Venting ends only when the logic DI reports atmosphere; no timeout applies
                    // here.
                    if (IO.DI[LogicDi.ATM].Value)
                    {
                        Set(N.DO_Chamber_vent_valve, false);
                        SetState(STATE.Idle);
                    }
                    break;
                case STATE.Purge:
                    if (seconds >= PurgeSeconds)
                    {
                        AllOff();
                        SetState(STATE.Idle);
                    }
                    break;
                case STATE.LeakCheck:
                    // Leak check has two timed phases: after 1 s of settling the start pressure is
                    // read and the timer restarts, then after the requested seconds the result is
                    // saved. A 60 s check therefore takes about 61 s.
                    if (float.IsNaN(_startPressure))
                    {
                        if (seconds >= LeakCheckSettleSeconds)
                        {
                            _startPressure = Pressure;
                            _stateTime = DateTime.Now;
                        }
                    }
                    else if (seconds >= _leakCheckSeconds)
                    {
                        Singleton<LeakCheckResultManager>.Instance.Save(_startPressure, Pressure, _leakCheckSeconds);
                        SetState(STATE.Idle);
                    }
                    break;
                case STATE.Process:
                    if (_step < 0)
                    {
                        // Before the first step, reaching vacuum moves on to step 0; without
                        // vacuum for 60 s the run fails.
                        if (IO.DI[LogicDi.Vacuum].Value)
                            NextStep();
                        else if (seconds >= VacuumTimeoutSeconds)
                            Fail("Chamber did not reach vacuum");
                    }
                    else if (seconds >= Convert.ToDouble((string)_steps[_step].Attribute("StepTime"), CultureInfo.InvariantCulture))
                    {
                        // A step with no StepTime attribute converts to 0, so it advances on the
                        // next pass.
                        NextStep();
                    }
                    break;
                case STATE.Paused:
                    // Keeps elapsed time fixed: paused 3 s into a step, each pass sets the start
                    // to 3 s ago, so after Resume the step goes on from 3 s.
                    _stateTime = DateTime.Now.AddSeconds(-seconds);
                    break;
            }
        }

        private float Pressure
        {
            get { return IO.AI[N.AI_Chamber_real_pressure_fb_].Value; }
        }

        private void SetState(STATE state)
        {
            State = state;
            _stateTime = DateTime.Now;
        }

        private bool Set(string name, bool value)
        {
            string reason;
            return IO.DO[name].SetValue(value, out reason);
        }

        private void AllOff()
        {
            // Clears every digital and analog output, valves and RF included, not only the ones
            // this class set.
            foreach (var item in IO.DO.Values)
                item.Value = false;
            foreach (var item in IO.AO.Values)
                item.Value = 0;
        }

        private void SetGas(float[] flows)
        {
            for (int i = 0; i < MfcValves.Length; i++)
            {
                // Missing flows become 0 and extra ones are ignored: flows 10 and 20 open MFC1 and
                // MFC2 and close MFC3 to MFC5.
                float flow = i < flows.Length ? flows[i] : 0;
                IO.AO[MfcSetpoints[i]].Value = flow;
                Set(MfcValves[i], flow > 0);
            }
            Set(N.DO_Process_gas_final_valve, true);
            Set(N.DO_Chamber_vent_valve, false);
            Set(N.DO_Pumping_valve_, true);
        }

        private bool SetRf(float power)
        {
            IO.AO[N.AO_RF_power_setpoint].Value = power;
            // The RF output is on only for power above 0; the result is whether that DO write was
            // accepted.
            return Set(N.DO_RF_on_off, power > 0);
        }

        private void StartRecipe(string name, string xml, string lot)
        {
            // Steps are read once here; _step of -1 with the Process state makes Monitor wait for
            // vacuum before step 0.
            _steps = XDocument.Parse(xml).Root.Elements("Step").ToList();
            _step = -1;
            _runGuid = Guid.NewGuid().ToString();
            Singleton<DataLogManager>.Instance.RecipeStart(_runGuid, name, lot);
            Set(N.DO_Chamber_vent_valve, false);
            Set(N.DO_Pumping_valve_, true);
            SetState(STATE.Process);
        }

        private void NextStep()
        {
            // Moving past the last step completes the run.
            if (++_step >= _steps.Count)
            {
                EndRecipe("Completed", STATE.Idle);
                return;
            }
            XElement step = _steps[_step];
            // Each step supplies MFC1 to MFC5 and RfPower attributes, read as floats.
            SetGas(MfcSetpoints.Select((s, i) => (float)step.Attribute("MFC" + (i + 1))).ToArray());
            if (!SetRf((float)step.Attribute("RfPower")))
            {
                Fail("RF power refused by the interlock");
                return;
            }
            // Only a step that was fully applied restarts the step timer.
            _stateTime = DateTime.Now;
        }

        private void Fail(string reason)
        {
            EV.PostMessage(ModuleName.PM.ToString(), EventEnum.DefaultWarning, ModuleName.PM.ToString(), reason);
            // A failure ends in Idle, not Error, after the reason is posted as a warning.
            EndRecipe("Failed", STATE.Idle);
        }

        private void EndRecipe(string result, STATE state)
        {
            // The result is written before outputs are cleared and the state is set; clearing the
            // guid stops a later end from overwriting it.
            if (_runGuid != null)
                Singleton<DataLogManager>.Instance.RecipeEnd(_runGuid, result);
            _runGuid = null;
            AllOff();
            SetState(state);
        }
    }
}
