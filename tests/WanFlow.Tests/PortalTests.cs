/*
 * Runs Service's portal calls against the seeded PortalServer and reads the results from Service's
 * static fields once each callback has answered. The tests cover sign-in and the profile it fills,
 * the device limit and device logout, face verification, nodes and node info, rule templates
 * against rule packages, and dashboard, app info and logout. Each test opens its own Portal, so
 * sign-ins and device lists do not carry over between tests.
 */
using System.Linq;
using System.Threading;
using CyleNor;
using CyleNor.Config;
using Xunit;
using static WanFlow.Tests.Helpers;

namespace WanFlow.Tests
{
    public class PortalTests
    {
        [Fact]
        public void SignInFillsTheProfileAndAWrongPasswordShowsThePortalsMessage()
        {
            using (new Portal())
            {
                // A wrong password yields Error with the portal's own text as the message.
                MsgBase wrong = Call(cb => Service.UserLogin(cb, "admin@example.com", "nope"));
                Assert.Equal(MsgState.Error, wrong.State);
                Assert.Equal("账号或密码错误", wrong.Message);
                // A timeout is a state of its own, not the next-step state.
                Assert.Equal("Overtime", MsgState.Overtime.ToString());

                int renamed = 0;
                // Counts NameChanged raised during one sign-in; exactly one is expected.
                System.EventHandler onName = (s, e) => renamed++;
                Service.NameChanged += onName;
                SignIn();
                // The handler is removed at once, so later sign-ins in this test are not counted.
                Service.NameChanged -= onName;
                Assert.Equal(1, renamed);
                Assert.NotEqual("", Service.user_token);
                // The tuple compares every profile field in one assert.
                Assert.Equal(("1001", "Alice", "admin", 2, 2), (Service.uid, Service.user_name, Service.user_role, Service.user_max_count, Service.organization_is_verified));
                Assert.Equal(("示例科技有限公司", "王小明", 20, 50), (Service.company, Service.sales_nickname, Service.upload_limit, Service.download_limit));
            }
        }

        [Fact]
        public void DevicesAreLimitedListedAndLoggedOut()
        {
            using (new Portal())
            {
                SignIn();
                // The sign-in device is kept so it can be restored after two other devices are
                // tried.
                string self = Service.device_uuid;
                Service.device_uuid = "other-device";
                // A second device is accepted and a third refused, matching the user_max_count of
                // 2 seen at sign-in.
                Ok(Service.UserAppDeviceCheck);
                Service.device_uuid = "third-device";
                MsgBase refused = Call(Service.UserAppDeviceCheck);
                Assert.Equal(MsgState.Error, refused.State);
                Assert.Contains("上限", refused.Message);
                // Restored so IsSelf marks the signing-in device in the list below.
                Service.device_uuid = self;

                Ok(Service.GetDevicesList);
                Assert.Equal(2, Service.DevicesList.Count);
                DevicesClass me = Service.DevicesList.Single(d => d.IsSelf);
                // The listed UUID is the user id 1001, an underscore, then the device uuid.
                Assert.Equal(("active", "1001_" + self), (me.Status, me.UUID));

                DevicesClass other = Service.DevicesList.Single(d => !d.IsSelf);
                // Logging out the other device leaves only this one in the refreshed list.
                Ok(cb => Service.UserAppDeviceLogout(cb, other.UUID));
                Ok(Service.GetDevicesList);
                Assert.Equal(new[] { "1001_" + self }, Service.DevicesList.Select(d => d.UUID));
            }
        }

        [Fact]
        public void FaceVerificationThatPassedIsKeptAtTheNextSignIn()
        {
            using (new Portal())
            {
                SignIn("member@example.com", "member123");
                Ok(Service.StartFaceVerify);
                // The member account can start verification but the check fails for it.
                Assert.Equal(MsgState.Error, Call(Service.CheckFaceVerify).State);

                SignIn();
                // Admin starts unverified; only a passed check makes the next sign-in report
                // FaceVerified.
                Assert.False(Service.FaceVerified);
                Ok(Service.StartFaceVerify);
                Ok(Service.CheckFaceVerify);
                SignIn();
                Assert.True(Service.FaceVerified);
            }
        }

        [Fact]
        public void NodesAndNodeInfoFillTheSelectedExit()
        {
            using (new Portal())
            {
                SignIn();
                Ok(Service.GetNodeList);
                Assert.Equal(new[] { "201", "202", "203" }, Service.VpnList.Select(v => v.Id));
                VPNClass hk = Service.VpnList[0];
                Assert.Equal(new[] { "101", "102" }, hk.SaasIds);
                Assert.Equal(new[] { "50", "100" }, hk.PlanBandwidths);

                // InService returns a changed copy, so the entry in VpnList keeps its own plan.
                Service.SelectVPN = hk.InService("102", "云服务加速", "100");
                // Fills the Of_* fields of SelectVPN, and download_limit becomes 100, the same
                // number as the bandwidth given to InService.
                Ok(cb => Service.GetNodeinfo(cb, CancellationToken.None));
                Assert.Equal(("ss", "hk1.edge.example.com", "8388", "aes-256-gcm", true, "1"),
                    (Service.SelectVPN.Of_type, Service.SelectVPN.Of_server, Service.SelectVPN.Of_port, Service.SelectVPN.Of_cipher, Service.SelectVPN.Of_IfChain, Service.SelectVPN.Saas_App_Match));
                Assert.Equal(100, Service.download_limit);

                var old = Service.VpnList;
                // A fresh free port has nothing listening, so the call fails.
                Service.portal_offical = "http://127.0.0.1:" + FreePort() + "/";
                Assert.Equal(MsgState.Error, Call(Service.GetNodeList).State);
                // Assert.Same requires the very same list object, so a failed call must not
                // replace or clear the list.
                Assert.Same(old, Service.VpnList);
            }
        }

        [Fact]
        public void RulesComeAsTemplatesOrAsPackagesInRuleOnlyMode()
        {
            using (new Portal())
            {
                SignIn();
                Service.SelectVPN = new VPNClass { Id = "201", Saas_Id = "101" };
                // Saas 101 uses templates: saas_rule_only stays 0 and ContentFlow still holds its
                // {main_proxy} placeholder.
                Ok(Service.GetRuleList);
                Assert.Equal(0, Service.saas_rule_only);
                Assert.Equal(new[] { "智能分流", "全局加速" }, Service.RuleList.Select(r => r.Name));
                Assert.Contains("{main_proxy}", Service.RuleList[0].ContentFlow);

                Service.SelectVPN = new VPNClass { Id = "201", Saas_Id = "102" };
                // Saas 102 is rule-only; when Ok returns, both loading flags are off and progress
                // reads 3 of 3.
                Ok(Service.GetRuleList);
                Assert.Equal(1, Service.saas_rule_only);
                Assert.False(Service.SaasRulesLoading || Service.isLoadingRule);
                Service.GetSaasRuleProgress(out int done, out int total);
                Assert.Equal((3, 3), (done, total));
                // The first two packages are selected and the third is not.
                Assert.Equal(new[] { true, true, false }, Service.SaaSRulePackageList.Select(p => p.IsSelected));
                Assert.Contains("github.com", Service.SaaSRulePackageList[1].Domains);

                Service.SelectVPN = new VPNClass { Id = "201", Saas_Id = "101" };
                // Switching back to a template saas empties the package list.
                Ok(Service.GetRuleList);
                Assert.Empty(Service.SaaSRulePackageList);

                // GetSiteRule fills the static site-remote templates and keeps their placeholders.
                Ok(Service.GetSiteRule);
                Assert.Contains("{proxy_tag}", FlowConfig.flow_content_site_remote);
                Assert.Contains("{main_proxy}", SockConfig.sock_content_site_remote);
            }
        }

        [Fact]
        public void DashboardAppInfoAndLogout()
        {
            // The portal is kept in a variable because the expected download URL starts with its
            // address.
            using (var portal = new Portal())
            {
                SignIn();
                Ok(Service.UserAppDeviceCheck);
                Ok(Service.GetDashboardInfo);
                Assert.Equal(("1", "2", "2", "150"), (Service.dashboard_cpe_count, Service.dashboard_user_count, Service.dashboard_order_count, Service.dashboard_bandwidth_count));

                Ok(Service.GetAppInfo);
                Assert.Equal("1.0.1.0", Service.remote_version);
                Assert.Equal(portal.Server.Url + "app/update/WanFlowSetup.cmd", Service.download_url);
                Assert.Equal("https://www.example.com/terms", Service.tos_url);

                // Cleared first so the assert proves GetUserInfo fills the name again.
                Service.user_name = "";
                Ok(Service.GetUserInfo);
                Assert.Equal("Alice", Service.user_name);

                Ok(Service.UserLogout);
                // After logout the old token is rejected with the portal's sign-in-expired
                // message.
                MsgBase after = Call(Service.GetDashboardInfo);
                Assert.Equal(MsgState.Error, after.State);
                Assert.Equal("登录已失效，请重新登录", after.Message);

                SignIn("member@example.com", "member123");
                // The member account is refused the dashboard even while signed in.
                Assert.Equal(MsgState.Error, Call(Service.GetDashboardInfo).State);
            }
        }
    }
}
