/*
 * Holds the signal names of a simulated TritonC PLC as string constants, grouped by the DI_, DO_,
 * AO_ and AI_ prefixes, so other code can name a point with a compile-time identifier instead of a
 * literal. There are no methods or state. Every constant's value repeats its own identifier
 * character for character.
 */
namespace Torrozo.TritonC.RT.Simulator
{
    /// <summary>
    /// Because each member is const, its string is copied into each referencing assembly at compile
    /// time, so changing a value means rebuilding those callers as well. The spellings, including
    /// doubled and trailing underscores, are the exact strings; a changed value only matches
    /// lookups that use the new spelling.
    /// </summary>
    public class IoNameTritonC
    {
        /// <summary>
        /// The DI_ names run from here through DI_Buzzer_fb. Their order has no effect on the
        /// values, since each constant is a separate literal.
        /// </summary>
        public const string DI_EMG_stop_botton = "DI_EMG_stop_botton";
        public const string DI_EMO_relay = "DI_EMO_relay";
        public const string DI_Main_conctactor = "DI_Main_conctactor";
        public const string DI_Booster_Alarm = "DI_Booster_Alarm";
        public const string DI_Booster_Running = "DI_Booster_Running";
        public const string DI_Syetem_reset_button = "DI_Syetem_reset_button";
        public const string DI_Lever1_pump_temp_warnning = "DI_Lever1_pump_temp_warnning";
        public const string DI_Lever1_pump_temp_alarm = "DI_Lever1_pump_temp_alarm";
        public const string DI_cylinder_extend_state = "DI_cylinder_extend_state";
        public const string DI_cylinder_retract_state = "DI_cylinder_retract_state";
        public const string DI_RF_hardware_interlock = "DI_RF_hardware_interlock";
        public const string DI_pump_door_sw = "DI_pump_door_sw";
        public const string DI_Grating_Sensor_IN1 = "DI_Grating_Sensor_IN1";
        public const string DI_Grating_Sensor_IN2 = "DI_Grating_Sensor_IN2";
        /// <summary>
        /// These four carry a _2 suffix and repeat, by name, the emergency stop, pump stop, pump
        /// start and reset entries declared around them. Each is its own distinct string, so a
        /// lookup for the plain name never matches the _2 one.
        /// </summary>
        public const string DI_EMG_stop_botton_2 = "DI_EMG_stop_botton_2";
        public const string DI_Lever1_pump_stop_bt_2 = "DI_Lever1_pump_stop_bt_2";
        public const string DI_Lever1_pump_start_bt_2 = "DI_Lever1_pump_start_bt_2";
        public const string DI_Syetem_reset_button_2 = "DI_Syetem_reset_button_2";
        public const string DI_RF_power_state_fb = "DI_RF_power_state_fb";
        /// <summary>
        /// The doubled underscore in N2_in__range is part of the value.
        /// </summary>
        public const string DI_N2_in__range = "DI_N2_in__range";
        public const string DI_Water_flow_in_range = "DI_Water_flow_in_range";
        public const string DI_Water_flow_over_range = "DI_Water_flow_over_range";
        public const string DI_Lever1_pump_running = "DI_Lever1_pump_running";
        public const string DI_Booster_pump_power_on_ = "DI_Booster_pump_power_on_";
        public const string DI_Lever1_pump_stop_bt = "DI_Lever1_pump_stop_bt";
        public const string DI_Lever1_pump_overload = "DI_Lever1_pump_overload";
        public const string DI_RF_over_temp_ = "DI_RF_over_temp_";
        public const string DI_Lever1_pump_start_bt = "DI_Lever1_pump_start_bt";
        public const string DI_Pump_N2_pressure_alam = "DI_Pump_N2_pressure_alam";
        public const string DI_Pump_water_flow_alam = "DI_Pump_water_flow_alam";
        /// <summary>
        /// From here through DI_Buzzer_fb, each name shares its middle part with a DO_ entry below,
        /// for example DI_MFC2_valve_state_fb with DO_MFC2_valve. The pairing is by name only, and
        /// nothing in this class links the two.
        /// </summary>
        public const string DI_Process_gas_final_valve_state_fb = "DI_Process_gas_final_valve_state_fb";
        public const string DI_Pumping_valve_state_fb = "DI_Pumping_valve_state_fb";
        public const string DI_Chamber_vent_valve_state_fb = "DI_Chamber_vent_valve_state_fb";
        public const string DI_MFC1_valve_state_fb = "DI_MFC1_valve_state_fb";
        public const string DI_MFC2_valve_state_fb = "DI_MFC2_valve_state_fb";
        public const string DI_MFC3_valve_state_fb = "DI_MFC3_valve_state_fb";
        public const string DI_MFC4_valve_state_fb = "DI_MFC4_valve_state_fb";
        public const string DI_MFC5_valve_state_fb = "DI_MFC5_valve_state_fb";
        public const string DI_Chamber_purge_valve_state_fb = "DI_Chamber_purge_valve_state_fb";
        public const string DI_Yellow_light_fb = "DI_Yellow_light_fb";
        public const string DI_Green_light_fb = "DI_Green_light_fb";
        public const string DI_Red_light_fb = "DI_Red_light_fb";
        public const string DI_Buzzer_fb = "DI_Buzzer_fb";
        /// <summary>
        /// The DO_ names follow. Some end in one or two underscores, as DO_MFC1_valve__ and
        /// DO_Pumping_valve_ do, and that tail belongs to the string.
        /// </summary>
        public const string DO_N2_pressure_alarm = "DO_N2_pressure_alarm";
        public const string DO_Pump_water_flow_alarm_ = "DO_Pump_water_flow_alarm_";
        public const string DO_RF_on_off = "DO_RF_on_off";
        public const string DO_reset_signal = "DO_reset_signal";
        public const string DO_chamber_open_valve = "DO_chamber_open_valve";
        public const string DO_chamber_close_valve = "DO_chamber_close_valve";
        public const string DO_MFC1_valve__ = "DO_MFC1_valve__";
        public const string DO_MFC2_valve = "DO_MFC2_valve";
        public const string DO_MFC3_valve = "DO_MFC3_valve";
        public const string DO_MFC4_valve = "DO_MFC4_valve";
        public const string DO_MFC5_valve = "DO_MFC5_valve";
        public const string DO_Chamber_purge_valve = "DO_Chamber_purge_valve";
        public const string DO_Yellow_light = "DO_Yellow_light";
        public const string DO_Green_light = "DO_Green_light";
        public const string DO_Red_light = "DO_Red_light";
        public const string DO_Buzzer = "DO_Buzzer";
        public const string DO_Process_gas_final_valve = "DO_Process_gas_final_valve";
        public const string DO_Pumping_valve_ = "DO_Pumping_valve_";
        public const string DO_Chamber_vent_valve = "DO_Chamber_vent_valve";
        /// <summary>
        /// The AO_ names cover setpoints, work modes, ranges, alarm limits and a heartbeat, running
        /// through AO_Water_flow_alarm_setpoint_Max_.
        /// </summary>
        public const string AO_match_C1_position_setpoint = "AO_match_C1_position_setpoint";
        public const string AO_match_C2_position_setpoint = "AO_match_C2_position_setpoint";
        public const string AO_match_work_mode_setpoint = "AO_match_work_mode_setpoint";
        public const string AO_match_hold_or_preset_setpoint = "AO_match_hold_or_preset_setpoint";
        public const string AO_RF_work_mode_set = "AO_RF_work_mode_set";
        public const string AO_RF_power_setpoint = "AO_RF_power_setpoint";
        public const string AO_RF_Pulsing_Frequency_setpoint = "AO_RF_Pulsing_Frequency_setpoint";
        public const string AO_RF_Pulsing_duty_cycle_setpoint = "AO_RF_Pulsing_duty_cycle_setpoint";
        /// <summary>
        /// The flow setpoints form a numbered run from MFC1 to MFC5, matching the AO_ actual range
        /// run and the AI_ real flow run below.
        /// </summary>
        public const string AO_MFC1_flow_setpoint = "AO_MFC1_flow_setpoint";
        public const string AO_MFC2_flow_setpoint = "AO_MFC2_flow_setpoint";
        public const string AO_MFC3_flow_setpoint = "AO_MFC3_flow_setpoint";
        public const string AO_MFC4_flow_setpoint = "AO_MFC4_flow_setpoint";
        public const string AO_MFC5_flow_setpoint = "AO_MFC5_flow_setpoint";
        public const string AO_Throttle_valve_work_mode = "AO_Throttle_valve_work_mode";
        public const string AO_Throttle_valve_pressure_setpoint = "AO_Throttle_valve_pressure_setpoint";
        public const string AO_Throttle_valve_position_setpoint = "AO_Throttle_valve_position_setpoint";
        /// <summary>
        /// AO_heartbeat has a counterpart named AI_heartbeat_fb in the AI_ group; only the names
        /// tie them together here.
        /// </summary>
        public const string AO_heartbeat = "AO_heartbeat";
        public const string AO_MFC1_actual_range = "AO_MFC1_actual_range";
        public const string AO_MFC2_actual_range = "AO_MFC2_actual_range";
        public const string AO_MFC3_actual_range = "AO_MFC3_actual_range";
        public const string AO_MFC4_actual_range = "AO_MFC4_actual_range";
        public const string AO_MFC5_actual_range = "AO_MFC5_actual_range";
        public const string AO_booster_pressure_control_enable = "AO_booster_pressure_control_enable";
        public const string AO_booster_pressure_control_setpoint = "AO_booster_pressure_control_setpoint";
        public const string AO_RF_match_coefficient = "AO_RF_match_coefficient";
        /// <summary>
        /// The Min_ and Max_ entries keep their trailing underscore in the string, giving four
        /// distinct limit names for N2 pressure and water flow.
        /// </summary>
        public const string AO_N2_pressure_alarm_setpoint_Min_ = "AO_N2_pressure_alarm_setpoint_Min_";
        public const string AO_N2_pressure_alarm_setpoint_Max_ = "AO_N2_pressure_alarm_setpoint_Max_";
        public const string AO_Water_flow_alarm_setpoint_Min_ = "AO_Water_flow_alarm_setpoint_Min_";
        public const string AO_Water_flow_alarm_setpoint_Max_ = "AO_Water_flow_alarm_setpoint_Max_";
        /// <summary>
        /// Most AI_ names end in _fb. Spellings such as Thorttle and positon differ from the
        /// Throttle and position used on the AO_ side, so an AI_ feedback name cannot be built from
        /// its AO_ name by swapping the prefix.
        /// </summary>
        public const string AI_Chamber_real_pressure_fb_ = "AI_Chamber_real_pressure_fb_";
        /// <summary>
        /// This MFC1 entry has a doubled underscore before fb, unlike MFC2 to MFC5, so a name
        /// formed by substituting the MFC number will not match it.
        /// </summary>
        public const string AI_MFC1_real_flow__fb = "AI_MFC1_real_flow__fb";
        public const string AI_MFC2_real_flow_fb = "AI_MFC2_real_flow_fb";
        public const string AI_MFC3_real_flow_fb = "AI_MFC3_real_flow_fb";
        public const string AI_MFC4_real_flow_fb = "AI_MFC4_real_flow_fb";
        public const string AI_MFC5_real_flow_fb = "AI_MFC5_real_flow_fb";
        public const string AI_RF_forward_power_fb = "AI_RF_forward_power_fb";
        public const string AI_RF_reflect_power_fb = "AI_RF_reflect_power_fb";
        public const string AI_Thorttle_valve_real_position_fb = "AI_Thorttle_valve_real_position_fb";
        public const string AI_Thorttle_valve_real_pressure_fb = "AI_Thorttle_valve_real_pressure_fb";
        /// <summary>
        /// This name uses a lowercase thorttle, unlike the two entries above it, and the string
        /// preserves that case.
        /// </summary>
        public const string AI_thorttle_valve_state = "AI_thorttle_valve_state";
        public const string AI_heartbeat_fb = "AI_heartbeat_fb";
        public const string AI_match_c1_positon_fb = "AI_match_c1_positon_fb";
        public const string AI_match_c2_positon_fb = "AI_match_c2_positon_fb";
        public const string AI_match_work_mode_fb = "AI_match_work_mode_fb";
        public const string AI_match_hold_or_preset_fb = "AI_match_hold_or_preset_fb";
        /// <summary>
        /// The doubled underscore after pump is part of the value.
        /// </summary>
        public const string AI_Lever1_pump__water_flow_fb = "AI_Lever1_pump__water_flow_fb";
        public const string AI_Lever1_N2_pressure_fb = "AI_Lever1_N2_pressure_fb";

        /// <summary>
        /// These six date and time names have no _fb suffix and are set apart by a blank line. Like
        /// the rest, they are plain strings with no clock logic attached.
        /// </summary>
        public const string AI_Second = "AI_Second";
        public const string AI_Minute = "AI_Minute";
        public const string AI_Time = "AI_Time";
        public const string AI_Day = "AI_Day";
        public const string AI_Month = "AI_Month";
        public const string AI_Year = "AI_Year";
    }
}
