/*
 * Turns named events into EventItems that are logged, optionally stored and broadcast.
 * EventManager.Initialize loads Event definitions (Id, Level, Description format) from two XML
 * files and publishes the active alarm list as System.ActiveAlarms. EV.PostMessage looks up a
 * definition by name, formats its description with the arguments and hands the item to Post. Post
 * stamps the time, writes the log, optionally inserts an event_data row and raises FireEvent; for
 * Alarm or Stop levels it also records the item and raises OnAlarmEvent. EV.QueryDBEvent maps the
 * rows of a query back into EventItems.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Event
{
    public enum EventLevel
    {
        /// <summary>
        /// Member order matters because Post compares levels with &gt;=, so only Alarm and Stop
        /// count as alarms.
        /// </summary>
        Information,
        Warning,
        Alarm,
        Stop
    }

    public enum EventEnum
    {
        DefaultOP,
        OperateDenied,
        DefaultWarning,
        DefaultError,
        KeyNearOverdue,
        InfoLog
    }

    public class EventItem
    {
        public int Id { get; set; }
        /// <summary>
        /// Holds the event name as text, not an EventEnum value.
        /// </summary>
        public string EventEnum { get; set; }
        public EventLevel Level { get; set; }
        public string Source { get; set; }
        public string Description { get; set; }
        public DateTime OccuringTime { get; set; }
        public Dictionary<string, string> dvid { get; set; }
    }

    public class EventManager
    {
        /// <summary>
        /// Definitions keyed by event name, read without a lock after Initialize fills them.
        /// </summary>
        private readonly Dictionary<string, EventItem> _defines = new Dictionary<string, EventItem>();
        /// <summary>
        /// Alarms posted since the last ClearAlarms. The list is guarded by locking itself, since
        /// DATA polls it from other threads.
        /// </summary>
        private readonly List<EventItem> _alarms = new List<EventItem>();
        private bool _needSaveDB;

        public event Action<EventItem> FireEvent;
        public event Action<EventItem> OnAlarmEvent;

        public void Initialize(string eventDefineFile, bool needCreateService, bool needSaveDB, bool needMailNotify, string rtEventDefineFile)
        {
            _needSaveDB = needSaveDB;
            // The second file is read after the first, so a name defined in both uses the second
            // file's definition. A missing file, or a bad Id or Level, throws out of Initialize.
            foreach (var file in new[] { eventDefineFile, rtEventDefineFile })
            {
                foreach (var e in XDocument.Load(file).Root.Elements("Event"))
                {
                    _defines[(string)e.Attribute("Name")] = new EventItem
                    {
                        Id = (int)e.Attribute("Id"),
                        Level = (EventLevel)Enum.Parse(typeof(EventLevel), (string)e.Attribute("Level")),
                        Description = (string)e.Attribute("Description")
                    };
                }
            }
            // The getter copies the list under the lock, so a reader never sees it change while
            // enumerating.
            DATA.Subscribe("System.ActiveAlarms", () => { lock (_alarms) return _alarms.ToList(); });
            LOG.Write("EventManager initialized, " + _defines.Count + " events defined");
        }

        public void Terminate()
        {
            // Drops all subscribers, so no handler runs after shutdown.
            FireEvent = null;
            OnAlarmEvent = null;
        }

        internal void PostMessage(string module, string eventName, object[] args)
        {
            EventItem define;
            if (!_defines.TryGetValue(eventName, out define))
            {
                // Unknown names are only logged; no item is created, stored or broadcast.
                LOG.Write("Undefined event " + eventName + " from " + module);
                return;
            }
            // The definition's Description is a composite format string. For example, "Operation
            // {0} failed" with args {"Pump"} gives "Operation Pump failed". Extra args are
            // ignored, while too few make string.Format throw.
            Post(new EventItem { Id = define.Id, EventEnum = eventName, Level = define.Level, Source = module, Description = string.Format(define.Description, args) }, true);
        }

        internal void Post(EventItem item, bool canAlarm)
        {
            item.OccuringTime = DateTime.Now;
            // dvid is rebuilt on each post from the item's source and description.
            item.dvid = new Dictionary<string, string> { { "Module", item.Source }, { "Description", item.Description } };
            LOG.Write(string.Format("[{0}] {1} {2}: {3}", item.Level, item.Source, item.EventEnum, item.Description));
            if (_needSaveDB)
            {
                // Level is stored as its name, which QueryDBEvent parses back with Enum.Parse.
                DB.Execute("INSERT INTO event_data (event_id, event_enum, level, source, description, occur_time) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    item.Id, item.EventEnum, item.Level.ToString(), item.Source, item.Description, item.OccuringTime);
            }
            FireEvent?.Invoke(item);
            // Items posted with canAlarm false, such as pop-up dialog messages, are broadcast but
            // never added to the alarm list.
            if (canAlarm && item.Level >= EventLevel.Alarm)
            {
                lock (_alarms)
                    _alarms.Add(item);
                OnAlarmEvent?.Invoke(item);
            }
        }

        internal void ClearAlarms()
        {
            lock (_alarms)
                _alarms.Clear();
        }
    }

    public static class EV
    {
        public static void PostMessage(string module, object eventEnum, params object[] args)
        {
            // eventEnum can be any object, and its ToString gives the definition name; for
            // example, EventEnum.DefaultWarning looks up "DefaultWarning".
            Singleton<EventManager>.Instance.PostMessage(module, eventEnum.ToString(), args);
        }

        public static void PostInfoLog(string module, string text, int type)
        {
            PostMessage(module, EventEnum.InfoLog, text);
        }

        public static void PostPopDialogMessage(EventLevel level, string title, string text)
        {
            // Skips the definition table, so Id stays 0 and the item never counts as an alarm.
            Singleton<EventManager>.Instance.Post(new EventItem { EventEnum = "PopDialogMessage", Level = level, Source = "System", Description = title + ": " + text }, false);
        }

        public static void ClearAlarmEvent()
        {
            Singleton<EventManager>.Instance.ClearAlarms();
        }

        public static List<EventItem> QueryDBEvent(string sql)
        {
            var result = new List<EventItem>();
            foreach (DataRow row in DB.Query(sql).Rows)
            {
                var cols = row.Table.Columns;
                result.Add(new EventItem
                {
                    Id = cols.Contains("event_id") && row["event_id"] != DBNull.Value ? Convert.ToInt32(row["event_id"]) : 0,
                    EventEnum = cols.Contains("event_enum") ? row["event_enum"] as string : null,
                    Level = cols.Contains("level") && row["level"] is string ? (EventLevel)Enum.Parse(typeof(EventLevel), (string)row["level"]) : EventLevel.Information,
                    Source = cols.Contains("source") ? row["source"] as string : null,
                    Description = cols.Contains("description") ? row["description"] as string : null,
                    OccuringTime = cols.Contains("occur_time") && row["occur_time"] is DateTime ? (DateTime)row["occur_time"] : DateTime.MinValue
                });
            }
            return result;
        }
    }
}
