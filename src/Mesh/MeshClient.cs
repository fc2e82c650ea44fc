using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNor.Mesh
{
    /// <summary>一个企业网络：控制平面地址 + 网关声明的子网</summary>
    public sealed class MeshNetwork
    {
        [JsonProperty("order_id")] public long OrderId { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("control_url")] public string ControlUrl { get; set; }
        /// <summary>企业 DNS 主域名。</summary>
        [JsonProperty("magic_dns_suffix")] public string DnsSuffix { get; set; }
        [JsonProperty("enrolled")] public bool Enrolled { get; set; }
        /// <summary>网关声明的可访问网段</summary>
        [JsonProperty("routes")] public string[] Routes { get; set; }
        [JsonProperty("sites")] public JArray Sites { get; set; }
        [JsonProperty("exit_nodes")] public List<MeshExit> Exits { get; set; }
        /// <summary>组织显示名。</summary>
        [JsonProperty("organization_name")] public string Organization { get; set; }
        /// <summary>服务显示名。</summary>
        [JsonProperty("service_name")] public string ServiceName { get; set; }
        /// <summary>设备虚拟地址。</summary>
        [JsonProperty("mesh_ip")] public string MeshAddress { get; set; }
        [JsonProperty("dns")] public JToken DnsJson { get; set; }
        public MeshDnsSettings Dns { get { return MeshDnsSettings.Parse(DnsJson as JObject); } }
        public override string ToString() { return Name ?? "企业网络"; }
        /// <summary>未提供组织名时，从 "组织 · 服务" 格式的名称中拆出组织。
        /// 返回 null 表示无法可靠识别组织，保持服务名称不变。</summary>
        public string DisplayOrganizationName
        {
            get
            {
                if (!string.IsNullOrEmpty(Organization)) return Organization;
                // Only a separator after at least one character counts, so a name that starts with
                // " · " yields no organisation.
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
                // The prefix is removed only when the name really starts with it; for "A · B" the
                // organisation is "A" and the service is the text from index 1 + 3 = 4, giving
                // "B". A supplied Organization that is not the prefix leaves the name whole.
                return organization != null && (Name ?? "").StartsWith(organization + " · ", StringComparison.Ordinal)
                    ? Name.Substring(organization.Length + 3) : Name ?? "";
            }
        }
        /// <summary>站点分到各自属于可访问网段的路由下，与不属于任何站点的可达范围分开展示。</summary>
        public List<MeshSite> SiteGroups
        {
            get
            {
                // A null Routes list is treated as empty, so every site drops out and no groups
                // are returned.
                var allowed = new HashSet<string>(Routes ?? new string[0]);
                var groups = new List<MeshSite>();
                foreach (var token in Sites ?? new JArray())
                {
                    var obj = token as JObject;
                    if (obj == null) continue;
                    // A site keeps only the routes that also appear in Routes, without duplicates
                    // and in ordinal order; non-string or null entries are skipped.
                    var siteRoutes = (obj["routes"] as JArray ?? new JArray())
                        .Select(r => (string)r).Where(r => r != null && allowed.Contains(r)).Distinct()
                        .OrderBy(r => r, StringComparer.Ordinal).ToList();
                    // Sites left with no allowed routes are dropped entirely.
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
                // SiteGroups is rebuilt on each access, so this rescans every site each time it is
                // read.
                var grouped = new HashSet<string>(SiteGroups.SelectMany(s => s.Routes));
                // Routes that no kept site claims are listed here once each in ordinal order, so
                // no route is shown in two places.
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

        public MeshDnsSettings(IList<string> split, IList<string> records, IList<string> search, IList<string> overrideServers)
        {
            SplitDomains = split.ToList(); RecordDomains = records.ToList(); SearchDomains = search.ToList(); OverrideServers = overrideServers.ToList();
        }
        public static readonly MeshDnsSettings Empty = new MeshDnsSettings(new string[0], new string[0], new string[0], new string[0]);
        public static MeshDnsSettings Parse(JObject obj)
        {
            if (obj == null) return Empty;
            // Only string entries are kept, trimmed, with blank ones dropped; a missing or
            // non-array key gives an empty list.
            Func<string, IList<string>> read = key => ((obj[key] as JArray) ?? new JArray()).Where(t => t.Type == JTokenType.String).Select(t => ((string)t).Trim()).Where(s => s.Length > 0).ToList();
            return new MeshDnsSettings(read("split_domains"), read("record_domains"), read("search_domains"), read("override_servers"));
        }
        /// <summary>
        /// When not accepted, the shared Empty settings are returned, so no company DNS applies.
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
        /// Offline nodes get a marker suffix; a null name gives just the suffix.
        /// </summary>
        public override string ToString() { return Name + (Online ? "" : " · 离线"); }
    }
}
