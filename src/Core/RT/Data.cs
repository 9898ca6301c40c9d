/*
 * Samples polled data into the database. Every 1000 ms the job asks the callback for keys, polls
 * each key through DATA.Poll, and inserts one data_collection row per key, all with the same
 * timestamp. The file also declares an empty JobManager and two plain row types for the UI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.DataCollection
{
    public interface IDataCollectionCallback
    {
        IEnumerable<string> GetKeys();
    }

    public class DataCollectionManager
    {
        private PeriodicJob _job;

        public void Initialize(IDataCollectionCallback callback)
        {
            _job = new PeriodicJob(1000, () =>
            {
                // One timestamp is taken for the whole pass, so rows from the same cycle share a
                // time.
                DateTime now = DateTime.Now;
                foreach (var key in callback.GetKeys())
                    DB.Execute("INSERT INTO data_collection (time, key, value) VALUES (@p0, @p1, @p2)", now, key, Convert.ToString(DATA.Poll(key), CultureInfo.InvariantCulture));
                return true;
            }, "Data Collection Thread", true, true);
            LOG.Write("DataCollectionManager initialized");
        }

        public void Terminate()
        {
            // Skipping Stop when _job is null lets Terminate run even if Initialize never did.
            if (_job != null)
                _job.Stop();
        }
    }
}

namespace Torrozo.Core.RT.Job
{
    public class JobManager
    {
        public void Initialize()
        {
            LOG.Write("JobManager initialized");
        }

        public void Terminate()
        {
        }
    }
}

namespace Torrozo.Core.UI.ControlDataContext
{
    public class DataLogItem
    {
        public string Guid { get; set; }
        public string RecipeName { get; set; }
        public string Lot { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Result { get; set; }
    }

    public class HistoryDataItem
    {
        public DateTime Time { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
