/*
 * Contracts between the equipment and a factory automation host. The host is initialized with a
 * callback and a model file, receives events and alarms with name-to-value data, and calls back to
 * read status values and to run equipment commands.
 */
using System.Collections.Generic;

namespace Torrozo.RT.FactoryAutomation
{
    public interface IFaHost
    {
        void Initialize(IHostCallback equipment, string modelFile);
        void Terminate();
        void NotifyEvent(string eventName, Dictionary<string, string> dvid);
        void NotifyAlarm(string alarmName, Dictionary<string, string> dvid);
    }

    public interface IHostCallback
    {
        string GetSvidValue(string svName);
        List<string> GetListSvidValue(string svName);
        /// <summary>
        /// Each command returns whether it was accepted and gives the reason in its out parameter.
        /// </summary>
        bool Start(out string reason);
        bool Pause(out string reason);
        bool Resume(out string reason);
        bool Stop(out string reason);
        bool OpenDoor(out string reason);
        bool CloseDoor(out string reason);
        bool RunRecipe(string lotId, string jobId, string recipeName, out string reason);
        bool TransferStart(string type, out string reason);
        bool TransferStop(string type, string result, out string reason);
    }

    public class FaEventItem
    {
        public Dictionary<string, string> dvid;
        public string EventName;
        public bool IsAlarm;
    }
}
