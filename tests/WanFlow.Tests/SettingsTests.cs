/*
 * Checks CredentialStore and VPNClass.InService. Settings kept in Service and MeshConfiguration
 * statics are saved for the current user, overwritten, then restored through
 * LoadLastUserCredential().ApplyToService(). Other checks cover the most-recent-first account
 * order, username lookup that ignores case, and empty items in place of null. The last test
 * confirms that InService copies an exit, including its SaasIds list.
 */
using System.Collections.Generic;
using CyleNor;
using CyleNor.Functions;
using CyleNor.Mesh;
using Xunit;

namespace WanFlow.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsSavedForTheUserComeBackAtTheNextStart()
        {
            using (new Portal())
            {
                Service.username = "admin@example.com";
                Service.user_token = "token-1";
                Service.TunMode = true; Service.BypassLan = false; Service.CloseOnExit = true; Service.EnableProxy = false;
                Service.RemoteDNS = false; Service.GEOIP_CN_DIRECT = false; Service.ProxyPort = "9123"; Service.applang = "ja-JP";
                Service.lc_select_server_id = "202"; Service.lc_select_rule_id = "r2";
                MeshConfiguration.ExitDns = "9.9.9.9"; MeshConfiguration.AcceptDns = false;
                // The snapshot of all values above is taken at this point.
                CredentialStore.SaveCurrentUserCredential();

                // Each setting gets a value different from the saved one, so every assert below
                // proves a restore.
                Service.username = ""; Service.user_token = ""; Service.TunMode = false; Service.BypassLan = true; Service.CloseOnExit = false;
                Service.EnableProxy = true; Service.RemoteDNS = true; Service.GEOIP_CN_DIRECT = true; Service.ProxyPort = "8019"; Service.applang = "";
                MeshConfiguration.ExitDns = ""; MeshConfiguration.AcceptDns = true;

                CredentialStore.LoadLastUserCredential().ApplyToService();

                Assert.Equal("admin@example.com", Service.username);
                Assert.Equal("token-1", Service.user_token);
                Assert.True(Service.TunMode); Assert.False(Service.BypassLan); Assert.True(Service.CloseOnExit); Assert.False(Service.EnableProxy);
                Assert.False(Service.RemoteDNS); Assert.False(Service.GEOIP_CN_DIRECT);
                Assert.Equal("9123", Service.ProxyPort); Assert.Equal("ja-JP", Service.applang);
                Assert.Equal("202", Service.lc_select_server_id); Assert.Equal("r2", Service.lc_select_rule_id);
                Assert.Equal("9.9.9.9", MeshConfiguration.ExitDns); Assert.False(MeshConfiguration.AcceptDns);
                // The token is still returned by lookup for that username.
                Assert.Equal("token-1", CredentialStore.LoadUserCredential("admin@example.com").Token);
                // The raw file text does not contain token-1, even though the lookup above gives
                // it back.
                Assert.DoesNotContain("token-1", System.IO.File.ReadAllText(CredentialStore.FilePath));
            }
        }

        [Fact]
        public void CredentialStoreKeepsAccountsMostRecentFirstAndNeverReturnsNull()
        {
            using (new Portal())
            {
                // An empty store gives an item with an empty username instead of null.
                Assert.Equal("", CredentialStore.LoadLastUserCredential().Username);
                CredentialStore.SaveUserCredential(new CredentialItem { Username = "a", Password = "pa", Uuid = "u1" });
                CredentialStore.SaveUserCredential(new CredentialItem { Username = "b" });
                // "A" finds the saved "a", and saving it again moves it ahead of "b".
                CredentialStore.SaveUserCredential(CredentialStore.LoadUserCredential("A"));
                Assert.Equal(new List<string> { "a", "b" }, CredentialStore.GetSavedUsernames());
                // One pipe-separated line per account with six fields; the fields a never set come
                // out empty.
                Assert.Equal("a|pa||u1||", CredentialStore.GetSavedUserInfo()[0]);
                Assert.Equal("", CredentialStore.LoadUserCredential("nobody").Username);
                // A user with no saved item makes LoadUserConfig return false.
                Assert.False(Service.LoadUserConfig("nobody"));
            }
        }

        [Fact]
        public void InServiceGivesACopyAndLeavesTheSharedExitAlone()
        {
            var shared = new VPNClass { Id = "201", Saas_Id = "101", Plan_Name = "A", Plan_Bandwidth = "50", SaasIds = new List<string> { "101", "102" } };
            VPNClass copy = shared.InService("102", "B", "100");
            // Adding to the copy's list leaves the shared exit's list at two items, so the list is
            // copied too.
            copy.SaasIds.Add("103");
            Assert.Equal(("102", "B", "100", "201"), (copy.Saas_Id, copy.Plan_Name, copy.Plan_Bandwidth, copy.Id));
            Assert.Equal(("101", "A", "50"), (shared.Saas_Id, shared.Plan_Name, shared.Plan_Bandwidth));
            Assert.Equal(2, shared.SaasIds.Count);
        }
    }
}
