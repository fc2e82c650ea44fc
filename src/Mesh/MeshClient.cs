/*
 * Holds the portal's description of an enterprise mesh network and runs one local mesh daemon for
 * it at a time. ListAsync fetches the networks from the portal. ConnectAsync enrolls the device
 * when needed, writes a config built by MeshConfiguration into a folder per account and order,
 * starts the daemon and waits for its ready line. Only then does it record the network, ports and
 * password under the gate lock. DisconnectAsync and the daemon's Exited event both clear that
 * state. While a connection is active, the two Patch methods add a loopback SOCKS bridge and a DNS
 * server to an edge acceleration config, given either as YAML text or as a JSON object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CyleNor.Mesh
{
    /// <summary>一个企业网络：控制平面地址 + 网关声明的子网</summary>
    public sealed class MeshNetwork
    {
        /// <summary>
        /// Fields with JsonProperty are filled from the portal's list reply by ListAsync; the
        /// computed properties below read them on every access and cache nothing.
        /// </summary>
        [JsonProperty("order_id")] public long OrderId { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("control_url")] public string ControlUrl { get; set; }
        /// <summary>企业 DNS 主域名。</summary>
        [JsonProperty("magic_dns_suffix")] public string DnsSuffix { get; set; }
        [JsonProperty("enrolled")] public bool Enrolled { get; set; }
        /// <summary>网关声明的可访问网段</summary>
        [JsonProperty("routes")] public string[] Routes { get; set; }
        /// <summary>
        /// Kept as raw JSON and read by SiteGroups, which skips entries that are not objects.
        /// </summary>
        [JsonProperty("sites")] public JArray Sites { get; set; }
        [JsonProperty("exit_nodes")] public List<MeshExit> Exits { get; set; }
        /// <summary>组织显示名。</summary>
        [JsonProperty("organization_name")] public string Organization { get; set; }
        /// <summary>服务显示名。</summary>
        [JsonProperty("service_name")] public string ServiceName { get; set; }
        /// <summary>设备虚拟地址。</summary>
        [JsonProperty("mesh_ip")] public string MeshAddress { get; set; }
        /// <summary>
        /// Kept as a raw token; Dns parses it on every read and yields MeshDnsSettings.Empty when
        /// it is missing or not an object.
        /// </summary>
        [JsonProperty("dns")] public JToken DnsJson { get; set; }
        public MeshDnsSettings Dns { get { return MeshDnsSettings.Parse(DnsJson as JObject); } }
        public override string ToString() { return Name ?? "企业网络"; }
        /// <summary>未提供组织名时，从 "组织 · 服务" 格式的名称中拆出组织。
        /// 返回 null 表示无法可靠识别组织，保持服务名称不变。</summary>
        public string DisplayOrganizationName
        {
            get
            {
                // Example: with no organization_name and Name "Sales · Office", the separator is
                // found at index 5 and "Sales" is returned. A name that begins with the separator
                // (index 0) or lacks it yields null.
                if (!string.IsNullOrEmpty(Organization)) return Organization;
                int separator = (Name ?? "").IndexOf(" · ", StringComparison.Ordinal);
                return separator > 0 ? Name.Substring(0, separator) : null;
            }
        }
        public string DisplayServiceName
        {
            get
            {
                if (!string.IsNullOrEmpty(ServiceName)) return ServiceName;
                string organization = DisplayOrganizationName;
                // Strips the organization plus the three-character separator, so "Sales · Office"
                // becomes "Office". When no organization is known, or Name does not start with it,
                // the whole Name is shown, or an empty string when Name is null.
                return organization != null && (Name ?? "").StartsWith(organization + " · ", StringComparison.Ordinal)
                    ? Name.Substring(organization.Length + 3) : Name ?? "";
            }
        }
        /// <summary>站点分到各自属于可访问网段的路由下，与不属于任何站点的可达范围分开展示。</summary>
        public List<MeshSite> SiteGroups
        {
            get
            {
                var allowed = new HashSet<string>(Routes ?? new string[0]);
                var groups = new List<MeshSite>();
                foreach (var token in Sites ?? new JArray())
                {
                    var obj = token as JObject;
                    if (obj == null) continue;
                    var siteRoutes = (obj["routes"] as JArray ?? new JArray())
                        .Select(r => (string)r).Where(r => r != null && allowed.Contains(r)).Distinct()
                        .OrderBy(r => r, StringComparer.Ordinal).ToList();
                    // The site id falls back to its name and then to an empty string, so ids need
                    // not be unique.
                    if (siteRoutes.Count > 0) groups.Add(new MeshSite
                    {
                        Id = (string)obj["id"] ?? (string)obj["name"] ?? "",
                        Name = (string)obj["name"] ?? "",
                        Routes = siteRoutes
                    });
                }
                return groups;
            }
        }
        public List<string> UngroupedRoutes
        {
            get
            {
                // Rebuilds SiteGroups to find which routes are already shown under a site; the
                // rest of Routes is returned deduplicated and in the same ordinal order.
                var grouped = new HashSet<string>(SiteGroups.SelectMany(s => s.Routes));
                return (Routes ?? new string[0]).Distinct().Where(r => !grouped.Contains(r))
                    .OrderBy(r => r, StringComparer.Ordinal).ToList();
            }
        }
    }

    /// <summary>企业 DNS 设置。</summary>
    public sealed class MeshDnsSettings
    {
        public IReadOnlyList<string> SplitDomains { get; private set; }
        public IReadOnlyList<string> RecordDomains { get; private set; }
        public IReadOnlyList<string> SearchDomains { get; private set; }
        public IReadOnlyList<string> OverrideServers { get; private set; }

        /// <summary>
        /// Each list is copied with ToList, so later changes to the caller's lists are not seen; a
        /// null argument makes ToList throw.
        /// </summary>
        public MeshDnsSettings(IList<string> split, IList<string> records, IList<string> search, IList<string> overrideServers)
        {
            SplitDomains = split.ToList(); RecordDomains = records.ToList(); SearchDomains = search.ToList(); OverrideServers = overrideServers.ToList();
        }
        /// <summary>
        /// Shared instance with four empty lists, returned for a missing dns object and for
        /// settings the user has not accepted.
        /// </summary>
        public static readonly MeshDnsSettings Empty = new MeshDnsSettings(new string[0], new string[0], new string[0], new string[0]);
        public static MeshDnsSettings Parse(JObject obj)
        {
            if (obj == null) return Empty;
            // Keeps only string entries, trimmed and non-empty, in their original order, and keeps
            // duplicates. A missing key or a non-array value gives an empty list, so [" a.example
            // ", 5, ""] reads as ["a.example"].
            Func<string, IList<string>> read = key => ((obj[key] as JArray) ?? new JArray()).Where(t => t.Type == JTokenType.String).Select(t => ((string)t).Trim()).Where(s => s.Length > 0).ToList();
            return new MeshDnsSettings(read("split_domains"), read("record_domains"), read("search_domains"), read("override_servers"));
        }
        /// <summary>
        /// Returns this instance when the user accepts the network's DNS and Empty otherwise;
        /// ConnectCoreAsync applies it before building the daemon config and the search domains.
        /// </summary>
        public MeshDnsSettings Effective(bool accepted) { return accepted ? this : Empty; }
    }

    public sealed class MeshSite
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<string> Routes { get; set; }
    }

    /// <summary>可作为公网出口的出口节点</summary>
    public sealed class MeshExit
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("mesh_ip")] public string IP { get; set; }
        [JsonProperty("online")] public bool Online { get; set; }
        /// <summary>
        /// An offline exit gets a status marker appended to its name for display.
        /// </summary>
        public override string ToString() { return Name + (Online ? "" : " · 离线"); }
    }
}

namespace CyleNor.Mesh
{
    /// <summary>
    /// 企业组网客户端：从门户获取网络、登记设备、按 MeshConfiguration.Build 生成配置并运行组网守护进程，
    /// 组网就绪后为边缘加速配置补上通往组网的路由与 DNS。
    /// </summary>
    public sealed class MeshClient
    {
        public static readonly MeshClient Shared = new MeshClient();

        /// <summary>组网守护进程的路径（设置项 mesh_daemon），默认在程序目录下。</summary>
        public static string DaemonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeshDaemon.exe");

        /// <summary>
        /// The daemon counts as ready when it prints a stdout line equal to this after trimming;
        /// WaitReadyAsync gives up after ReadyTimeout.
        /// </summary>
        private const string ReadyLine = "ready";
        private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Portal requests bypass any configured proxy and time out after 15 seconds. That timeout
        /// reaches PortalAsync as a cancellation the caller did not request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Guards process, pendingConnect, network, dns and the bridge settings. active and meshIP
        /// are volatile, so Active and MeshIP can be read without taking the lock.
        /// </summary>
        private readonly object gate = new object();
        private Process process;
        private Task pendingConnect;
        private MeshNetwork network;
        private MeshDnsSettings dns;
        private int bridgePort, dnsPort;
        private string bridgePassword;
        private volatile bool active;
        private volatile string meshIP;

        public bool Active { get { return active; } }
        public bool HasProcess { get { lock (gate) return process != null; } }
        public string MeshIP { get { return meshIP; } }
        public event Action Changed;

        private void OnChanged() { Changed?.Invoke(); }

        private static HttpRequestMessage PortalRequest(HttpMethod method, string path, Dictionary<string, string> form = null)
        {
            var request = new HttpRequestMessage(method, Service.portal_offical + path);
            string token = (Service.user_token ?? "").Trim();
            // Accepts a token stored with or without a Bearer prefix. " bearer abc " is trimmed,
            // the seven-character prefix is removed case-insensitively, and only "abc" is sent; an
            // empty token sends no Authorization header.
            if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = token.Substring(7).Trim();
            if (token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (form != null) request.Content = new FormUrlEncodedContent(form);
            return request;
        }

        private static async Task<JToken> PortalAsync(HttpRequestMessage request, CancellationToken token)
        {
            // A cancellation the caller requested propagates. Any other failure, including the
            // client's own timeout and network errors, becomes an empty body, so
            // Service.PortalReplyData decides the outcome of every call that was not cancelled.
            string body;
            try
            {
                using (HttpResponseMessage response = await Http.SendAsync(request, token))
                    body = await response.Content.ReadAsStringAsync();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception) { body = ""; }
            return Service.PortalReplyData(body);
        }

        /// <summary>当前账号的企业网络（enrolled 与 mesh_ip 描述本机）。</summary>
        public async Task<List<MeshNetwork>> ListAsync(CancellationToken token)
        {
            // The device uuid is escaped into the query string, and a null conversion result
            // becomes an empty list.
            JToken data = await PortalAsync(PortalRequest(HttpMethod.Get, "app/mesh/list?uuid=" + Uri.EscapeDataString(Service.device_uuid ?? "")), token);
            return data.ToObject<List<MeshNetwork>>() ?? new List<MeshNetwork>();
        }

        public Task ConnectAsync(MeshNetwork network, MeshExit exit, bool edge, CancellationToken token)
        {
            Task connect;
            // The task is created and stored under the lock, so WaitForPendingConnectAsync sees
            // the latest attempt; ConnectCoreAsync yields at once, so none of its work runs while
            // this lock is held.
            lock (gate)
            {
                connect = ConnectCoreAsync(network, exit, edge, token);
                pendingConnect = connect;
            }
            return connect;
        }

        private async Task ConnectCoreAsync(MeshNetwork mesh, MeshExit exit, bool edge, CancellationToken token)
        {
            // Returns control to ConnectAsync before any work, so the disconnect, portal calls and
            // file writes all run outside the caller's lock.
            await Task.Yield();
            try
            {
                // Only one daemon runs at a time, so any previous connection is torn down before
                // the new one starts.
                if (HasProcess) await DisconnectAsync();
                string key = null, address = mesh.MeshAddress;
                // An unenrolled device is registered first. The reply supplies the auth key for
                // the daemon config and may replace the address from the list; an enrolled device
                // passes a null key.
                if (!mesh.Enrolled)
                {
                    JToken enrolment = await PortalAsync(PortalRequest(HttpMethod.Post, "app/mesh/enroll", new Dictionary<string, string>
                    {
                        { "order_id", mesh.OrderId.ToString() }, { "uuid", Service.device_uuid ?? "" }, { "hostname", Environment.MachineName }
                    }), token);
                    key = (string)enrolment["auth_key"];
                    address = (string)enrolment["mesh_ip"] ?? address;
                }
                // Stops before any files or processes are created if the caller cancelled during
                // enrolment.
                token.ThrowIfCancellationRequested();
                MeshDnsSettings effective = mesh.Dns.Effective(MeshConfiguration.AcceptDns);
                // State lives under ApplicationData in one folder per account and per order id.
                // The account is the uid, else the username, with invalid file-name characters
                // replaced by '_', so account "a/b" with order 7 ends in ...\a_b\7.
                string account = string.IsNullOrEmpty(Service.uid) ? (Service.username ?? "") : Service.uid;
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WanFlow", "mesh",
                    string.Concat(account.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)), mesh.OrderId.ToString());
                Directory.CreateDirectory(directory);
                // Picks two loopback ports, one for the daemon's SOCKS bridge and one for its DNS
                // listener. A fresh session key becomes the bridge password, which the Patch
                // methods also write into the edge config.
                int bridge = FreePort(), dnsIn = FreePort();
                string password = Service.SessionKeyGenerator.GenerateSessionKey();
                JObject config = MeshConfiguration.Build(mesh, exit, effective, !edge, directory, key, Environment.MachineName, mesh.ControlUrl, bridge, dnsIn, password);
                string configPath = Path.Combine(directory, "config.json");
                File.WriteAllText(configPath, config.ToString());

                // The process is recorded before readiness, so DisconnectAsync in the catch block
                // cleans it up if the wait fails or is cancelled.
                Process daemon = StartDaemon(configPath);
                await WaitReadyAsync(daemon, token);
                // Search domains are applied only after the daemon reports ready.
                MeshDnsSearch.Apply(MeshConfiguration.SearchDomains(mesh.DnsSuffix, effective));
                // All connection state is published together under the lock, so the Patch methods
                // never see a partial connection.
                lock (gate)
                {
                    network = mesh; dns = effective; bridgePort = bridge; dnsPort = dnsIn; bridgePassword = password;
                    meshIP = address ?? "";
                    active = true;
                }
                OnChanged();
            }
            catch (Exception)
            {
                // Any failure, including cancellation, kills the started daemon and clears state
                // before the exception is rethrown.
                await DisconnectAsync();
                throw;
            }
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free loopback port; the listener is stopped
            // right away so the daemon can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private Process StartDaemon(string configPath)
        {
            // A .dll daemon is run through the dotnet host with its path as the first argument;
            // any other file is executed directly. Both paths are quoted so they may contain
            // spaces.
            bool dll = DaemonPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            var info = new ProcessStartInfo
            {
                FileName = dll ? "dotnet" : DaemonPath,
                Arguments = (dll ? "\"" + DaemonPath + "\" " : "") + "\"" + configPath + "\"",
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardInput = true
            };
            // EnableRaisingEvents is needed for Exited to fire. The handler captures this Process,
            // so OnDaemonExited can ignore exits of daemons that were already replaced. Standard
            // output is redirected so WaitReadyAsync can read the ready line.
            var daemon = new Process { StartInfo = info, EnableRaisingEvents = true };
            daemon.Exited += (s, e) => OnDaemonExited(daemon);
            // Start failures are rethrown as InvalidOperationException with a localized message
            // followed by the original error text.
            try { daemon.Start(); }
            catch (Exception ex) { throw new InvalidOperationException(UI.WFText.T("无法启动组网服务：") + ex.Message); }
            lock (gate) process = daemon;
            OnChanged();
            return daemon;
        }

        /// <summary>等待守护进程打印就绪行；先退出时带上它的错误行。</summary>
        private static async Task WaitReadyAsync(Process daemon, CancellationToken token)
        {
            // Holds the last non-empty line seen, which is reported as the failure reason if
            // output ends before the ready line.
            string last = "";
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked source fires on either the caller's token or the 30-second limit. The
                // catch tells the two apart by checking the caller's token first.
                timeout.CancelAfter(ReadyTimeout);
                while (true)
                {
                    string line;
                    try { line = await daemon.StandardOutput.ReadLineAsync(timeout.Token); }
                    catch (OperationCanceledException)
                    {
                        token.ThrowIfCancellationRequested();
                        throw new TimeoutException(UI.WFText.T("组网服务启动超时，请重试"));
                    }
                    // A null line means standard output has closed, as when the daemon exits
                    // before it becomes ready.
                    if (line == null) throw new InvalidOperationException(UI.WFText.T("组网服务启动失败：") + last);
                    if (line.Trim() == ReadyLine)
                    {
                        // 就绪后继续读空标准输出，免得守护进程写满管道后阻塞
                        _ = daemon.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                        return;
                    }
                    if (line.Trim().Length > 0) last = line.Trim();
                }
            }
        }

        private void OnDaemonExited(Process daemon)
        {
            lock (gate)
            {
                // An exit from a process that DisconnectAsync or a newer connection has already
                // replaced must not clear the current connection's state.
                if (!ReferenceEquals(process, daemon)) return;
                process = null;
                active = false;
                meshIP = "";
                network = null;
            }
            OnChanged();
        }

        /// <summary>停止守护进程并清空状态；没有运行时也可调用。</summary>
        public async Task DisconnectAsync()
        {
            Process daemon;
            lock (gate)
            {
                // The process is detached under the lock before it is killed, so its Exited
                // handler finds a different current process and returns. The kill and the wait run
                // outside the lock.
                daemon = process;
                process = null;
                active = false;
                meshIP = "";
                network = null;
            }
            if (daemon != null)
            {
                try
                {
                    // Kill(true) also ends the daemon's child processes. Errors from an already
                    // exited process are ignored, and the handle is disposed either way.
                    if (!daemon.HasExited) daemon.Kill(true);
                    await daemon.WaitForExitAsync();
                }
                catch (Exception) { }
                daemon.Dispose();
            }
            // Changed is raised even when nothing was running. dns, the ports and the password
            // keep their old values, since they are only read while active is true.
            OnChanged();
        }

        /// <summary>等待进行中的组网连接结束（成功与否都不抛出其错误）。</summary>
        public async Task WaitForPendingConnectAsync(CancellationToken token)
        {
            Task pending;
            // pendingConnect is never cleared, so after the last attempt finishes this returns at
            // once. Connect errors are swallowed, and only the caller's own cancellation is
            // rethrown.
            lock (gate) pending = pendingConnect;
            if (pending == null) return;
            try { await pending.WaitAsync(token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception) { }
        }

        private List<string> MeshRoutes()
        {
            // Combines the network's routes with the fixed MeshConfiguration.MeshRanges, with
            // duplicates removed; callers must already have checked that network is set.
            return (network.Routes ?? new string[0]).Concat(MeshConfiguration.MeshRanges).Distinct().ToList();
        }

        private List<string> MeshDomains()
        {
            // Reuses the DNS rules built for the daemon and collects their domain_suffix values,
            // or domain when a rule has no suffix list, so the edge config matches the same names.
            return MeshConfiguration.MeshDnsRules(network.DnsSuffix, dns, "mesh-dns")
                .SelectMany(r => (r["domain_suffix"] ?? r["domain"]).Select(d => (string)d)).Distinct().ToList();
        }

        private static InvalidOperationException Unsupported()
        {
            return new InvalidOperationException(UI.WFText.T("当前边缘加速规则格式不支持组网，请单独连接组网或更新规则"));
        }

        /// <summary>YAML 内核配置：组网网段与域名改走组网桥接端口。</summary>
        public string PatchEdgeConfiguration(string yaml)
        {
            lock (gate)
            {
                // Returns the YAML unchanged when no mesh connection is active.
                if (!active || network == null) return yaml;
                // Only configs with CRLF line ends and both section headers can be patched;
                // anything else raises Unsupported.
                int proxies = yaml.IndexOf("proxies:\r\n", StringComparison.Ordinal), rules = yaml.IndexOf("rules:\r\n", StringComparison.Ordinal);
                if (proxies < 0 || rules < 0) throw Unsupported();
                var ruleLines = MeshRoutes().Select(r => "  - " + (r.Contains(":") ? "IP-CIDR6," : "IP-CIDR,") + r + ",MeshBridge,no-resolve")
                    .Concat(MeshDomains().Select(d => "  - DOMAIN-SUFFIX," + d + ",MeshBridge"));
                string proxy = "  - name: MeshBridge\r\n    type: socks5\r\n    server: 127.0.0.1\r\n    port: " + bridgePort
                    + "\r\n    username: wanflow\r\n    password: \"" + bridgePassword + "\"\r\n    udp: true\r\n";
                // Maps each mesh domain and its subdomains to the daemon's DNS listener on
                // loopback.
                string policy = string.Concat(MeshDomains().Select(d => "    '+." + d + "': 127.0.0.1:" + dnsPort + "\r\n"));
                // Mesh rules go right after the header, ahead of the existing rules. This insert
                // comes before the proxies insert, and both use offsets found earlier, so both
                // offsets stay correct only when the proxies section comes before the rules
                // section.
                yaml = yaml.Insert(rules + "rules:\r\n".Length, string.Join("\r\n", ruleLines) + "\r\n");
                yaml = yaml.Insert(proxies + "proxies:\r\n".Length, proxy);
                // The dns section is searched after both inserts, so its offset is current.
                // Without that section, or without mesh domains, no nameserver-policy is added.
                int dnsBlock = yaml.IndexOf("dns:\r\n", StringComparison.Ordinal);
                if (dnsBlock >= 0 && policy.Length > 0) yaml = yaml.Insert(dnsBlock + "dns:\r\n".Length, "  nameserver-policy:\r\n" + policy);
                return yaml;
            }
        }

        /// <summary>
        /// 自研引擎配置：增加通往组网桥接端口的出站与组网 DNS，组网 DNS 放在 hijack-dns 之前，
        /// 组网网段放在局域网直连规则之前，使私有站点网段进入组网。
        /// </summary>
        public void PatchEdgeFlowConfiguration(JObject config, IEnumerable<string> tunExclude)
        {
            lock (gate)
            {
                // Does nothing without an active connection; a config lacking outbounds,
                // route.rules or a dns object raises Unsupported.
                if (!active || network == null) return;
                var outbounds = config["outbounds"] as JArray;
                var rules = config["route"]?["rules"] as JArray;
                var dnsObject = config["dns"] as JObject;
                if (outbounds == null || rules == null || dnsObject == null) throw Unsupported();
                outbounds.Add(new JObject
                {
                    ["type"] = "socks", ["tag"] = "mesh-bridge", ["server"] = "127.0.0.1", ["server_port"] = bridgePort,
                    ["version"] = "5", ["username"] = "wanflow", ["password"] = bridgePassword
                });
                // Creates dns.servers and dns.rules when they are absent.
                var servers = dnsObject["servers"] as JArray ?? (JArray)(dnsObject["servers"] = new JArray());
                servers.Add(new JObject { ["type"] = "udp", ["tag"] = "mesh-dns", ["server"] = "127.0.0.1", ["server_port"] = dnsPort });
                var dnsRules = dnsObject["rules"] as JArray ?? (JArray)(dnsObject["rules"] = new JArray());
                // Mesh DNS rules go to the front in their original order, ahead of every existing
                // DNS rule.
                int at = 0;
                foreach (JToken rule in MeshConfiguration.MeshDnsRules(network.DnsSuffix, dns, "mesh-dns")) dnsRules.Insert(at++, rule);

                List<string> routes = MeshRoutes(), domains = MeshDomains();
                // The passthrough rule matches the mesh CIDRs, or, when domains are present, a
                // logical OR of the CIDRs and the domain suffixes.
                var target = new JObject { ["ip_cidr"] = new JArray(routes) };
                if (domains.Count > 0) target = new JObject { ["type"] = "logical", ["mode"] = "or", ["rules"] = new JArray(target, new JObject { ["domain_suffix"] = new JArray(domains) }) };
                // Positions are computed before any insert. hijack is the first hijack-dns rule
                // and lan the first rule testing ip_is_private. afterBuiltIn is one past the last
                // sniff or hijack-dns rule, or 0 if there is none. Mesh routes go before the LAN
                // rule when there is one.
                int hijack = rules.Select((r, i) => (string)r["action"] == "hijack-dns" ? i : -1).Where(i => i >= 0).DefaultIfEmpty(-1).First();
                int lan = rules.Select((r, i) => r["ip_is_private"] != null ? i : -1).Where(i => i >= 0).DefaultIfEmpty(-1).First();
                int afterBuiltIn = rules.Select((r, i) => (string)r["action"] == "sniff" || (string)r["action"] == "hijack-dns" ? i + 1 : 0).DefaultIfEmpty(0).Max();
                int routeAt = lan >= 0 ? lan : afterBuiltIn;
                // Example: rules [sniff, hijack-dns, private, ...] give hijack 1, lan 2 and
                // routeAt 2. The CIDR rule lands at 2 and the domain rule at 3, and then the
                // passthrough rule goes in at 1. The result is sniff, passthrough, hijack-dns,
                // mesh CIDR, mesh domains, private.
                rules.Insert(routeAt, new JObject { ["ip_cidr"] = new JArray(routes), ["action"] = "route", ["outbound"] = "mesh-bridge" });
                if (domains.Count > 0) rules.Insert(routeAt + 1, new JObject { ["domain_suffix"] = new JArray(domains), ["action"] = "route", ["outbound"] = "mesh-bridge" });
                rules.Insert(hijack >= 0 ? hijack : routeAt, MeshConfiguration.DnsPassthroughRule(target, "mesh-bridge", tunExclude));
            }
        }
    }
}
