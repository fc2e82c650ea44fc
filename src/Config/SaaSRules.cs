/*
 * Turns the portal's rule packages into routing rules for the two engines: YAML rule lines for
 * one, and comma-joined JSON DNS and route rule objects for the other. Every emitter first keeps
 * only selected, non-null packages and cleans their domain and CIDR lists. Direct packages map to
 * the direct target, while the others map to the proxy target the caller names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNor.Config
{
    /// <summary>仅规则模式下的一组源站规则（门户下发）。</summary>
    public class SaaSRulePackage
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>是否启用：只有启用的规则组参与生成配置。</summary>
        [JsonProperty("selected")] public bool IsSelected { get; set; }
        /// <summary>直连规则组：域名走本地 DNS，流量直连。</summary>
        [JsonProperty("direct")] public bool Direct { get; set; }
        [JsonProperty("domains")] public List<string> Domains { get; set; } = new List<string>();
        [JsonProperty("ip_cidrs")] public List<string> IpCidrs { get; set; } = new List<string>();
    }

    /// <summary>把规则组转换为 YAML 内核规则与自研引擎的 JSON 规则。</summary>
    public static class SaaSRuleParser
    {
        private static IEnumerable<SaaSRulePackage> Selected(IEnumerable<SaaSRulePackage> packages)
        {
            // A null sequence counts as empty, so the emitters return an empty string rather than
            // throwing.
            return (packages ?? Enumerable.Empty<SaaSRulePackage>()).Where(p => p != null && p.IsSelected);
        }

        private static List<string> Clean(IEnumerable<string> items)
        {
            // Trims entries, drops blank and null ones, and removes case-insensitive duplicates
            // keeping the first spelling. For example, [" a.com", "A.COM", ""] gives ["a.com"].
            return (items ?? Enumerable.Empty<string>()).Select(s => (s ?? "").Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>YAML 规则行（CRLF 分隔）；加速目标写作 MainProxy，由调用方按链路改写。</summary>
        public static string ParseAll(List<SaaSRulePackage> packages)
        {
            var lines = new List<string>();
            foreach (SaaSRulePackage p in Selected(packages))
            {
                string target = p.Direct ? "DIRECT" : "MainProxy";
                lines.AddRange(Clean(p.Domains).Select(d => "  - DOMAIN-SUFFIX," + d + "," + target));
                lines.AddRange(Clean(p.IpCidrs).Select(c => "  - " + (c.Contains(":") ? "IP-CIDR6," : "IP-CIDR,") + c + "," + target + ",no-resolve"));
            }
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// 兜底去向：应用匹配模式（1）下只加速命中的源站，其余直连；
        /// 否则全部走加速，链式节点走 MainProxy，非链式走 PoProxy。
        /// </summary>
        public static string ComputeFinalTarget(int appRuleTargetCode, bool ifChain)
        {
            if (appRuleTargetCode == 1) return "DIRECT";
            return ifChain ? "MainProxy" : "PoProxy";
        }

        /// <summary>把 YAML 中的 MATCH 兜底规则改为指定去向。</summary>
        public static string ReplaceFinalMatch(string yaml, string target)
        {
            if (string.IsNullOrEmpty(yaml)) return yaml ?? "";
            // Multiline mode anchors at each line start, so every MATCH line has its target
            // replaced while the indent and dash are kept. "  - MATCH,MainProxy" with target
            // "DIRECT" gives "  - MATCH,DIRECT".
            return System.Text.RegularExpressions.Regex.Replace(yaml, @"(?m)^(\s*-\s*MATCH,)[^\r\n]*", "${1}" + target);
        }

        /// <summary>DNS 规则对象（逗号连接，不含方括号）；没有时为空串。</summary>
        public static string EmitSingBoxDnsRules(List<SaaSRulePackage> packages, string localTag, string remoteTag)
        {
            var rules = new List<string>();
            foreach (SaaSRulePackage p in Selected(packages))
            {
                List<string> domains = Clean(p.Domains);
                // Packages with only IP ranges produce no DNS rule, since DNS matching here is by
                // domain suffix only.
                if (domains.Count == 0) continue;
                rules.Add(new JObject { ["domain_suffix"] = new JArray(domains), ["action"] = "route", ["server"] = p.Direct ? localTag : remoteTag }.ToString(Formatting.None));
            }
            return string.Join(",", rules);
        }

        /// <summary>路由规则对象（逗号连接，不含方括号）；没有时为空串。</summary>
        public static string EmitSingBoxRouteRules(List<SaaSRulePackage> packages, string proxyTag)
        {
            var rules = new List<string>();
            foreach (SaaSRulePackage p in Selected(packages))
            {
                string outbound = p.Direct ? "direct" : proxyTag;
                List<string> domains = Clean(p.Domains), cidrs = Clean(p.IpCidrs);
                // Each package yields up to two objects, one for domains and one for CIDRs,
                // sharing the same outbound. The joined result has no leading comma, and the JSON
                // template places {rules} directly after another object.
                if (domains.Count > 0) rules.Add(new JObject { ["domain_suffix"] = new JArray(domains), ["action"] = "route", ["outbound"] = outbound }.ToString(Formatting.None));
                if (cidrs.Count > 0) rules.Add(new JObject { ["ip_cidr"] = new JArray(cidrs), ["action"] = "route", ["outbound"] = outbound }.ToString(Formatting.None));
            }
            return string.Join(",", rules);
        }
    }
}
