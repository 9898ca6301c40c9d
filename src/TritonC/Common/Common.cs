/*
 * Shared names and service contracts for the TritonC tool: module and operation names, the leak
 * check record, and the WCF contracts a client uses to invoke operations and to poll live data,
 * configuration and history.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Event;
using Torrozo.Core.UI.ControlDataContext;

namespace Torrozo.TritonC.Common
{
    /// <summary>
    /// These names, through ToString, are the sources given to EV.PostMessage by the entities.
    /// </summary>
    public enum ModuleName
    {
        TritonC,
        PM
    }

    public enum TritonOperation
    {
        DEVICE,
        PUMP,
        StopPump,
        GAS_FLOW,
        StopGasFlow,
        RF_POWER,
        PURGE,
        VENT,
        SET_AUTO_MODE,
        SET_MANUAL_MODE,
        ABORT,
        SET_DATA,
        LOAD_RECIPE,
        RECIPE_SKIP_STEP,
        RECIPE_ABORT,
        LEAK_CHECK,
        DeleteLeakCheckData,
        RESET
    }

    public class LeakCheckResultItem
    {
        public string Id { get; set; }
        public DateTime CheckTime { get; set; }
        public float StartPressure { get; set; }
        public float EndPressure { get; set; }
        public int LeakCheckTime { get; set; }
        /// <summary>
        /// Rate per minute, as LeakCheckResultManager.Save computes it from the two pressures and
        /// the seconds.
        /// </summary>
        public float LeakRate { get; set; }
    }
}

namespace Torrozo.TritonC.Common.Interface
{
    [ServiceContract]
    public interface IInvokeService
    {
        /// <summary>
        /// args carries any values, so the contract does not type each operation's arguments.
        /// </summary>
        [OperationContract]
        void DoOperation(string operationName, params object[] args);
    }

    /// <summary>
    /// The known types let values returned as object, such as a lid's AITLidData, be serialized
    /// across the service.
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(AITLidData))]
    [ServiceKnownType(typeof(List<string>))]
    [ServiceKnownType(typeof(List<EventItem>))]
    public interface IQueryDataService
    {
        [OperationContract]
        Dictionary<string, object> PollData(IEnumerable<string> keys);

        [OperationContract]
        string GetConfigFileContent(string fileName);

        [OperationContract]
        Dictionary<string, object> PollConfig(IEnumerable<string> keys);

        [OperationContract]
        object GetData(string key);

        [OperationContract]
        object GetConfig(string key);

        [OperationContract]
        List<EventItem> QueryDBEvent(string sql);

        [OperationContract]
        Dictionary<string, object> PollHardwareConfig(IEnumerable<string> keys);

        [OperationContract]
        List<string> GetHistoryRecipeList(DateTime from, DateTime to);

        [OperationContract]
        List<DataLogItem> GetHistoryDataLogList(DateTime from, DateTime to, string recipeName, string lot);

        [OperationContract]
        List<HistoryDataItem> GetHistoryData(IEnumerable<string> keys, string recipeRunGuid);

        [OperationContract]
        List<LeakCheckResultItem> GetHistoryLeakCheck();
    }
}
