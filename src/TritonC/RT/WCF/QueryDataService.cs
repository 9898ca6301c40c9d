/*
 * WCF read facade. Every method passes its arguments unchanged to one runtime service and returns
 * that service's result: DATA for live data, CONFIG for configuration, EV for stored events,
 * DataLogManager for recorded recipe runs and LeakCheckResultManager for leak checks. One shared
 * instance handles concurrent calls.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Torrozo.Core.RT.ConfigCenter;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.UI.ControlDataContext;
using Torrozo.Core.Util;
using Torrozo.TritonC.Common;
using Torrozo.TritonC.Common.Interface;
using Torrozo.TritonC.RT.Module;

namespace Torrozo.TritonC.RT.WCF
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
  ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class QueryDataService : IQueryDataService
    {
        /// <summary>
        /// The key set is passed unchanged to DATA.PollData, which builds the dictionary.
        /// </summary>
        public Dictionary<string, object> PollData(IEnumerable<string> keys)
        {
            return DATA.PollData(keys);
        }

        public string GetConfigFileContent(string fileName)
        {
            return CONFIG.GetFileContent(fileName);
        }

        public Dictionary<string, object> PollConfig(IEnumerable<string> keys)
        {
            return CONFIG.PollConfig(keys);
        }

        public object GetData(string key)
        {
            return DATA.Poll(key);
        }

        public object GetConfig(string key)
        {
            return CONFIG.Poll(key);
        }

        /// <summary>
        /// The query string goes to EV.QueryDBEvent as given.
        /// </summary>
        public List<EventItem> QueryDBEvent(string sql)
        {
            return EV.QueryDBEvent(sql);
        }

        /// <summary>
        /// Calls the same CONFIG.PollConfig as PollConfig, so both return the same result for the
        /// same keys.
        /// </summary>
        public Dictionary<string, object> PollHardwareConfig(IEnumerable<string> keys)
        {
            return CONFIG.PollConfig(keys);
        }

        /// <summary>
        /// The time range is passed unchanged to the data log manager.
        /// </summary>
        public List<string> GetHistoryRecipeList(System.DateTime @from, System.DateTime to)
        {
            return Singleton<DataLogManager>.Instance.GetHistoryRecipeList(@from, to);
        }

        public List<DataLogItem> GetHistoryDataLogList(System.DateTime @from, System.DateTime to, string recipeName, string lot)
        {
            return Singleton<DataLogManager>.Instance.GetHistoryDataLogList(@from, to, recipeName, lot);
        }

        /// <summary>
        /// Returns history for the given keys within the recipe run named by recipeRunGuid.
        /// </summary>
        public List<HistoryDataItem> GetHistoryData(IEnumerable<string> keys, string recipeRunGuid)
        {
            return Singleton<DataLogManager>.Instance.GetHistoryData(keys, recipeRunGuid);
        }

        public List<LeakCheckResultItem> GetHistoryLeakCheck()
        {
            return Singleton<LeakCheckResultManager>.Instance.GetHistoryLeakCheck();
        }

    }
}
