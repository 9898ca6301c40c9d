/*
 * Simulates the chamber hardware behind the PLC. Write stores the outputs the controller sends
 * into a shared SimulatorBuffer, each tick of the periodic job turns the latest outputs into input
 * values, and Read returns the buffer's input image. Valve and RF feedback inputs are set from the
 * matching outputs, pump and utility status inputs are forced true, and alarm inputs are forced
 * false. Lid position and chamber pressure are the only state carried from one tick to the next.
 * The constructor maps the "local" IO group into the buffer and runs one tick before starting the
 * job, so inputs already hold values before the first read.
 */
using System;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.Util;
using Torrozo.Jet.RT.Simulator;
using Torrozo.TritonC.RT.PLC;
using N = Torrozo.TritonC.RT.Simulator.IoNameTritonC;

namespace Torrozo.TritonC.RT.Simulator
{
    /// <summary>
    /// Stands in for the tool behind the Omron PLC: simulates the chamber from the PLC outputs every
    /// 100 ms. Pressure is in Torr.
    /// </summary>
    public class SimulatorTritonC : ISimulatorManager
    {
        private readonly SimulatorBuffer _buffer = new SimulatorBuffer();
        private readonly PeriodicJob _job;
        /// <summary>
        /// Starts at 760 Torr, which is one atmosphere. Each tick moves the pressure on from its
        /// last value rather than recomputing it.
        /// </summary>
        private float _pressure = 760;
        /// <summary>
        /// Starts false, so the lid begins closed. It changes only when the open or close valve
        /// output is on.
        /// </summary>
        private bool _lidOpen;

        public SimulatorTritonC()
        {
            var group = Singleton<IOGroupManager>.Instance.Groups["local"];
            _buffer.Initialize(group.DiMap, group.DoMap, group.AiMap, group.AoMap);
            // Runs one tick now so that Read has populated inputs before the job's first tick.
            Simulate();
            _job = new PeriodicJob(100, Simulate, "Simulator TritonC", true, true);
        }

        /// <summary>
        /// The type argument is ignored; every caller gets the same input image.
        /// </summary>
        public object Read(string type)
        {
            return _buffer.Input;
        }

        /// <summary>
        /// Outputs take effect on the next Simulate tick, not immediately.
        /// </summary>
        public void Write(string type, PLC_OUTPUT_DATA data)
        {
            _buffer.Write(data);
        }

        /// <summary>
        /// Any nonzero output byte counts as on.
        /// </summary>
        private bool On(string doName)
        {
            return _buffer.GetDO(doName) != 0;
        }

        private bool Simulate()
        {
            _buffer.SetDI(N.DI_Pumping_valve_state_fb, N.DO_Pumping_valve_);
            _buffer.SetDI(N.DI_Chamber_vent_valve_state_fb, N.DO_Chamber_vent_valve);
            _buffer.SetDI(N.DI_Chamber_purge_valve_state_fb, N.DO_Chamber_purge_valve);
            _buffer.SetDI(N.DI_Process_gas_final_valve_state_fb, N.DO_Process_gas_final_valve);
            _buffer.SetDI(N.DI_RF_power_state_fb, N.DO_RF_on_off);
            _buffer.SetDI(N.DI_Lever1_pump_running, true);
            _buffer.SetDI(N.DI_Booster_Running, true);
            _buffer.SetDI(N.DI_N2_in__range, true);
            _buffer.SetDI(N.DI_Water_flow_in_range, true);
            foreach (var alarm in new[] { N.DI_Lever1_pump_overload, N.DI_Booster_Alarm, N.DI_Pump_N2_pressure_alam, N.DI_Pump_water_flow_alam, N.DI_RF_over_temp_ })
                _buffer.SetDI(alarm, false);

            // If both valve outputs are on, open wins. If neither is on, the lid keeps its last
            // position.
            if (On(N.DO_chamber_open_valve))
                _lidOpen = true;
            else if (On(N.DO_chamber_close_valve))
                _lidOpen = false;
            // The extend and retract inputs are always opposite, so exactly one of them reads
            // true.
            _buffer.SetDI(N.DI_cylinder_extend_state, _lidOpen);
            _buffer.SetDI(N.DI_cylinder_retract_state, !_lidOpen);

            float flow = 0;
            string[] valves = { N.DO_MFC1_valve__, N.DO_MFC2_valve, N.DO_MFC3_valve, N.DO_MFC4_valve, N.DO_MFC5_valve };
            string[] setpoints = { N.AO_MFC1_flow_setpoint, N.AO_MFC2_flow_setpoint, N.AO_MFC3_flow_setpoint, N.AO_MFC4_flow_setpoint, N.AO_MFC5_flow_setpoint };
            string[] feedbacks = { N.AI_MFC1_real_flow__fb, N.AI_MFC2_real_flow_fb, N.AI_MFC3_real_flow_fb, N.AI_MFC4_real_flow_fb, N.AI_MFC5_real_flow_fb };
            string[] valveStates = { N.DI_MFC1_valve_state_fb, N.DI_MFC2_valve_state_fb, N.DI_MFC3_valve_state_fb, N.DI_MFC4_valve_state_fb, N.DI_MFC5_valve_state_fb };
            for (int i = 0; i < valves.Length; i++)
            {
                _buffer.SetDI(valveStates[i], valves[i]);
                // An MFC reports flow only while both its own valve and the process gas final
                // valve are on; otherwise it reports 0. For example, MFC1 valve on, final valve on
                // and setpoint 100 give feedback 100 and add 100 to flow.
                float mfc = On(valves[i]) && On(N.DO_Process_gas_final_valve) ? _buffer.GetAO(setpoints[i]) : 0;
                _buffer.SetAI(feedbacks[i], mfc);
                flow += mfc;
            }
            // Purge adds a fixed 500 to the total flow even though it has no MFC of its own.
            if (On(N.DO_Chamber_purge_valve))
                flow += 500;

            // Lid open or vent takes precedence and closes 30% of the gap to 760 each tick, so 0
            // becomes 228, then 387.6. Otherwise the pumping valve pulls the pressure 30% toward
            // 0.01 + flow/2000, so with flow 100 the target is 0.06 and 760 drops to 532.018. With
            // everything closed, the pressure rises by 0.002 + flow/10000 per tick, capped at 760.
            if (_lidOpen || On(N.DO_Chamber_vent_valve))
                _pressure += (760 - _pressure) * 0.3f;
            else if (On(N.DO_Pumping_valve_))
                _pressure += (0.01f + flow / 2000 - _pressure) * 0.3f;
            else
                _pressure = Math.Min(760, _pressure + 0.002f + flow / 10000);
            _buffer.SetAI(N.AI_Chamber_real_pressure_fb_, _pressure);

            // Forward power echoes the setpoint while the RF output is on, and reflected power is
            // 2% of it, so 500 gives 10.
            float rf = On(N.DO_RF_on_off) ? _buffer.GetAO(N.AO_RF_power_setpoint) : 0;
            _buffer.SetAI(N.AI_RF_forward_power_fb, rf);
            _buffer.SetAI(N.AI_RF_reflect_power_fb, rf * 0.02f);
            // Echoing the heartbeat output lets the controller see its own value come back.
            _buffer.SetAI(N.AI_heartbeat_fb, _buffer.GetAO(N.AO_heartbeat));

            // The clock inputs come from local time; AI_Time carries the hour.
            DateTime now = DateTime.Now;
            _buffer.SetAI(N.AI_Year, now.Year);
            _buffer.SetAI(N.AI_Month, now.Month);
            _buffer.SetAI(N.AI_Day, now.Day);
            _buffer.SetAI(N.AI_Time, now.Hour);
            _buffer.SetAI(N.AI_Minute, now.Minute);
            _buffer.SetAI(N.AI_Second, now.Second);
            return true;
        }
    }
}
