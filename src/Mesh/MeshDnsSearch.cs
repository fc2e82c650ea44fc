/*
 * Turns mesh network settings into a JSON configuration object and applies DNS search suffixes to
 * the mesh tunnel adapter. Build is the main path: it picks the physical adapter that has a
 * gateway, keeps only mesh routes that do not overlap local subnets, and assembles DNS servers,
 * inbounds, the tailscale endpoint and route rules from OverrideDnsServers, MeshDnsRules and
 * DnsPassthroughRule. The address helpers validate and compare IPv4/IPv6 text and CIDRs, mostly
 * answering null or false on bad input, while Overlaps throws. ExitDns is shared mutable state
 * read through EffectiveExitDns. MeshDnsSearch.Apply works on its own, calling the Windows DNS
 * settings API on the adapter found by name.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace CyleNor.Mesh
{
    internal static class MeshDnsSearch
    {
        /// <summary>
        /// Must equal the tun interface_name that MeshConfiguration writes, or Apply finds no
        /// adapter and only logs a warning.
        /// </summary>
        const string InterfaceName = "WanFlow Mesh";
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern uint SetInterfaceDnsSettings(Guid interfaceGuid, ref DnsInterfaceSettings settings);
        /// <summary>
        /// Sequential layout with wide-string pointers, so the field order and types must match the
        /// native DNS interface settings structure exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DnsInterfaceSettings
        {
            public uint Version;
            public ulong Flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Domain;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string NameServer;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string SearchList;
            public uint RegistrationEnabled;
            public uint RegisterAdapterName;
            public uint EnableLLMNR;
            public uint QueryAdapterName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ProfileNameServer;
        }
        const uint SettingsVersion1 = 1;
        /// <summary>
        /// Marks the call as IPv6 settings; without it the call addresses the IPv4 settings.
        /// </summary>
        const ulong FlagIPv6 = 0x0000000000000001UL;
        /// <summary>
        /// Tells the API that only SearchList is being set, so the other string fields may stay
        /// null.
        /// </summary>
        const ulong FlagSearchList = 0x0000000000000004UL;
        public static void Apply(IList<string> domains)
        {
            // An empty list leaves the adapter untouched instead of clearing its search list.
            if (domains.Count == 0) return;
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == InterfaceName);
                // The adapter Id is its GUID in string form; if it is missing or unparsable, the
                // step is skipped with a warning rather than an exception.
                Guid id; if (nic == null || !Guid.TryParse(nic.Id, out id)) { Service.AddManualLog("WARN", "[Mesh] 未找到组网网卡，跳过 DNS 搜索后缀"); return; }
                // Two passes write the same list: first for IPv4, then with the IPv6 flag added.
                foreach (ulong family in new ulong[] { FlagSearchList, FlagSearchList | FlagIPv6 })
                {
                    // The API takes one comma-separated string, e.g. ["a.lan","b.lan"] becomes
                    // "a.lan,b.lan".
                    var settings = new DnsInterfaceSettings { Version = SettingsVersion1, Flags = family, SearchList = string.Join(",", domains) };
                    uint status = SetInterfaceDnsSettings(id, ref settings);
                    // A nonzero status is a Win32 error code; it is logged and the other family is
                    // still attempted.
                    if (status != 0) Service.AddManualLog("WARN", "[Mesh] 设置组网网卡 DNS 搜索后缀失败：" + status);
                }
            }
            catch (Exception ex) { Service.AddManualLog("WARN", "[Mesh] 设置组网网卡 DNS 搜索后缀失败：" + ex.Message); }
        }
    }

    public static class MeshConfiguration
    {
        public const string DefaultExitDns = "223.5.5.5";
        public const string OverrideBootstrapDns = "223.5.5.5";
        public const string TunAddress = "172.29.255.1/30";
        public const string TunAddress6 = "fdfe:dcba:9876::1/126";
        private const string InterfaceName = "WanFlow Mesh";
        /// <summary>
        /// Falls back to DefaultExitDns whenever ExitDns is empty or rejected by
        /// NormalizeDnsAddress.
        /// </summary>
        public static string EffectiveExitDns { get { return NormalizeDnsAddress(ExitDns) ?? DefaultExitDns; } }

        /// <summary>
        /// Returns the canonical text of a usable unicast DNS address, or null. Only hex digits,
        /// dots and colons pass the first filter, so brackets, zone ids and host names are
        /// rejected.
        /// </summary>
        public static string NormalizeDnsAddress(string input)
        {
            string dns = (input ?? "").Trim();
            if (dns.Length == 0 || !dns.All(c =>
                (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F') || c == '.' || c == ':'))
                return null;

            IPAddress ip;
            if (!dns.Contains(":"))
            {
                string[] octets = dns.Split('.');
                if (octets.Length != 4) return null;
                byte[] b = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    int value;
                    if (octets[i].Length == 0 || octets[i].Length > 3 || !octets[i].All(char.IsDigit)
                        || !int.TryParse(octets[i], out value) || value > 255) return null;
                    b[i] = (byte)value;
                }
                // Rejects 0.x, loopback 127.x, 224 and above (multicast and reserved) and
                // link-local 169.254.x.
                if (b[0] == 0 || b[0] == 127 || b[0] >= 224 || (b[0] == 169 && b[1] == 254)) return null;
                return new IPAddress(b).ToString();
            }

            if (!IPAddress.TryParse(dns, out ip) || ip.AddressFamily != AddressFamily.InterNetworkV6) return null;
            byte[] v6 = ip.GetAddressBytes();
            // Rejects the unspecified address :: and loopback ::1; the next two lines reject
            // multicast ff00::/8 and link-local fe80::/10.
            if (v6.Take(15).All(x => x == 0) && (v6[15] == 0 || v6[15] == 1)) return null;
            if (v6[0] == 255) return null;
            if (v6[0] == 254 && (v6[1] & 0xc0) == 0x80) return null;
            return ip.ToString();
        }

        /// <summary>
        /// Reports whether a route CIDR shares addresses with a local adapter address. It throws on
        /// a malformed route, and different address families never overlap.
        /// </summary>
        static bool Overlaps(string cidr, UnicastIPAddressInformation local)
        {
            var parts = cidr.Split('/');
            IPAddress network;
            int prefix;
            if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out network) || !int.TryParse(parts[1], out prefix))
                throw new InvalidOperationException("企业网段格式无效");
            byte[] net = network.GetAddressBytes(), loc = local.Address.GetAddressBytes();
            if (prefix < 0 || prefix > net.Length * 8) throw new InvalidOperationException("企业网段前缀无效");
            if (net.Length != loc.Length) return false;
            if (net.Length == 4)
            {
                int localPrefix = local.IPv4Mask.GetAddressBytes().Sum(v => Convert.ToString(v, 2).Count(c => c == '1'));
                prefix = Math.Min(prefix, localPrefix);
            }
            for (int bit = 0; bit < prefix; bit++)
            {
                int bytePos = bit / 8, mask = 1 << (7 - bit % 8);
                if ((net[bytePos] & mask) != (loc[bytePos] & mask)) return false;
            }
            return true;
        }

        /// <summary>
        /// Stricter than IPAddress.TryParse: IPv4 needs exactly four 1–3 digit parts, so short
        /// forms like "10.1" are rejected, and scope ids or brackets are refused.
        /// </summary>
        public static IPAddress ParseIp(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0 || s.IndexOf('%') >= 0 || s.IndexOf('[') >= 0) return null;
            if (s.Contains(":"))
            {
                IPAddress v6;
                return IPAddress.TryParse(s, out v6) && v6.AddressFamily == AddressFamily.InterNetworkV6 ? v6 : null;
            }
            var parts = s.Split('.');
            // Short-circuit order means int.Parse is only reached for parts of one to three
            // digits.
            if (parts.Length != 4 || parts.Any(p => p.Length == 0 || p.Length > 3 || !p.All(char.IsDigit) || int.Parse(p) > 255))
                return null;
            return IPAddress.Parse(s);
        }

        public static bool CidrContains(string cidr, string ip)
        {
            var parts = (cidr ?? "").Split('/');
            int prefix;
            if (parts.Length != 2 || !int.TryParse(parts[1], out prefix)) return false;
            IPAddress net = ParseIp(parts[0]), addr = ParseIp(ip);
            if (net == null || addr == null) return false;
            byte[] nb = net.GetAddressBytes(), ab = addr.GetAddressBytes();
            if (nb.Length != ab.Length || prefix < 0 || prefix > nb.Length * 8) return false;
            for (int bit = 0; bit < prefix; bit++)
            {
                int bytePos = bit / 8, mask = 1 << (7 - bit % 8);
                if ((nb[bytePos] & mask) != (ab[bytePos] & mask)) return false;
            }
            return true;
        }

        public static string NetworkCidr(string cidr)
        {
            var parts = cidr.Split('/');
            int prefix;
            IPAddress ip = parts.Length == 2 && int.TryParse(parts[1], out prefix) ? ParseIp(parts[0]) : null;
            if (ip == null) return cidr;   // 语法不符时原样保留
            // Parsed again because the TryParse inside the conditional leaves prefix not
            // definitely assigned.
            prefix = int.Parse(parts[1]);
            byte[] b = ip.GetAddressBytes();
            for (int i = 0; i < b.Length; i++)
            {
                // Prefixes beyond the address length clamp to 8 kept bits per byte, and negative
                // ones to 0.
                int bits = Math.Max(0, Math.Min(8, prefix - i * 8));   // 该字节内保留的前缀位数
                b[i] &= (byte)(bits == 0 ? 0 : 0xFF << (8 - bits));
            }
            return new IPAddress(b) + "/" + prefix;
        }

        /// <summary>
        /// Trims, drops blanks and removes exact duplicates; comparison is ordinal, so "Corp.lan"
        /// and "corp.lan" both stay.
        /// </summary>
        static List<string> Dedupe(IEnumerable<string> items) { return items.Select(s => (s ?? "").Trim()).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList(); }
        /// <summary>
        /// Strips leading dots, so ".corp.lan" becomes "corp.lan"; null becomes "" and is then
        /// dropped by Dedupe.
        /// </summary>
        static string Suffix(string dnsSuffix) { return (dnsSuffix ?? "").Trim().TrimStart('.'); }

        /// <summary>
        /// Produces up to two rules sending queries to server: suffix matches for the mesh suffix
        /// plus split domains, and exact matches for record domains. An empty list means there is
        /// nothing to add.
        /// </summary>
        public static Newtonsoft.Json.Linq.JArray MeshDnsRules(string dnsSuffix, MeshDnsSettings dns, string server)
        {
            var rules = new Newtonsoft.Json.Linq.JArray();
            var domains = Dedupe(new[] { Suffix(dnsSuffix) }.Concat(dns.SplitDomains));
            if (domains.Count > 0) rules.Add(new Newtonsoft.Json.Linq.JObject { ["domain_suffix"] = new Newtonsoft.Json.Linq.JArray(domains), ["server"] = server });
            var records = Dedupe(dns.RecordDomains);
            if (records.Count > 0) rules.Add(new Newtonsoft.Json.Linq.JObject { ["domain"] = new Newtonsoft.Json.Linq.JArray(records), ["server"] = server });
            return rules;
        }
        /// <summary>
        /// The mesh suffix leads the list, followed by the settings' search domains, with
        /// duplicates removed.
        /// </summary>
        public static List<string> SearchDomains(string dnsSuffix, MeshDnsSettings dns)
        {
            return Dedupe(new[] { Suffix(dnsSuffix) }.Concat(dns.SearchDomains));
        }
        public static string ExitDns = "";
        public static bool AcceptDns = true;
        /// <summary>
        /// Mesh address space, used for route_address, exit-node exclusions and deciding whether a
        /// DNS server is reached through the mesh.
        /// </summary>
        public static readonly string[] MeshRanges = { "100.64.0.0/10", "fd7a:115c:a1e0::/48" };
        /// <summary>
        /// Static fields initialise in textual order, and the constants used here are compile-time,
        /// so NetworkCidr runs safely in this initializer.
        /// </summary>
        public static readonly string[] TunExcludeCidrs = { NetworkCidr(TunAddress), NetworkCidr(TunAddress6) };
        /// <summary>
        /// Matches DNS traffic that hits target and is not addressed inside the TUN's own subnets,
        /// then routes it to outbound. Placed before hijack-dns, it lets queries to mesh servers
        /// pass through while queries to the TUN's own addresses are still hijacked.
        /// </summary>
        public static JObject DnsPassthroughRule(JObject target, string outbound, IEnumerable<string> tunExclude)
        {
            return new JObject
            {
                ["type"] = "logical", ["mode"] = "and",
                ["rules"] = new JArray(new JObject { ["protocol"] = "dns" }, target, new JObject { ["ip_cidr"] = new JArray(tunExclude), ["invert"] = true }),
                ["action"] = "route", ["outbound"] = outbound
            };
        }
        public sealed class OverrideDns
        {
            public JArray Servers;
            public string LocalServer;
            public string FinalTag;
        }
        public static OverrideDns OverrideDnsServers(MeshDnsSettings dns, IEnumerable<string> siteRoutes)
        {
            // Site routes count as mesh too, so servers behind them get the mesh detour.
            var meshCidrs = MeshRanges.Concat(siteRoutes ?? new string[0]).ToList();
            Func<string, bool> inMesh = ip => meshCidrs.Any(c => CidrContains(c, ip));
            var servers = new JArray();
            string localServer = null, ipv6Local = null, finalTag = null;
            foreach (string raw in dns.OverrideServers)
            {
                string spec = (raw ?? "").Trim();
                string tag = "mesh-override-" + servers.Count;
                if (spec.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    Uri uri;
                    if (!Uri.TryCreate(spec, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps
                        || string.IsNullOrEmpty(uri.Host)) continue;
                    // Uri.Host keeps brackets around IPv6 literals; they are removed for ParseIp
                    // and NormalizeDnsAddress.
                    string authority = uri.Host.TrimStart('[').TrimEnd(']');
                    bool pathExplicit = spec.Substring("https://".Length).IndexOf('/') >= 0;
                    var server = new JObject { ["type"] = "https", ["tag"] = tag, ["path"] = pathExplicit ? uri.AbsolutePath : "/dns-query" };
                    if (!uri.IsDefaultPort)
                    {
                        if (uri.Port < 1 || uri.Port > 65535) continue;
                        server["server_port"] = uri.Port;
                    }
                    if (MeshConfiguration.ParseIp(authority) != null)
                    {
                        string dohIp = NormalizeDnsAddress(authority);
                        if (dohIp == null) continue;
                        server["server"] = dohIp;
                        bool inMeshDoh = inMesh(dohIp);
                        if (inMeshDoh) server["detour"] = "mesh";
                        // An out-of-mesh IPv6 DoH server is kept but is never chosen as the final
                        // server.
                        if (finalTag == null && (inMeshDoh || !dohIp.Contains(":"))) finalTag = tag;
                    }
                    else
                    {
                        server["server"] = authority;
                        // A DoH host name is resolved through the "local" server, which Build may
                        // replace with LocalServer.
                        server["domain_resolver"] = "local";
                        if (finalTag == null) finalTag = tag;
                    }
                    servers.Add(server);
                    continue;
                }
                string dnsIp = NormalizeDnsAddress(spec); if (dnsIp == null) continue;
                var s = new JObject { ["type"] = "udp", ["tag"] = tag, ["server"] = dnsIp };
                // Mesh and out-of-mesh IPv4 servers can become final; out-of-mesh IPv6 only serves
                // as a LocalServer fallback.
                if (inMesh(dnsIp)) { s["detour"] = "mesh"; if (finalTag == null) finalTag = tag; }
                else if (dnsIp.Contains(":")) { if (ipv6Local == null) ipv6Local = dnsIp; }
                else { if (localServer == null) localServer = dnsIp; if (finalTag == null) finalTag = tag; }
                servers.Add(s);
            }
            // LocalServer prefers the first out-of-mesh IPv4 server, then IPv6, then
            // DefaultExitDns; FinalTag falls back to the first server's tag, e.g. when only
            // out-of-mesh IPv6 entries exist.
            return servers.Count == 0 ? null : new OverrideDns { Servers = servers, LocalServer = localServer ?? ipv6Local ?? DefaultExitDns, FinalTag = finalTag ?? (string)servers[0]["tag"] };
        }
        /// <summary>
        /// Assembles the full configuration. It throws if no physical adapter has a gateway, if a
        /// route is a default route, or if a route is malformed.
        /// </summary>
        public static JObject Build(MeshNetwork mesh, MeshExit exit, MeshDnsSettings dns, bool allowOverride, string directory, string key, string hostname, string control, int bridgePort, int dnsPort, string bridgePassword)
        {
            // Keeps active Ethernet and Wi-Fi adapters and drops those whose name or description
            // carries the listed tunnel markers, so an existing tunnel cannot be taken for the
            // physical link.
            var nics = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up &&
                (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) &&
                !n.Name.StartsWith("WanFlow", StringComparison.OrdinalIgnoreCase) &&
                n.Description.IndexOf("Meta", StringComparison.OrdinalIgnoreCase) < 0 && n.Description.IndexOf("Wintun", StringComparison.OrdinalIgnoreCase) < 0 &&
                n.Description.IndexOf("TAP-", StringComparison.OrdinalIgnoreCase) < 0).ToArray();
            // 本机出网用的物理网卡：第一块带有非空网关的连接
            Func<NetworkInterface, bool> hasGw = n => n.GetIPProperties().GatewayAddresses.Any(
                g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));
            var underlying = nics.FirstOrDefault(hasGw);
            if (underlying == null) throw new InvalidOperationException("未找到可用的本地网络连接");
            var siteRoutes = new List<string>();                             // 与本机物理网卡地址段不相交的组网路由
            foreach (string route in (mesh.Routes ?? new string[0]).Distinct())
            {
                // Full-tunnel routing is reserved for the exit parameter, so default routes are
                // refused here.
                if (route == "0.0.0.0/0" || route == "::/0") throw new InvalidOperationException("默认路由必须通过站点出口选择");
                // A route overlapping any address on any filtered adapter is left out, keeping
                // that LAN reachable directly.
                if (!nics.Any(nic => nic.GetIPProperties().UnicastAddresses.Any(local => Overlaps(route, local)))) siteRoutes.Add(route);
            }

            var endpointBlock = new JObject
            {
                ["type"] = "tailscale",
                ["tag"] = "mesh",
                ["control_url"] = control, ["hostname"] = hostname, ["state_directory"] = directory,
                ["accept_routes"] = true
            };
            // No auth_key entry is written when key is empty.
            if (!string.IsNullOrEmpty(key)) endpointBlock["auth_key"] = key;
            if (exit != null)
            {
                endpointBlock["exit_node"] = exit.IP;
                endpointBlock["exit_node_allow_lan_access"] = false;
            }
            // Index 0 must stay the "local" server because the override path below replaces it by
            // position.
            var dnsServers = new JArray {
                new JObject { ["type"] = "local", ["tag"] = "local" },
                new JObject { ["type"] = "tailscale", ["tag"] = "mesh-dns", ["endpoint"] = "mesh" } };
            if (exit != null) dnsServers.Add(new JObject { ["type"] = "udp", ["tag"] = "exit-dns", ["server"] = EffectiveExitDns, ["detour"] = "mesh" });
            string dnsFinal = exit == null ? "local" : "exit-dns";
            // DNS overrides are honoured only without an exit node, since exit-dns then handles
            // all queries.
            OverrideDns over = exit == null && allowOverride ? OverrideDnsServers(dns, siteRoutes) : null;
            if (over != null)
            {
                // Keeps the "local" tag, so default_domain_resolver and DoH domain_resolver
                // references now use LocalServer over UDP.
                dnsServers[0] = new JObject { ["type"] = "udp", ["tag"] = "local", ["server"] = over.LocalServer };
                foreach (JToken t in over.Servers) dnsServers.Add(t);
                dnsFinal = over.FinalTag;
            }
            var excluded = siteRoutes.Concat(MeshRanges);   // 组网路由与组网网段
            JObject ruleSet;
            // With an exit node, mesh DNS passthrough is keyed on site and mesh destination CIDRs;
            // without one, on what the mesh endpoint prefers.
            if (exit != null) ruleSet = new JObject { ["ip_cidr"] = new JArray(excluded) };
            else ruleSet = new JObject { ["preferred_by"] = new JArray("mesh") };
            // Order matters: sniff first to detect DNS, passthrough before hijack-dns, then
            // bridge-inbound and mesh-preferred traffic to the mesh.
            var ruleArray = new JArray {
                new JObject { ["action"] = "sniff" },
                DnsPassthroughRule(ruleSet, "mesh", TunExcludeCidrs),
                new JObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
                new JObject { ["inbound"] = new JArray("mesh-bridge"), ["outbound"] = "mesh" },
                new JObject { ["preferred_by"] = new JArray("mesh"), ["outbound"] = "mesh" }
        };
            // Unmatched traffic goes direct without an exit node and through the mesh with one.
            var routeObject = new JObject
            {
                ["default_interface"] = underlying.Name,
                ["default_domain_resolver"] = "local",
                ["final"] = exit == null ? "direct" : "mesh",
        ["rules"] = ruleArray
    };

            // The mixed inbound on loopback requires the fixed user with bridgePassword; the UDP
            // inbound takes DNS on dnsPort.
            JObject rootObject = new JObject
            {
                ["dns"] = new JObject { ["servers"] = dnsServers, ["rules"] = MeshDnsRules(mesh.DnsSuffix, dns, "mesh-dns"), ["final"] = dnsFinal },
                ["inbounds"] = new JArray(
                    new JObject { ["type"] = "mixed", ["tag"] = "mesh-bridge", ["listen"] = "127.0.0.1", ["listen_port"] = bridgePort, ["users"] = new JArray(new JObject { ["username"] = "wanflow", ["password"] = bridgePassword }) },
                    new JObject { ["type"] = "direct", ["tag"] = "mesh-dns-in", ["listen"] = "127.0.0.1", ["listen_port"] = dnsPort, ["network"] = "udp" },
                    new JObject { ["type"] = "tun", ["tag"] = "mesh-tun", ["interface_name"] = InterfaceName, ["address"] = new JArray(TunAddress, TunAddress6),
                    ["auto_route"] = true, ["strict_route"] = exit != null || over != null, ["stack"] = "gvisor",
                    ["route_address"] = exit == null ? new JArray(siteRoutes.Concat(MeshRanges)) : new JArray("0.0.0.0/0", "::/0") }
                ),
                ["endpoints"] = new JArray(endpointBlock),
                ["outbounds"] = new JArray(
                    new JObject { ["type"] = "direct", ["tag"] = "direct" }
        ),
                ["route"] = routeObject
            };
            // The tun captures only site and mesh ranges without an exit node and everything with
            // one; strict_route is set whenever an exit or DNS override is active.
            return rootObject;
        }
    }
}
