/*
 * Checks what startup leaves behind: the database tables, the Idle state, the PLC clock, the
 * licence status and the log lines written by each manager. It also checks that a key file which
 * fails the key check leaves the software expired.
 */
using System;
using System.IO;
using System.Linq;
using Torrozo.Common.Util;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Key;
using Torrozo.Core.Util;
using Torrozo.TritonC.RT.Device;
using Xunit;

namespace TritonC.RT.Tests
{
    public class StartupTests : AppTest
    {
        [Fact]
        public void ProgramComesUpWithDatabaseEntitiesAndPlc()
        {
            // Lists the tables in the public schema; Subset requires all four expected tables to
            // be among them.
            var tables = DB.Query("SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToList();
            Assert.Subset(tables.ToHashSet(), new[] { "event_data", "data_collection", "recipe_run", "leak_check" }.ToHashSet());
            Assert.Equal("Idle", State);
            // The PLC clock must be within 5 seconds of the local clock.
            Assert.True(Math.Abs((DeviceModel.PlcDateTime - DateTime.Now).TotalSeconds) < 5);
            // The running key manager is expected to report the software as expired.
            Assert.True(Singleton<KeyManager>.Instance.IsExpired);
            // The log file is named after today's date in yyyyMMdd form.
            string log = File.ReadAllText(PathManager.GetLogDir() + DateTime.Now.ToString("yyyyMMdd") + ".log");
            foreach (var manager in new[] { "EventManager", "SCManager", "IOGroupManager", "DeviceManager", "DataCollectionManager", "WCF service opened" })
                Assert.Contains(manager, log);
        }

        [Fact]
        public void ForgedLicenceKeyLeavesTheSoftwareExpired()
        {
            string file = PathManager.GetCfgDir() + "TritonC.key";
            // Writes a key file with a date line and a second line holding 256 bytes in base64; a
            // fresh KeyManager checked against PLC time must still report expired.
            File.WriteAllLines(file, new[] { "2099-12-31", Convert.ToBase64String(new byte[256]) });
            try
            {
                var key = new KeyManager();
                key.Initialize(DeviceModel.PlcDateTime);
                Assert.True(key.IsExpired);
            }
            finally
            {
                // Deleting the file in finally keeps it from affecting other tests.
                File.Delete(file);
            }
        }
    }
}
