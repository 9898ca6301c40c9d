/*
 * Stores and reads the tool's records through DB: leak check results, and recipe runs joined with
 * collected samples for history views. It also validates recipe XML against the format file and
 * names the IO values to collect.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Torrozo.Common.Util;
using Torrozo.Core.RT.DataCollection;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.UI.ControlDataContext;
using Torrozo.TritonC.Common;
using N = Torrozo.TritonC.RT.Simulator.IoNameTritonC;

namespace Torrozo.TritonC.RT.Module
{
    public class LeakCheckResultManager
    {
        public void Initialize()
        {
            LOG.Write("LeakCheckResultManager initialized");
        }

        public void Save(float startPressure, float endPressure, int seconds)
        {
            // Leak rate is the rise per minute: 1.0 to 2.0 over 120 s gives 0.5. Math.Max turns 0
            // seconds into 1, which avoids a division by zero.
            DB.Execute("INSERT INTO leak_check (id, check_time, start_pressure, end_pressure, seconds, leak_rate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                Guid.NewGuid().ToString(), DateTime.Now, startPressure, endPressure, seconds, (endPressure - startPressure) * 60 / Math.Max(seconds, 1));
        }

        public List<LeakCheckResultItem> GetHistoryLeakCheck()
        {
            // Newest first; each column is cast straight to its field type, so the table column
            // types must match.
            return DB.Query("SELECT * FROM leak_check ORDER BY check_time DESC").Rows.Cast<DataRow>().Select(r => new LeakCheckResultItem
            {
                Id = (string)r["id"],
                CheckTime = (DateTime)r["check_time"],
                StartPressure = (float)r["start_pressure"],
                EndPressure = (float)r["end_pressure"],
                LeakCheckTime = (int)r["seconds"],
                LeakRate = (float)r["leak_rate"]
            }).ToList();
        }

        public void Delete(string id)
        {
            DB.Execute("DELETE FROM leak_check WHERE id = @p0", id);
        }
    }

    public class DataLogManager
    {
        public void RecipeStart(string guid, string recipeName, string lot)
        {
            // A run starts as Running, with a null lot stored as empty; RecipeEnd later sets its
            // end time and result by guid.
            DB.Execute("INSERT INTO recipe_run (guid, recipe, lot, begin_time, result) VALUES (@p0, @p1, @p2, @p3, 'Running')", guid, recipeName, lot ?? "", DateTime.Now);
        }

        public void RecipeEnd(string guid, string result)
        {
            DB.Execute("UPDATE recipe_run SET end_time = @p1, result = @p2 WHERE guid = @p0", guid, DateTime.Now, result);
        }

        public List<string> GetHistoryRecipeList(DateTime from, DateTime to)
        {
            // BETWEEN includes both bounds, and DISTINCT lists a recipe that ran many times only
            // once.
            return DB.Query("SELECT DISTINCT recipe FROM recipe_run WHERE begin_time BETWEEN @p0 AND @p1 ORDER BY recipe", from, to)
                .Rows.Cast<DataRow>().Select(r => (string)r["recipe"]).ToList();
        }

        public List<DataLogItem> GetHistoryDataLogList(DateTime from, DateTime to, string recipeName, string lot)
        {
            // An empty recipe or lot filter matches every row, and null arguments become empty
            // first. A run with no end time yet reads as DateTime.MinValue.
            return DB.Query("SELECT * FROM recipe_run WHERE begin_time BETWEEN @p0 AND @p1 AND (@p2 = '' OR recipe = @p2) AND (@p3 = '' OR lot = @p3) ORDER BY begin_time",
                from, to, recipeName ?? "", lot ?? "").Rows.Cast<DataRow>().Select(r => new DataLogItem
                {
                    Guid = (string)r["guid"],
                    RecipeName = (string)r["recipe"],
                    Lot = (string)r["lot"],
                    BeginTime = (DateTime)r["begin_time"],
                    EndTime = r["end_time"] as DateTime? ?? DateTime.MinValue,
                    Result = (string)r["result"]
                }).ToList();
        }

        public List<HistoryDataItem> GetHistoryData(IEnumerable<string> keys, string recipeRunGuid)
        {
            // Samples are picked by time inside the run's window, and a run with no end time yet
            // ends at the current local time. keys is sent as an array because the SQL compares
            // against it with ANY.
            return DB.Query("SELECT d.time, d.key, d.value FROM data_collection d JOIN recipe_run r ON d.time BETWEEN r.begin_time AND COALESCE(r.end_time, LOCALTIMESTAMP) WHERE r.guid = @p0 AND d.key = ANY(@p1) ORDER BY d.time",
                recipeRunGuid, keys.ToArray()).Rows.Cast<DataRow>().Select(r => new HistoryDataItem
                {
                    Time = (DateTime)r["time"],
                    Key = (string)r["key"],
                    Value = (string)r["value"]
                }).ToList();
        }
    }

    /// <summary>
    /// Checks each step of a recipe against Config/RecipeFormat.xml: every parameter present and
    /// within its range, one reason per fault.
    /// </summary>
    public class RtRecipeFileContext : IRecipeFileContext
    {
        public bool CheckRecipe(string module, string xml, out List<string> reasons)
        {
            reasons = new List<string>();
            List<XElement> steps;
            try
            {
                // A parse failure returns at once with one reason and no step checks.
                steps = XDocument.Parse(xml).Root.Elements("Step").ToList();
            }
            catch (Exception ex)
            {
                reasons.Add("Recipe is not valid XML: " + ex.Message);
                return false;
            }
            // No steps gives a reason but does not return early; the loop below then does nothing.
            if (steps.Count == 0)
                reasons.Add("Recipe has no step. ");
            // The format file is loaded on every call, so edits to it apply to the next check.
            var format = XDocument.Load(PathManager.GetCfgDir() + RtInstance.RecipeFormatFileName).Root.Elements("Param");
            for (int i = 0; i < steps.Count; i++)
            {
                foreach (var param in format)
                {
                    string name = (string)param.Attribute("Name");
                    string text = (string)steps[i].Attribute(name);
                    double value;
                    // A missing attribute and a bad or out-of-range value get different reasons.
                    // Bounds are inclusive, so with Min 0 and Max 100 a value of 150 fails and 100
                    // passes.
                    if (text == null)
                        reasons.Add(string.Format("Step {0}: {1} is missing. ", i + 1, name));
                    else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < (double)param.Attribute("Min") || value > (double)param.Attribute("Max"))
                        reasons.Add(string.Format("Step {0}: {1} = {2} is out of range [{3}, {4}]. ", i + 1, name, text, param.Attribute("Min").Value, param.Attribute("Max").Value));
                }
            }
            return reasons.Count == 0;
        }
    }

    public class RtDataCollectionCallback : IDataCollectionCallback
    {
        public IEnumerable<string> GetKeys()
        {
            // Returns keys for chamber pressure, the five MFC flows and RF forward and reflected
            // power, each prefixed with IO. and a dot.
            return new[] { N.AI_Chamber_real_pressure_fb_, N.AI_MFC1_real_flow__fb, N.AI_MFC2_real_flow_fb, N.AI_MFC3_real_flow_fb, N.AI_MFC4_real_flow_fb,
                N.AI_MFC5_real_flow_fb, N.AI_RF_forward_power_fb, N.AI_RF_reflect_power_fb }.Select(n => "IO." + n);
        }
    }
}
