/*
 * Calls the services through clients: the invoke service while the licence is expired, the query
 * service for data, config, files and events, and the account service for logins.
 */
using System.Linq;
using Torrozo.Core.Account;
using Torrozo.TritonC.Common.Interface;
using Xunit;

namespace TritonC.RT.Tests
{
    public class WcfTests : AppTest
    {
        [Fact]
        public void InvokeServiceRefusesEveryOperationWhileExpired()
        {
            // While expired, the invoke turns into a KeyNearOverdue event; PUMP is not executed,
            // and the state stays Idle.
            Client<IInvokeService>("InvokeService").DoOperation("PUMP");
            Assert.True(Posted("KeyNearOverdue", "Software is expired. Can not do the operation"));
            Assert.False(Posted("DefaultOP", "PUMP"));
            Assert.Equal("Idle", State);
        }

        [Fact]
        public void QueryDataServiceAnswersDataConfigFilesAndEvents()
        {
            Client<IInvokeService>("InvokeService").DoOperation("VENT");
            var query = Client<IQueryDataService>("QueryDataService");
            Assert.Equal("Idle", query.GetData("PM.State"));
            // PollData returns null for an unknown key instead of failing, and the pressure comes
            // back as a float.
            var data = query.PollData(new[] { "IO.AI_Chamber_real_pressure_fb_", "System.ControlStatus", "No.Such.Key" });
            Assert.IsType<float>(data["IO.AI_Chamber_real_pressure_fb_"]);
            Assert.NotNull(data["System.ControlStatus"]);
            Assert.Null(data["No.Such.Key"]);
            Assert.Equal(1, query.GetConfig("System_Language"));
            Assert.Equal(1, query.PollConfig(new[] { "System_Language" })["System_Language"]);
            Assert.Contains("RfPower", query.GetConfigFileContent("RecipeFormat.xml"));
            // Runs raw SQL through the service; the 20 newest events must include the expiry
            // warning from the VENT call above.
            var events = query.QueryDBEvent("SELECT * FROM event_data ORDER BY id DESC LIMIT 20");
            Assert.Contains(events, e => e.EventEnum == "KeyNearOverdue" && e.Source == "System" && e.Description.Contains("expired"));
        }

        [Fact]
        public void AccountServiceChecksTheAccountFile()
        {
            var account = Client<IAccountService>("AccountService");
            Assert.True(account.Login("admin", "admin"));
            Assert.False(account.Login("admin", "wrong"));
            // An empty name and password are refused.
            Assert.False(account.Login("", ""));
        }
    }
}
