/*
 * Tests the equipment's SECS/GEM side end to end. Each test drives it through FACommand operations
 * and through primary messages that SECsHost.Send hands to the GEM controller in process, then
 * checks the replies, the polled system values, and the events and alarms queued for the host.
 * Primary and Rcmd wrap their items in a single list, so the message body is DataItem[0], and
 * replies are read by position. Together the tests cover control-state switching, remote commands
 * for doors and runs, process-program download, listing, verification and upload, and delivery of
 * events, alarms and status variables.
 */
using System.Linq;
using System.Reflection;
using System.Text;
using FabConnect.SecsGemInterface.Common;
using FabConnect.SecsGemInterface.GemModel;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.Simulator;
using Torrozo.Core.Util;
using Torrozo.RT.FactoryAutomation;
using Xunit;
using N = Torrozo.TritonC.RT.Simulator.IoNameTritonC;

namespace TritonC.RT.Tests
{
    public class FaTests : AppTest
    {
        private static void Fa(string command)
        {
            Assert.True(OP.DoOperation("FACommand", command));
        }

        private static void Online()
        {
            Fa("FAEnable");
            // The tests expect FAEnable alone to leave the equipment both online and remote.
            Wait(() => (string)Poll("System.ControlStatus") == "EQUIPMENT_ONLINE" && (string)Poll("System.ControlSubStatus") == "REMOTE");
        }

        /// <summary>
        /// Any item that is not a byte array is tagged as String, whatever its type.
        /// </summary>
        private static SECsMessage Primary(int stream, int function, params object[] items)
        {
            var msg = new SECsMessage(stream, function, true);
            var body = msg.DataItem.AddList();
            foreach (var item in items)
                body.Add("ITEM", item, item is byte[] ? SECsFormat.Binary : SECsFormat.String);
            return msg;
        }

        private static SECsMessage Rcmd(string command, params string[] pairs)
        {
            // The body is "0", "", the command, and then a list of CPNAME/CPVAL pairs, so pairs
            // must have an even count. For example, Rcmd("PP-SELECT","RecipeId","Fa","LotId","L1")
            // sends two pairs.
            var msg = Primary(2, 49, "0", "", command);
            var parameters = msg.DataItem[0].AddList();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                var pair = parameters.AddList();
                pair.Add("CPNAME", pairs[i]);
                pair.Add("CPVAL", pairs[i + 1]);
            }
            return SECsHost.Send(msg);
        }

        private static void AssertHcack(SECsMessage reply, int hcack, string text = null)
        {
            // The first element of the reply's first list is HCACK. The tests expect 0 when a
            // command is accepted and 3 for each rejection, including an unknown command. The text
            // is searched in the whole list, so it can appear in any of its elements.
            Assert.Equal(hcack.ToString(), reply.DataItem[0][0].ToString());
            if (text != null)
                Assert.Contains(text, reply.DataItem[0].ToString());
        }

        [Fact]
        public void HostCommandsChangeTheControlStates()
        {
            Fa("FADisable");
            Fa("FAOffline");
            Wait(() => (string)Poll("System.CommunicationStatus") == "DISABLED" && (string)Poll("System.ControlStatus") == "EQUIPMENT_OFFLINE");
            // With communication disabled, Send dispatches nothing and returns null.
            Assert.Null(SECsHost.Send(Primary(7, 19)));
            Online();
            Assert.Equal("COMMUNICATING", Poll("System.CommunicationStatus"));
            // Going online also switches the process module into auto mode, and an InfoLog event
            // confirms the switch.
            Wait(() => (bool)Poll("PM.IsAutoMode"));
            Assert.True(Posted("InfoLog", "notify system change to auto mode"));
            Fa("FALocal");
            Wait(() => (string)Poll("System.ControlSubStatus") == "LOCAL");
            Fa("FAOffline");
            Wait(() => (string)Poll("System.ControlStatus") == "EQUIPMENT_OFFLINE");
            Fa("FAEnableSpooling");
            Wait(() => (bool)Poll("System.IsSpoolingEnable"));
            Fa("FADisableSpooling");
            Wait(() => !(bool)Poll("System.IsSpoolingEnable"));
            // FAOnline and FARemote come before Online so that the test ends online and remote for
            // the tests that follow.
            Fa("FAOnline");
            Fa("FARemote");
            Online();
        }

        [Fact]
        public void PpSelectStartPauseResumeStopAndDoors()
        {
            // The door commands are tried at atmosphere.
            VentToAtm();
            Online();
            AssertHcack(Rcmd("OPENDOOR"), 0);
            Wait(() => ((AITLidData)Poll("Device.System.Lid")).Status == LidStatus.Open);
            AssertHcack(Rcmd("CLOSEDOOR"), 0);
            Wait(() => ((AITLidData)Poll("Device.System.Lid")).Status == LidStatus.Close);
            // Four rejections follow: an unknown recipe, START without a selection, RecipeId not
            // given first, and an unknown command, whose name is echoed in the reply.
            AssertHcack(Rcmd("PP-SELECT", "RecipeId", "Missing", "LotId", "L1"), 3, "Recipe file Missing not valid");
            AssertHcack(Rcmd("START"), 3, "not select recipe");
            AssertHcack(Rcmd("PP-SELECT", "LotId", "L1", "RecipeId", "Fa"), 3, "PP-SELECT Command Format Not Correct");
            AssertHcack(Rcmd("NOSUCHCOMMAND"), 3, "NOSUCHCOMMAND");

            // The run is confirmed when MFC1 feedback reaches 100. In the simulator, that requires
            // the MFC1 valve and the final valve to be on with setpoint 100.
            Singleton<RecipeFileManager>.Instance.SaveRecipe("System", "Fa", RecipeTests.Recipe(RecipeTests.Step(60, 100, 0)), false, false);
            AssertHcack(Rcmd("PP-SELECT", "RecipeId", "Fa", "LotId", "L1"), 0);
            AssertHcack(Rcmd("START"), 0);
            Wait(() => AI(N.AI_MFC1_real_flow__fb) == 100);
            AssertHcack(Rcmd("PAUSE"), 0);
            Wait(() => State == "Paused");
            AssertHcack(Rcmd("RESUME"), 0);
            Wait(() => State == "Process");
            AssertHcack(Rcmd("STOP"), 0);
            Wait(() => State == "Idle");
            // A run ended by STOP is expected as the newest history entry within the last minute
            // for recipe Fa and lot L1, with result Aborted.
            Assert.Equal("Aborted", new Torrozo.TritonC.RT.WCF.QueryDataService().GetHistoryDataLogList(System.DateTime.Now.AddMinutes(-1), System.DateTime.Now, "Fa", "L1").Last().Result);

            AssertHcack(Rcmd("TRANSFERSTART", "TransferType", "Load"), 0);
            AssertHcack(Rcmd("TRANSFERSTOP", "TransferType", "Load", "TransferSucceed", "true"), 0);

            Singleton<RecipeFileManager>.Instance.SaveRecipe("System", "FaBad", RecipeTests.Recipe("StepTime=\"1\""), false, false);
            // A recipe holding only StepTime is rejected at PP-SELECT, before any start.
            AssertHcack(Rcmd("PP-SELECT", "RecipeId", "FaBad", "LotId", "L1", "JobId", "J1"), 3, "MFC1 is missing");
        }

        [Fact]
        public void HostDownloadsListsVerifiesAndUploadsRecipes()
        {
            Online();
            string body = RecipeTests.Recipe(RecipeTests.Step(5, 10, 0));
            // S7F3 accepts the body either as a byte array or as a string and acknowledges with 0.
            // The stored recipe text must equal the sent text.
            Assert.Equal((byte)0, SECsHost.Send(Primary(7, 3, "HostBinary", Encoding.UTF8.GetBytes(body))).DataItem[0].Value);
            Assert.Equal((byte)0, SECsHost.Send(Primary(7, 3, "HostText", body)).DataItem[0].Value);
            Assert.Equal(body, Singleton<RecipeFileManager>.Instance.LoadRecipe("System", "HostBinary", false));

            // The S7F19 reply's first element is the list of recipe names.
            var list = SECsHost.Send(Primary(7, 19)).DataItem[0];
            var names = Enumerable.Range(0, list.Count).Select(i => list[i].ToString()).ToList();
            Assert.Contains("HostBinary", names);
            Assert.Contains("HostText", names);

            // Verification is expected to answer 1 for the stored recipe and 0 for an unknown
            // name.
            Assert.Equal((byte)1, SECsHost.Send(Primary(7, 25, "HostText")).DataItem[0].Value);
            Assert.Equal((byte)0, SECsHost.Send(Primary(7, 25, "Nothing")).DataItem[0].Value);

            // This request puts PPID directly in the top list rather than in a nested one. The
            // reply's first element is a list whose second item holds the body bytes.
            var request = new SECsMessage(7, 5, true);
            request.DataItem.Add("PPID", "HostText", SECsFormat.String);
            var data = SECsHost.Send(request).DataItem[0];
            Assert.Equal(body, Encoding.UTF8.GetString((byte[])data[1].Value));

            // For an unknown recipe, the reply list is expected to hold "1" and then an error text
            // instead of the body.
            request = new SECsMessage(7, 5, true);
            request.DataItem.Add("PPID", "Nothing", SECsFormat.String);
            data = SECsHost.Send(request).DataItem[0];
            Assert.Equal("1", data[0].ToString());
            Assert.Equal("recipe Nothing not found", data[1].ToString());
        }

        [Fact]
        public void EventsAlarmsAndStatusVariablesReachTheHost()
        {
            Online();
            Assert.True(OP.DoOperation("SET_MANUAL_MODE"));
            // The event is only delivered while online. Its report must carry Description and
            // EventName values naming the operation.
            Wait(() => SECsHost.ReceivedEvents.Any(e => e.Key == "DefaultOP" && e.Value["Description"].Contains("SET_MANUAL_MODE") && e.Value["EventName"] == "DefaultOP"));

            // The private _gem field is read by reflection, so the FaManager instance must be a
            // FaHost for GetValue to succeed.
            var gem = (GEMController)typeof(FaHost).GetField("_gem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Singleton<FaManager>.Instance);
            Wait(() => gem.GetAttribute("PM.State", AttributeType.SVID) == "Idle" && gem.GetAttribute("LidOpenState", AttributeType.SVID) == "Close");
            Assert.NotEqual("", gem.GetAttribute("IO.AI_Chamber_real_pressure_fb_", AttributeType.SVID));

            var force = Singleton<DiForce>.Instance.ForceValues;
            // Forcing the booster alarm input must reach the host as BoosterAlarm. Clearing the
            // force hands the input back to the simulator, which holds it false.
            force[N.DI_Booster_Alarm] = true;
            Wait(() => SECsHost.ReceivedAlarms.Contains("BoosterAlarm"));
            force.Clear();
            Wait(() => !DIO(N.DI_Booster_Alarm));
        }
    }
}
