/*
 * Tests Service's config building, the SingBoxCore engine, the SaaS rule parser and DNS input
 * checks. Service keeps its settings in static fields, so each portal-backed test calls Defaults
 * first and then PrepareEdge, which runs the same portal calls as the program before
 * BuildFlowConfig turns the selection into engine JSON. The first test starts the engine from that
 * JSON and drives the rate limit, the connection monitor and the engine's error path. It also
 * reads two private static fields of Service by reflection. The last two tests call SaaSRuleParser
 * and DnsSettings directly and need no portal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CyleNor;
using CyleNor.Config;
using Newtonsoft.Json.Linq;
using Xunit;
using static WanFlow.Tests.Helpers;

namespace WanFlow.Tests
{
    public class EdgeTests
    {
        /// <summary>
        /// Switches left on by an earlier test would otherwise shape this test's config, so every
        /// switch is turned off, the DNS inputs are emptied and rule-only mode and the package list
        /// are cleared.
        /// </summary>
        private static void Defaults()
        {
            Service.TunMode = false; Service.EnableProxy = false; Service.GEOIP_CN_DIRECT = false; Service.RemoteDNS = false; Service.BypassLan = false;
            Service.DnsRemoteInput = ""; Service.DnsRemoteType = ""; Service.DnsLocalServer = ""; Service.DnsLocalType = "";
            Service.saas_rule_only = 0;
            Service.SaaSRulePackageList = new List<SaaSRulePackage>();
        }

        /// <summary>Signs in and takes the program's own steps up to the engine config: device check, node info, rules.</summary>
        private static string PrepareEdge(string saasId)
        {
            SignIn();
            Ok(Service.UserAppDeviceCheck);
            Ok(Service.GetNodeList);
            // Node 201 is taken from the list that GetNodeList filled, and InService is called
            // with the given service id; the result must be in SelectVPN before GetNodeinfo runs.
            Service.SelectVPN = Service.VpnList.First(v => v.Id == "201").InService(saasId, "", "");
            Ok(cb => Service.GetNodeinfo(cb, CancellationToken.None));
            Ok(Service.GetRuleList);
            // When GetRuleList leaves saas_rule_only at 1, no SelectRule is set; otherwise the
            // first entry of RuleList is chosen.
            if (Service.saas_rule_only != 1) Service.SelectRule = Service.RuleList[0];
            return Service.BuildFlowConfig();
        }

        private static JArray RouteRules(JObject config) { return (JArray)config["route"]["rules"]; }

        [Fact]
        public void ConnectStartsTheEngineThatTheMonitorsAndRateLimitReach()
        {
            using (new Portal())
            {
                Defaults();
                // This test starts the engine and connects to the proxy, so it asks for a free
                // port instead of the fixed 18019 that the config-only test uses.
                Service.ProxyPort = FreePort().ToString();
                string json = PrepareEdge("101");
                Assert.Equal(SingBoxCore.StartResult.Ok, SingBoxCore.StartFromJsonAsync(json).Result);
                var clients = new List<TcpClient>();
                try
                {
                    Assert.True(SingBoxCore.IsRunning);
                    // The clash API has to be called with the same secret that the config carries,
                    // which the template test checks. The expected limit is 50 Mbit/s in bytes: 50
                    // × 1,000,000 / 8 = 6,250,000 per second.
                    Service.ApplyRateLimit();
                    using (var http = new HttpClient())
                    {
                        http.DefaultRequestHeaders.Add("Authorization", "Bearer <CLASH_API_SECRET>");
                        JObject limit = JObject.Parse(http.GetStringAsync("http://127.0.0.1:9090/wanflow/ratelimit").Result);
                        Assert.Equal(50L * 1000 * 1000 / 8, (long)limit["down_bytes_per_sec"]);
                    }
                    foreach (string host in new[] { "api.github.com", "www.example.org" })
                    {
                        var client = new TcpClient("127.0.0.1", int.Parse(Service.ProxyPort));
                        // Five bytes, "hello", follow the CONNECT header. The Read waits for the
                        // proxy's answer, so both tunnels exist before the statistics are reset.
                        byte[] request = Encoding.ASCII.GetBytes("CONNECT " + host + ":443 HTTP/1.1\r\nHost: " + host + ":443\r\n\r\nhello");
                        client.GetStream().Write(request, 0, request.Length);
                        client.GetStream().Read(new byte[64], 0, 64);
                        clients.Add(client);
                    }
                    Service.ResetLogStatistics();
                    // The connections are open before monitoring starts, so no log line reaches the statistics.
                    Service.StartDebugRealTimeMonitoring();
                    Eventually(() => Service.GetLogStatistics().TcpCount == 2, "the connection monitor");
                    LogStatistics stats = Service.GetLogStatistics();
                    // The two hosts split one and one between the SaaS and direct counts.
                    Assert.Equal(1, stats.SaasCount);
                    Assert.Equal(1, stats.DirectCount);
                    Assert.Equal(new[] { "api.github.com", "www.example.org" }, stats.GetTopTargets(5).Select(t => t.Key).OrderBy(k => k));
                    // 5 bytes is the length of the "hello" sent through this tunnel.
                    Assert.Equal(5L, stats.TargetBytesStatistics["api.github.com"]);
                    // A closed connection is forgotten by the monitor; its counts stay.
                    clients[0].Dispose();
                    // If either private field is renamed, GetField returns null and this test
                    // fails.
                    var seen = (HashSet<string>)typeof(Service).GetField("_seenConnIds", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    var lastBytes = (Dictionary<string, long>)typeof(Service).GetField("_connLastBytes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    // Only the disposed connection drops out of the tracked ids and byte counts;
                    // the TCP count below stays at 2.
                    Eventually(() => seen.Count == 1 && lastBytes.Count == 1, "the closed connection to be forgotten");
                    Assert.Equal(2, Service.GetLogStatistics().TcpCount);
                }
                finally
                {
                    // Cleanup runs even when an assertion fails, so a later test does not find the
                    // engine still running or the port still held.
                    Service.StopDebugRealTimeMonitoring();
                    SingBoxCore.Stop();
                    clients.ForEach(c => c.Dispose());
                }
                Assert.False(SingBoxCore.IsRunning);
                // After Stop, malformed JSON must give ConfigError, and LastError must start with
                // the parse-failure text.
                Assert.Equal(SingBoxCore.StartResult.ConfigError, SingBoxCore.StartFromJsonAsync("{ not json").Result);
                Assert.StartsWith("解析配置失败", SingBoxCore.LastError());
            }
        }

        [Fact]
        public void TemplateConfigNamesItsOutboundsAndDnsServers()
        {
            using (new Portal())
            {
                Defaults();
                Service.ProxyPort = "18019";
                JObject config = JObject.Parse(PrepareEdge("101"));
                var outbounds = ((JArray)config["outbounds"]).Select(o => (string)o["tag"]).ToList();
                // MainProxy sits at index 1 and chains through PoProxy through its detour.
                Assert.Equal(new[] { "PoProxy", "MainProxy", "direct" }, outbounds);
                JToken main = config["outbounds"][1];
                Assert.Equal(("shadowsocks", "hk1.edge.example.com", 8388, "PoProxy"), ((string)main["type"], (string)main["server"], (int)main["server_port"], (string)main["detour"]));
                Assert.Equal(new[] { "dns_local", "dns_remote" }, config["dns"]["servers"].Select(s => (string)s["tag"]));
                Assert.Equal("dns_remote", (string)config["dns"]["final"]);
                Assert.Equal(("127.0.0.1", 18019), ((string)config["inbounds"][0]["listen"], (int)config["inbounds"][0]["listen_port"]));
                // Single fails unless exactly one route rule carries domain_suffix, and that rule
                // must go to MainProxy.
                Assert.Equal("MainProxy", (string)RouteRules(config).Single(r => r["domain_suffix"] != null)["outbound"]);
                Assert.Equal("<CLASH_API_SECRET>", (string)config["experimental"]["clash_api"]["secret"]);
            }
        }

        [Fact]
        public void RuleOnlyModeRoutesTheSelectedPackages()
        {
            using (new Portal())
            {
                Defaults();
                JObject config = JObject.Parse(PrepareEdge("102"));
                var packageRules = RouteRules(config).Where(r => r["domain_suffix"] != null).ToList();
                // In rule-only mode the suffixes come from the selected packages in this order; no
                // rule may mention example.cn, and unmatched traffic goes direct.
                Assert.Equal(new[] { "office.com", "microsoft.com", "github.com" }, packageRules.SelectMany(r => r["domain_suffix"]).Select(d => (string)d));
                Assert.All(packageRules, r => Assert.Equal("MainProxy", (string)r["outbound"]));
                Assert.DoesNotContain(RouteRules(config), r => r.ToString().Contains("example.cn"));
                Assert.Equal("direct", (string)config["route"]["final"]);
                Assert.Equal("dns_remote", (string)config["dns"]["rules"][0]["server"]);
            }
        }

        [Fact]
        public void SwitchesShapeTheConfig()
        {
            using (new Portal())
            {
                Defaults();
                PrepareEdge("101");
                // The switches are set after PrepareEdge, and only BuildFlowConfig runs again, so
                // the config it returned is thrown away.
                Service.TunMode = true; Service.EnableProxy = true; Service.GEOIP_CN_DIRECT = true; Service.RemoteDNS = true; Service.BypassLan = true;
                Service.DnsRemoteInput = "https://dns.example.net/q"; Service.DnsLocalServer = "119.29.29.29";
                JObject config = JObject.Parse(Service.BuildFlowConfig());

                Assert.Equal(new[] { "mixed", "tun" }, config["inbounds"].Select(i => (string)i["type"]));
                Assert.Equal("0.0.0.0", (string)config["inbounds"][0]["listen"]);
                Assert.Contains(config["dns"]["servers"], s => (string)s["type"] == "fakeip");
                // The DoH input is split into host dns.example.net and path /q on the remote
                // server at index 1; index 0 holds the local server.
                Assert.Equal(("dns.example.net", "/q"), ((string)config["dns"]["servers"][1]["server"], (string)config["dns"]["servers"][1]["path"]));
                Assert.Equal("119.29.29.29", (string)config["dns"]["servers"][0]["server"]);
                Assert.Equal(new[] { "geoip-cn", "geosite-cn" }, config["route"]["rule_set"].Select(r => (string)r["tag"]));
                JArray rules = RouteRules(config);
                int lan = rules.ToList().FindIndex(r => r["ip_is_private"] != null);
                // With BypassLan on, the private-IP rule must sit at index 2 of the route rules
                // and go direct.
                Assert.Equal(2, lan);
                Assert.Equal("direct", (string)rules[lan]["outbound"]);
            }
        }

        [Fact]
        public void SaaSRuleParserRules()
        {
            var packages = new List<SaaSRulePackage>
            {
                new SaaSRulePackage { IsSelected = true, Domains = { "a.com", " A.com ", "" }, IpCidrs = { "1.2.3.0/24", "2001:db8::/32" } },
                new SaaSRulePackage { IsSelected = true, Direct = true, Domains = { "b.cn" } },
                new SaaSRulePackage { IsSelected = false, Domains = { "off.com" } },
            };
            // Expected output: "a.com" and " A.com " yield a single line and the empty domain
            // none. The IPv4 range gets IP-CIDR and the IPv6 range IP-CIDR6, both with no-resolve.
            // The Direct package targets DIRECT, the unselected off.com yields nothing, and lines
            // are joined by \r\n with no trailing break.
            Assert.Equal("  - DOMAIN-SUFFIX,a.com,MainProxy\r\n  - IP-CIDR,1.2.3.0/24,MainProxy,no-resolve\r\n  - IP-CIDR6,2001:db8::/32,MainProxy,no-resolve\r\n  - DOMAIN-SUFFIX,b.cn,DIRECT",
                SaaSRuleParser.ParseAll(packages));
            // A first argument of 1 gives DIRECT even with true; with 0, the second argument
            // chooses MainProxy (true) or PoProxy (false).
            Assert.Equal("DIRECT", SaaSRuleParser.ComputeFinalTarget(1, true));
            Assert.Equal("MainProxy", SaaSRuleParser.ComputeFinalTarget(0, true));
            Assert.Equal("PoProxy", SaaSRuleParser.ComputeFinalTarget(0, false));
            // Only the target of the closing MATCH line changes; the other lines and the final
            // \r\n are kept.
            Assert.Equal("rules:\r\n  - X\r\n  - MATCH,DIRECT\r\n", SaaSRuleParser.ReplaceFinalMatch("rules:\r\n  - X\r\n  - MATCH,MainProxy\r\n", "DIRECT"));
            // The emitters return bare comma-joined fragments, so the test wraps them in brackets
            // to parse them. The selected proxy package uses R, the Direct package uses L, and the
            // unselected one adds nothing.
            JArray dns = JArray.Parse("[" + SaaSRuleParser.EmitSingBoxDnsRules(packages, "L", "R") + "]");
            Assert.Equal(new[] { "R", "L" }, dns.Select(r => (string)r["server"]));
            JArray route = JArray.Parse("[" + SaaSRuleParser.EmitSingBoxRouteRules(packages, "PoProxy") + "]");
            // Three route rules come out: two to the proxy tag passed in, and the last, from the
            // Direct package, to the lowercase direct outbound.
            Assert.Equal(new[] { "PoProxy", "PoProxy", "direct" }, route.Select(r => (string)r["outbound"]));
            // An empty package list gives an empty string, not an empty fragment list with a stray
            // comma.
            Assert.Equal("", SaaSRuleParser.EmitSingBoxRouteRules(new List<SaaSRulePackage>(), "PoProxy"));
        }

        [Fact]
        public void DnsWindowValidationRules()
        {
            string server, path, type;
            Assert.True(DnsSettings.ParseRemote("https://[2001:4860:4860:0:0:0:0:8888]/dns", "udp", out server, out path, out type));
            // The expanded IPv6 literal comes back compressed, and the https scheme wins over the
            // udp type passed in.
            Assert.Equal(("2001:4860:4860::8888", "/dns", "https"), (server, path, type));
            Assert.True(DnsSettings.ParseRemote("8.8.8.8", "udp", out server, out path, out type));
            Assert.Equal("udp", type);
            // An https type rejects both a hostname and the incomplete address "1.2.3".
            Assert.False(DnsSettings.ParseRemote("dns.google", "https", out server, out path, out type));
            Assert.False(DnsSettings.ParseRemote("1.2.3", "https", out server, out path, out type));
            // A local DoH server must be an IP literal; a bare IP is accepted as udp but not as
            // https.
            Assert.True(DnsSettings.IsValidLocal("https://223.5.5.5/dns-query", "https"));
            Assert.False(DnsSettings.IsValidLocal("https://dns.alidns.com/dns-query", "https"));
            Assert.False(DnsSettings.IsValidLocal("223.5.5.5", "https"));
            Assert.True(DnsSettings.IsValidLocal("223.5.5.5", "udp"));
            // DohInput brackets an IPv6 address and appends /dns-query; UdpInput strips a DoH URL
            // back to its host.
            Assert.Equal("https://[::1]/dns-query", DnsSettings.DohInput("::1"));
            Assert.Equal("1.1.1.1", DnsSettings.UdpInput("https://1.1.1.1/dns-query"));
        }
    }
}
