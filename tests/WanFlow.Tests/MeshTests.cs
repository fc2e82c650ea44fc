/*
 * Exercises MeshClient.Shared against a seeded portal. The tests list the single mesh network,
 * connect to start a daemon process and disconnect to stop it, check that a daemon exiting on its
 * own is noticed and that output after its ready line does not stall it, and check that failures
 * carry readable messages. One test checks how a connection changes edge proxy configurations in
 * JSON and YAML form. The last parses a MeshNetwork from JSON to check display names and site
 * grouping. MeshClient.Shared is a single instance, so each connecting test disconnects in
 * finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CyleNor;
using CyleNor.Mesh;
using Newtonsoft.Json.Linq;
using Xunit;
using static WanFlow.Tests.Helpers;

namespace WanFlow.Tests
{
    public class MeshTests
    {
        public MeshTests()
        {
            // xUnit builds a new instance for every test, so this resets the daemon path that the
            // shell-script test replaces.
            MeshClient.DaemonPath = Path.Combine(AppContext.BaseDirectory, "MeshDaemon.dll");
        }

        [Fact]
        public void ConnectRunsTheDaemonAndDisconnectStopsIt()
        {
            using (new Portal())
            {
                SignIn();
                // Single fails the test unless the seed holds exactly one network.
                var network = MeshClient.Shared.ListAsync(CancellationToken.None).Result.Single();
                Assert.Equal(("研发内网", false), (network.DisplayServiceName, network.Enrolled));

                int changes = 0;
                Action counted = () => Interlocked.Increment(ref changes);
                MeshClient.Shared.Changed += counted;
                try
                {
                    // Wait with a timeout returns false instead of throwing when time runs out, so
                    // the asserts below are what catch a connect that never finished.
                    MeshClient.Shared.ConnectAsync(network, network.Exits[0], false, CancellationToken.None).Wait(TimeSpan.FromSeconds(30));
                    Assert.True(MeshClient.Shared.Active);
                    Assert.True(MeshClient.Shared.HasProcess);
                    Assert.Equal("100.64.0.2", MeshClient.Shared.MeshIP);
                    // At least two Changed events must arrive during connect; the exact count is
                    // not pinned.
                    Assert.True(changes >= 2);
                    // Enrollment is read only after pending connect work finishes, so the second
                    // ListAsync can report Enrolled as true.
                    MeshClient.Shared.WaitForPendingConnectAsync(CancellationToken.None).Wait();
                    Assert.True(MeshClient.Shared.ListAsync(CancellationToken.None).Result.Single().Enrolled);

                    MeshClient.Shared.DisconnectAsync().Wait();
                    Assert.False(MeshClient.Shared.Active || MeshClient.Shared.HasProcess);
                    Assert.Equal("", MeshClient.Shared.MeshIP);
                }
                finally
                {
                    MeshClient.Shared.Changed -= counted;
                    // Runs even when an assert failed, so a started daemon is not left running for
                    // the next test.
                    MeshClient.Shared.DisconnectAsync().Wait();
                }
            }
        }

        [Fact]
        public void ADaemonThatStopsByItselfTurnsHasProcessOff()
        {
            using (new Portal())
            {
                SignIn();
                var network = MeshClient.Shared.ListAsync(CancellationToken.None).Result.Single();
                try
                {
                    MeshClient.Shared.ConnectAsync(network, null, true, CancellationToken.None).Wait(TimeSpan.FromSeconds(30));
                    // Finds the daemon by reading /proc/<pid>/cmdline of every dotnet process, so
                    // this test needs Linux; a process that cannot be read counts as no match, and
                    // Single requires exactly one match.
                    var daemon = System.Diagnostics.Process.GetProcessesByName("dotnet")
                        .Where(p => { try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("MeshDaemon.dll"); } catch { return false; } }).Single();
                    bool changed = false;
                    MeshClient.Shared.Changed += () => changed = true;
                    // Killing it from outside stands for the daemon stopping by itself.
                    daemon.Kill();
                    // Changed is raised after the state is cleared, so wait for it rather than for HasProcess.
                    Eventually(() => changed, "the exit to be noticed");
                    Assert.False(MeshClient.Shared.HasProcess);
                    Assert.False(MeshClient.Shared.Active);
                }
                finally
                {
                    MeshClient.Shared.DisconnectAsync().Wait();
                }
            }
        }

        [Fact]
        public void ADaemonThatKeepsWritingAfterTheReadyLineIsNotBlocked()
        {
            // CreateTempSubdirectory gives each run its own folder for the script and its marker
            // file.
            string dir = Directory.CreateTempSubdirectory("wanflow-daemon").FullName;
            string done = Path.Combine(dir, "done"), script = Path.Combine(dir, "daemon.sh");
            // More output after "ready" than a pipe holds, then a mark that it got past it.
            File.WriteAllText(script, "#!/bin/sh\necho ready\nhead -c 1000000 /dev/zero | tr '\\0' x | fold -w 100\ntouch '" + done + "'\ncat\n");
            // Owner read, write and execute only; SetUnixFileMode throws on Windows.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Replaces the daemon for this test only; the next test's constructor sets the path
            // back.
            MeshClient.DaemonPath = script;
            using (new Portal())
            {
                SignIn();
                var network = MeshClient.Shared.ListAsync(CancellationToken.None).Result.Single();
                try
                {
                    MeshClient.Shared.ConnectAsync(network, null, true, CancellationToken.None).Wait(TimeSpan.FromSeconds(30));
                    // The marker appears only if the client keeps reading stdout after the ready
                    // line; otherwise the script blocks on a full pipe and this times out after 15
                    // seconds.
                    Eventually(() => File.Exists(done), "the daemon to write past a full pipe");
                    // cat keeps the script running, so the process must still count as alive.
                    Assert.True(MeshClient.Shared.HasProcess);
                }
                finally
                {
                    MeshClient.Shared.DisconnectAsync().Wait();
                }
            }
        }

        [Fact]
        public void ConnectAndListFailWithReadableMessages()
        {
            using (new Portal())
            {
                SignIn();
                var network = MeshClient.Shared.ListAsync(CancellationToken.None).Result.Single();
                // A default route with no exit chosen must be refused before any process starts.
                network.Routes = new[] { "0.0.0.0/0" };
                // Wait wraps the failure in an AggregateException, so the readable text is on
                // InnerException.
                var error = Assert.Throws<AggregateException>(() => MeshClient.Shared.ConnectAsync(network, null, false, CancellationToken.None).Wait());
                Assert.Equal("默认路由必须通过站点出口选择", error.InnerException.Message);
                Assert.False(MeshClient.Shared.HasProcess);

                // The portal rejects this token, and ListAsync surfaces the sign-in-expired
                // message.
                Service.user_token = "expired";
                var list = Assert.Throws<AggregateException>(() => MeshClient.Shared.ListAsync(CancellationToken.None).Wait());
                Assert.Equal("登录已失效，请重新登录", list.InnerException.Message);
            }
        }

        [Fact]
        public void TheEdgeConfigRoutesSiteSubnetsToTheBridgeAheadOfTheLanBypass()
        {
            using (new Portal())
            {
                SignIn();
                var network = MeshClient.Shared.ListAsync(CancellationToken.None).Result.Single();
                // A minimal config with a sniff rule, a DNS hijack rule and a private-address
                // bypass to direct.
                var config = JObject.Parse("{ \"dns\": { \"servers\": [], \"rules\": [] }, \"outbounds\": [ { \"type\": \"direct\", \"tag\": \"direct\" } ], \"route\": { \"rules\": [ { \"action\": \"sniff\" }, { \"protocol\": \"dns\", \"action\": \"hijack-dns\" }, { \"ip_is_private\": true, \"action\": \"route\", \"outbound\": \"direct\" } ] } }");
                string before = config.ToString();
                MeshClient.Shared.PatchEdgeFlowConfiguration(config, new[] { "172.19.0.0/30" });
                // Before connecting, patching leaves the config unchanged, compared through its
                // serialized text.
                Assert.Equal(before, config.ToString());
                try
                {
                    MeshClient.Shared.ConnectAsync(network, null, true, CancellationToken.None).Wait(TimeSpan.FromSeconds(30));
                    // The same object is patched again once connected, and now gains mesh entries.
                    MeshClient.Shared.PatchEdgeFlowConfiguration(config, new[] { "172.19.0.0/30" });
                    var rules = ((JArray)config["route"]["rules"]).ToList();
                    // FindIndex returns -1 when no rule lists the site subnet, which the site >= 0
                    // check below rejects.
                    int site = rules.FindIndex(r => r["ip_cidr"] != null && r["ip_cidr"].Any(c => (string)c == "10.20.0.0/16"));
                    int lan = rules.FindIndex(r => r["ip_is_private"] != null);
                    // The logical rule is the mesh DNS pass, and it has to come before hijack-dns.
                    int dnsPass = rules.FindIndex(r => (string)r["type"] == "logical");
                    int hijack = rules.FindIndex(r => (string)r["action"] == "hijack-dns");
                    Assert.True(site >= 0 && site < lan, "site route before the LAN bypass");
                    Assert.True(dnsPass < hijack, "mesh DNS before hijack-dns");
                    Assert.Equal("mesh-bridge", (string)rules[site]["outbound"]);
                    JToken bridge = config["outbounds"].Single(o => (string)o["tag"] == "mesh-bridge");
                    Assert.Equal("socks", (string)bridge["type"]);
                    Assert.Equal("mesh-dns", (string)config["dns"]["rules"][0]["server"]);
                    Assert.Contains("corp.example", config["dns"]["rules"][0]["domain_suffix"].Select(d => (string)d));

                    // A config without route or outbounds sections raises
                    // InvalidOperationException.
                    Assert.Throws<InvalidOperationException>(() => MeshClient.Shared.PatchEdgeFlowConfiguration(JObject.Parse("{}"), new string[0]));
                    // The YAML uses CRLF line endings, and the site subnet rule is expected first
                    // under rules, pointing at MeshBridge.
                    string yaml = MeshClient.Shared.PatchEdgeConfiguration("dns:\r\n  enable: true\r\nproxies:\r\n  - name: MainProxy\r\nrules:\r\n  - MATCH,MainProxy\r\n");
                    Assert.Contains("rules:\r\n  - IP-CIDR,10.20.0.0/16,MeshBridge,no-resolve", yaml);
                }
                finally
                {
                    MeshClient.Shared.DisconnectAsync().Wait();
                }
            }
        }

        [Fact]
        public void NetworkDisplayAndGroupingRules()
        {
            var network = JObject.Parse("{ \"name\": \"Acme · Lab\", \"routes\": [\"10.1.0.0/16\", \"10.2.0.0/16\", \"10.9.0.0/16\", \"10.1.0.0/16\"], " +
                "\"sites\": [ { \"name\": \"A\", \"routes\": [\"10.2.0.0/16\", \"10.1.0.0/16\", \"192.168.0.0/24\"] }, { \"id\": \"x\", \"name\": \"Empty\", \"routes\": [\"172.16.0.0/12\"] } ], " +
                "\"exit_nodes\": [ { \"name\": \"E\", \"mesh_ip\": \"100.64.0.9\", \"online\": false } ] }").ToObject<MeshNetwork>();
            // "Acme · Lab" splits at " · " into organization and service.
            Assert.Equal(("Acme", "Lab"), (network.DisplayOrganizationName, network.DisplayServiceName));
            // Only A forms a group, because none of Empty's routes belong to the network.
            var site = network.SiteGroups.Single();
            // A site without an id uses its name as the id.
            Assert.Equal(("A", "A"), (site.Id, site.Name));
            Assert.Equal(new[] { "10.1.0.0/16", "10.2.0.0/16" }, site.Routes);
            Assert.Equal(new[] { "10.9.0.0/16" }, network.UngroupedRoutes);
            // An exit with online false shows its name followed by " · 离线".
            Assert.Equal("E · 离线", network.Exits[0].ToString());
            // With nothing before the separator the organization is null and the service name
            // keeps the whole string.
            network.Name = " · Lab";
            Assert.Null(network.DisplayOrganizationName);
            Assert.Equal(" · Lab", network.DisplayServiceName);
        }
    }
}
