/*
 * Runs as an entity whose Monitor pass keeps the logic inputs, the reset pulse and alarm posting
 * in step with the IO, while Handle starts a reset. The two share the pulse end time and the set
 * of alarms already posted.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.IOCore;
using Torrozo.TritonC.Common;
using Torrozo.TritonC.RT.Device;
using N = Torrozo.TritonC.RT.Simulator.IoNameTritonC;

namespace Torrozo.TritonC.RT.Module
{
    /// <summary>
    /// Watches the hardware: sets the logic DIs from the chamber pressure and posts each alarm DI
    /// once per rising edge; Recycle pulses the PLC reset signal and re-arms the alarms.
    /// </summary>
    public class DeviceEntity : Entity, IEntity
    {
        public enum MSG
        {
            Recycle
        }

        /// <summary>
        /// Maps each alarm DI to the event name posted for it.
        /// </summary>
        private static readonly Dictionary<string, string> Alarms = new Dictionary<string, string>
        {
            { N.DI_Lever1_pump_overload, "PumpOverload" },
            { N.DI_Booster_Alarm, "BoosterAlarm" },
            { N.DI_Pump_N2_pressure_alam, "N2PressureAlarm" },
            { N.DI_Pump_water_flow_alam, "WaterFlowAlarm" },
            { N.DI_RF_over_temp_, "RFOverTemp" }
        };

        private readonly HashSet<string> _posted = new HashSet<string>();
        private DateTime _resetEnd;

        /// <summary>
        /// Accepts every message.
        /// </summary>
        public bool Check(int msg, out string reason, params object[] args)
        {
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// msg is not inspected: any handled message raises the reset output for one second and
        /// clears the posted set, so alarms that are still on are posted again on the next Monitor
        /// pass.
        /// </summary>
        protected override void Handle(int msg, object[] args)
        {
            string reason;
            IO.DO[N.DO_reset_signal].SetValue(true, out reason);
            _resetEnd = DateTime.Now.AddSeconds(1);
            _posted.Clear();
        }

        protected override void Monitor()
        {
            float pressure = IO.AI[N.AI_Chamber_real_pressure_fb_].Value;
            // Between the two bounds both are false, so a pressure of 400 sets neither.
            IO.DI[LogicDi.ATM].Value = pressure >= 750;
            IO.DI[LogicDi.Vacuum].Value = pressure <= 5;

            string reason;
            if (IO.DO[N.DO_reset_signal].Value && DateTime.Now >= _resetEnd)
                IO.DO[N.DO_reset_signal].SetValue(false, out reason);

            foreach (var alarm in Alarms)
            {
                // A DI that has fallen forgets its alarm; Add returns true only on the first pass
                // the DI is seen on.
                if (!IO.DI[alarm.Key].Value)
                    _posted.Remove(alarm.Key);
                else if (_posted.Add(alarm.Key))
                    EV.PostMessage(ModuleName.TritonC.ToString(), alarm.Value);
            }
        }
    }
}
