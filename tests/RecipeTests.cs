/*
 * Runs recipes end to end against the simulator. Recipes are built as XML strings, saved through
 * either the recipe service client or the file manager, and started with LOAD_RECIPE; each step is
 * followed by waiting on MFC1 flow and RF power feedback. Run history is read back through
 * QueryDataService. Forced digital inputs from DiForce raise alarms during a run, and RESET is
 * tested both while a force is held and after it is cleared.
 */
using System;
using System.Linq;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.Simulator;
using Torrozo.Core.Util;
using Torrozo.TritonC.RT.WCF;
using Xunit;
using N = Torrozo.TritonC.RT.Simulator.IoNameTritonC;

namespace TritonC.RT.Tests
{
    public class RecipeTests : AppTest
    {
        /// <summary>
        /// Wraps each attribute string in a Step element; for example, Recipe("A=\"1\"") gives
        /// &lt;Recipe&gt;&lt;Step A="1" /&gt;&lt;/Recipe&gt;.
        /// </summary>
        internal static string Recipe(params string[] steps)
        {
            return "<Recipe>" + string.Concat(steps.Select(s => "<Step " + s + " />")) + "</Recipe>";
        }

        /// <summary>
        /// MFC2 to MFC4 are fixed at 0 and MFC5 at 20; Step(2, 100, 200) gives StepTime="2",
        /// MFC1="100" and RfPower="200".
        /// </summary>
        internal static string Step(int seconds, int mfc1, int rf)
        {
            return string.Format("StepTime=\"{0}\" MFC1=\"{1}\" MFC2=\"0\" MFC3=\"0\" MFC4=\"0\" MFC5=\"20\" RfPower=\"{2}\"", seconds, mfc1, rf);
        }

        [Fact]
        public void TwoStepRecipeRunsToTheEndAndIsRecorded()
        {
            // The start time bounds the history queries below, so only this run is found.
            DateTime from = DateTime.Now;
            var recipes = Client<IRecipeService>("RecipeService");
            Assert.True(recipes.SaveRecipe("TritonC", "TwoStep", Recipe(Step(2, 100, 200), Step(2, 300, 0))));
            Assert.Contains("TwoStep", recipes.GetRecipes("TritonC"));
            Assert.Contains("MFC1=\"300\"", recipes.LoadRecipe("TritonC", "TwoStep"));

            Assert.True(OP.DoOperation("LOAD_RECIPE", "TwoStep", "LOT1"));
            Wait(() => State == "Process");
            // The first step's setpoints appear, then the second step's: MFC1 at 300 with RF at 0.
            Wait(() => AI(N.AI_RF_forward_power_fb) == 200 && AI(N.AI_MFC1_real_flow__fb) == 100);
            Wait(() => AI(N.AI_MFC1_real_flow__fb) == 300 && AI(N.AI_RF_forward_power_fb) == 0);
            Wait(() => State == "Idle");

            var service = new QueryDataService();
            Assert.Contains("TwoStep", service.GetHistoryRecipeList(from, DateTime.Now));
            var run = Assert.Single(service.GetHistoryDataLogList(from, DateTime.Now, "TwoStep", "LOT1"));
            Assert.Equal("Completed", run.Result);
            // Two 2-second steps mean the run must last at least 4 seconds.
            Assert.True(run.EndTime >= run.BeginTime.AddSeconds(4));
            var data = service.GetHistoryData(new[] { "IO." + N.AI_MFC1_real_flow__fb }, run.Guid);
            // At least three MFC1 samples must be stored for the run, one of them at 300.
            Assert.True(data.Count >= 3);
            Assert.Contains(data, d => d.Value == "300");
        }

        [Fact]
        public void RecipeFailingTheCheckOrMissingDoesNotRun()
        {
            // Saved directly through the file manager with both flags false. Step 1 has MFC1 at
            // 5000 and step 2 has only StepTime, so validation fails on both steps.
            Singleton<RecipeFileManager>.Instance.SaveRecipe("TritonC", "Bad", Recipe(Step(2, 5000, 100), "StepTime=\"1\""), false, false);
            Assert.False(OP.DoOperation("LOAD_RECIPE", "Bad", "LOT2"));
            Assert.True(Posted("DefaultWarning", "Recipe file Bad content is not valid"));
            // Both step errors are collected in a single PopDialogMessage event at alarm level.
            var dialog = Events.Single(e => e.EventEnum == "PopDialogMessage");
            Assert.Equal(EventLevel.Alarm, dialog.Level);
            Assert.Contains("Step 1: MFC1 = 5000 is out of range [0, 1000]", dialog.Description);
            Assert.Contains("Step 2: RfPower is missing", dialog.Description);

            Assert.False(OP.DoOperation("LOAD_RECIPE", "NoSuchRecipe", "LOT2"));
            Assert.True(Posted("DefaultWarning", "Error during reading recipe file NoSuchRecipe"));
            Assert.Equal("Idle", State);
        }

        [Fact]
        public void SkipStepThenAbort()
        {
            // The 60-second steps keep the run in step 1 long enough to skip it.
            Singleton<RecipeFileManager>.Instance.SaveRecipe("TritonC", "Long", Recipe(Step(60, 100, 0), Step(60, 300, 0)), false, false);
            // Skipping a step is refused while no recipe is running.
            Assert.False(OP.DoOperation("RECIPE_SKIP_STEP"));
            Assert.True(OP.DoOperation("LOAD_RECIPE", "Long", "LOT3"));
            Wait(() => AI(N.AI_MFC1_real_flow__fb) == 100);
            Assert.True(OP.DoOperation("RECIPE_SKIP_STEP"));
            Wait(() => AI(N.AI_MFC1_real_flow__fb) == 300);
            Assert.True(OP.DoOperation("RECIPE_ABORT"));
            Wait(() => State == "Idle" && AI(N.AI_MFC1_real_flow__fb) == 0);
        }

        [Fact]
        public void AlarmsAbortTheRunAndResetRecovers()
        {
            Singleton<RecipeFileManager>.Instance.SaveRecipe("TritonC", "Long", Recipe(Step(60, 100, 0), Step(60, 300, 0)), false, false);
            var force = Singleton<DiForce>.Instance.ForceValues;
            Assert.True(OP.DoOperation("LOAD_RECIPE", "Long", "LOT4"));
            Wait(() => AI(N.AI_MFC1_real_flow__fb) == 100);
            // Forcing the RF over-temperature input aborts the run back to Idle with exactly one
            // RFOverTemp event.
            force[N.DI_RF_over_temp_] = true;
            Wait(() => State == "Idle" && AI(N.AI_MFC1_real_flow__fb) == 0);
            Assert.Single(Events, e => e.EventEnum == "RFOverTemp");

            Assert.True(OP.DoOperation("LOAD_RECIPE", "Long", "LOT4"));
            Wait(() => AI(N.AI_MFC1_real_flow__fb) == 100);
            // A pump overload instead puts the chamber in Error, keeps the alarm active, records
            // the run result as Alarm and blocks PUMP.
            force[N.DI_Lever1_pump_overload] = true;
            Wait(() => State == "Error" && AI(N.AI_MFC1_real_flow__fb) == 0);
            Assert.Single(Events, e => e.EventEnum == "PumpOverload");
            Assert.Contains(Poll("System.ActiveAlarms") as System.Collections.Generic.List<EventItem>, e => e.EventEnum == "PumpOverload");
            // Last() is taken as this LOT4 run, since the query covers only the past minute.
            Assert.Equal("Alarm", new QueryDataService().GetHistoryDataLogList(DateTime.Now.AddMinutes(-1), DateTime.Now, "Long", "LOT4").Last().Result);
            Assert.False(OP.DoOperation("PUMP"));

            // RESET while the input is still forced raises PumpOverload a second time, and the
            // state stays Error.
            Assert.True(OP.DoOperation("RESET"));
            Wait(() => Events.Count(e => e.EventEnum == "PumpOverload") == 2 && State == "Error");
            // The forces are cleared, and the inputs must read false before RESET can return to
            // Idle.
            force.Clear();
            Wait(() => !DIO(N.DI_Lever1_pump_overload) && !DIO(N.DI_RF_over_temp_));
            Assert.True(OP.DoOperation("RESET"));
            // A successful RESET pulses the reset output: it turns on with Idle and no active
            // alarms, then turns off.
            Wait(() => DIO(N.DO_reset_signal) && State == "Idle" && (Poll("System.ActiveAlarms") as System.Collections.Generic.List<EventItem>).Count == 0);
            Wait(() => !DIO(N.DO_reset_signal));
        }
    }
}
