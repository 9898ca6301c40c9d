/*
 * Exercises the operation center against the simulated chamber: each test issues named operations
 * through OP.DoOperation, then uses Wait to poll state, digital IO and analog IO until the
 * expected end state appears. Helpers such as VentToAtm and PumpToVacuum set chamber pressure
 * first, since several operations and interlocks depend on it. Refusals are checked by a false
 * return together with a Posted event name and its text.
 */
using System.Globalization;
using System.Linq;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.RT;
using Torrozo.TritonC.RT.WCF;
using Xunit;
using N = Torrozo.TritonC.RT.Simulator.IoNameTritonC;

namespace TritonC.RT.Tests
{
    public class OperationTests : AppTest
    {
        /// <summary>
        /// Reads the status from the polled lid device data; the cast throws if the polled value is
        /// not lid data.
        /// </summary>
        private static LidStatus Lid
        {
            get { return ((AITLidData)Poll("Device.System.Lid")).Status; }
        }

        [Fact]
        public void PumpDownThenStop()
        {
            VentToAtm();
            Assert.True(OP.DoOperation("PUMP"));
            // Pressure below 1 with the pumping valve output on shows that the pump-down has taken
            // effect, not only that it was accepted.
            Wait(() => State == "PumpDown" && DIO(N.DO_Pumping_valve_) && AI(N.AI_Chamber_real_pressure_fb_) < 1);
            Assert.True(OP.DoOperation("StopPump"));
            Wait(() => State == "Idle" && !DIO(N.DI_Pumping_valve_state_fb));
        }

        [Fact]
        public void VentToAtmosphereAndPurge()
        {
            PumpToVacuum();
            Assert.True(OP.DoOperation("VENT"));
            // Vent ends in Idle at 750 or more with the vent valve closed again, so the purge
            // below starts from atmosphere.
            Wait(() => State == "Idle" && AI(N.AI_Chamber_real_pressure_fb_) >= 750 && !DIO(N.DO_Chamber_vent_valve));
            Assert.True(OP.DoOperation("PURGE"));
            // Purge passes through its own state with the valve feedback on, then returns to Idle
            // with the output off.
            Wait(() => State == "Purge" && DIO(N.DI_Chamber_purge_valve_state_fb));
            Wait(() => State == "Idle" && !DIO(N.DO_Chamber_purge_valve));
        }

        [Fact]
        public void GasFlowAndRfPowerOnlyWithGas()
        {
            // RF power is refused before any gas flows, and the event text names the reason.
            Assert.False(OP.DoOperation("RF_POWER", 300));
            Assert.True(Posted("OperateDenied", "Gas is not flowing"));

            // The MFC1 setpoint is passed as a string and MFC2 as a double; they show up as flows
            // of 100 and 50.
            Assert.True(OP.DoOperation("GAS_FLOW", "100", 50.0));
            Wait(() => AI(N.AI_MFC1_real_flow__fb) == 100 && AI(N.AI_MFC2_real_flow_fb) == 50 && DIO(N.DO_Process_gas_final_valve) && DIO("Vacuum"));
            // While gas flows, PUMP is refused, but RF_POWER is now accepted.
            Assert.False(OP.DoOperation("PUMP"));
            Assert.True(OP.DoOperation("RF_POWER", 300));
            Wait(() => AI(N.AI_RF_forward_power_fb) == 300);

            Assert.True(OP.DoOperation("StopGasFlow"));
            // StopGasFlow also brings RF forward power to 0 and closes both the MFC1 valve and the
            // final gas valve.
            Wait(() => State == "Idle" && AI(N.AI_MFC1_real_flow__fb) == 0 && AI(N.AI_RF_forward_power_fb) == 0 && !DIO(N.DO_MFC1_valve__) && !DIO(N.DO_Process_gas_final_valve));
        }

        [Fact]
        public void LeakCheckIsSavedListedAndDeleted()
        {
            PumpToVacuum();
            var service = new QueryDataService();
            int before = service.GetHistoryLeakCheck().Count;
            // The argument "2" is the leak check duration, read back below as LeakCheckTime 2.
            Assert.True(OP.DoOperation("LEAK_CHECK", "2"));
            // The check runs with the pumping valve closed, and the stored record must then show
            // EndPressure above StartPressure with a positive rate.
            Wait(() => State == "LeakCheck" && !DIO(N.DO_Pumping_valve_));
            Wait(() => State == "Idle");
            var result = service.GetHistoryLeakCheck();
            Assert.Equal(before + 1, result.Count);
            // The test expects the new record to come first in the returned list.
            Assert.Equal(2, result[0].LeakCheckTime);
            Assert.True(result[0].EndPressure > result[0].StartPressure && result[0].LeakRate > 0);
            Assert.True(OP.DoOperation("DeleteLeakCheckData", result[0].Id));
            Assert.DoesNotContain(service.GetHistoryLeakCheck(), r => r.Id == result[0].Id);
        }

        [Fact]
        public void AutoModeRefusesManualOperationsButTheIdleLid()
        {
            VentToAtm();
            Assert.True(OP.DoOperation("SET_AUTO_MODE"));
            Wait(() => (bool)Poll("PM.IsAutoMode"));
            Assert.False(OP.DoOperation("PUMP"));
            Assert.True(Posted("OperateDenied", "System in auto mode, can not do PUMP"));
            // In auto mode the Lid DEVICE operation is still accepted, and no denial naming DEVICE
            // is posted.
            Assert.True(OP.DoOperation("DEVICE", "Lid", "CloseLid"));
            Assert.False(Posted("OperateDenied", "can not do DEVICE"));
            Assert.True(OP.DoOperation("SET_MANUAL_MODE"));
            Wait(() => !(bool)Poll("PM.IsAutoMode"));
            Assert.True(OP.DoOperation("PUMP"));
        }

        [Fact]
        public void LidMovesAndIsInterlockedAwayFromAtmosphere()
        {
            VentToAtm();
            Assert.True(OP.DoOperation("DEVICE", "Lid", "OpenLid"));
            // OpenLid is confirmed by both the lid status and the cylinder-extend input.
            Wait(() => Lid == LidStatus.Open && DIO(N.DI_cylinder_extend_state));
            Assert.True(OP.DoOperation("DEVICE", "Lid", "CloseLid"));
            Wait(() => Lid == LidStatus.Close);

            PumpToVacuum();
            // At vacuum OpenLid only posts a warning: the chamber open valve output stays off and
            // the lid stays closed. Its return value is not checked.
            OP.DoOperation("DEVICE", "Lid", "OpenLid");
            Assert.True(Posted("DefaultWarning", "Lid can only open at atmosphere"));
            Assert.False(IO.DO[N.DO_chamber_open_valve].Value);
            Assert.Equal(LidStatus.Close, Lid);
            OP.DoOperation("DEVICE", "Lid", "Unknown");
            Assert.True(Posted("DefaultWarning", "Undefined device operation Lid.Unknown"));
        }

        [Fact]
        public void InterlockKeepsPumpingAndVentApartAndRfAtVacuum()
        {
            VentToAtm();
            string reason;
            // SetValue returns false and fills in the reason when an interlock blocks the output;
            // at atmosphere, RF is blocked.
            Assert.False(IO.DO[N.DO_RF_on_off].SetValue(true, out reason));
            Assert.Equal("RF needs vacuum with the lid closed", reason);
            Assert.True(IO.DO[N.DO_Pumping_valve_].SetValue(true, out reason));
            // With the pumping valve open the vent valve is refused, and the last line closes the
            // pumping valve again.
            Assert.False(IO.DO[N.DO_Chamber_vent_valve].SetValue(true, out reason));
            Assert.True(Posted("DefaultWarning", "Vent valve can not open while the pumping valve is open"));
            Assert.True(IO.DO[N.DO_Pumping_valve_].SetValue(false, out reason));
        }

        [Fact]
        public void AbortSwitchesEveryOutputOff()
        {
            Assert.True(OP.DoOperation("GAS_FLOW", 100));
            Wait(() => State == "GasFlow" && DIO(N.DO_MFC1_valve__));
            Assert.True(OP.DoOperation("ABORT"));
            // ABORT must leave every DO false and every AO at 0, not only the gas outputs.
            Wait(() => State == "Idle" && IO.DO.Values.All(d => !d.Value) && IO.AO.Values.All(a => a.Value == 0));
        }

        [Fact]
        public void LanguageSettingSwitchesTheOperationLogToChinese()
        {
            // The finally block resets the language to 1 even if an assert fails, so the tests
            // that follow keep English log text.
            try
            {
                // The value is passed as the string "2" but reads back from SC as the number 2,
                // and it is also written into SystemConfig.xml.
                Assert.True(OP.DoOperation("SET_DATA", "System_Language", "2"));
                Assert.Equal(2, SC.GetItemValue("System_Language"));
                Assert.Equal("zh-CN", CultureInfo.DefaultThreadCurrentUICulture.Name);
                Assert.Contains("Value=\"2\"", System.IO.File.ReadAllText(Torrozo.Common.Util.PathManager.GetCfgDir() + "SystemConfig.xml"));
                OP.DoOperation("PUMP");
                Assert.True(Posted("DefaultOP", "执行操作“PUMP”"));
            }
            finally
            {
                OP.DoOperation("SET_DATA", "System_Language", 1);
            }
            // Setting the value back to 1 restores the en-US UI culture.
            Assert.Equal("en-US", CultureInfo.DefaultThreadCurrentUICulture.Name);
        }

        [Fact]
        public void UndefinedOperationIsRefused()
        {
            Assert.False(OP.DoOperation("FOO", 1));
            Assert.True(Posted("DefaultWarning", "Operation FOO is not defined"));
            // Invoke on RTEntity with an unknown name returns false and logs its arguments, with
            // null written as NULL.
            Assert.False(Singleton<RTEntity>.Instance.Invoke("FOO", "Valve1", null));
            Assert.True(Posted("DefaultOP", "(Valve1, NULL)"));
            Assert.True(Posted("DefaultOP", "Undefined operation \"FOO\""));
        }
    }
}
