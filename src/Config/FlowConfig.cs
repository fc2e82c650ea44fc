/*
 * Holds the configuration templates for both proxy engines as strings with {placeholder} tokens:
 * one JSON template, a shared YAML header with two YAML templates built on it, and site templates
 * that GetSiteRule fills from the portal. In the JSON template, {dns_local_obj}, {dns_remote_obj},
 * {pop_proxy} and {main_proxy} take whole JSON objects. {dns_rules} sits inside brackets, so it
 * takes comma-joined objects like those EmitSingBoxDnsRules returns, and an empty value leaves an
 * empty array. The YAML templates are normalised to CRLF line endings when the class is
 * initialised.
 */
namespace CyleNor.Config
{
    /// <summary>
    /// 自研引擎的 JSON 配置模板。占位符由 Service.BuildFlowConfig 替换；
    /// 以逗号开头的片段（{fakeip_server}、{tun_inbound}、{cn_route_rule}、{rules}、{rule_set_kv}）可能为空。
    /// </summary>
    public static class FlowConfig
    {
        /// <summary>仅规则模式的内置模板。</summary>
        public static string flow_content_saas = @"{
  ""log"": { ""level"": ""info"", ""timestamp"": true },
  ""dns"": {
    ""servers"": [ {dns_local_obj}, {dns_remote_obj}{fakeip_server} ],
    ""rules"": [ {dns_rules} ],
    ""final"": ""{dns_final}""
  },
  ""inbounds"": [
    { ""type"": ""mixed"", ""tag"": ""mixed-in"", ""listen"": ""{listen_addr}"", ""listen_port"": {port} }{tun_inbound}
  ],
  ""outbounds"": [ {pop_proxy}, {main_proxy}, { ""type"": ""direct"", ""tag"": ""direct"" } ],
  ""route"": {
    ""rules"": [
      { ""action"": ""sniff"" },
      { ""protocol"": ""dns"", ""action"": ""hijack-dns"" }{bypass_rule}{cn_route_rule}{rules}
    ],
    ""final"": ""{route_final}"",
    ""auto_detect_interface"": true{rule_set_kv}
  },
  ""experimental"": { ""clash_api"": { ""external_controller"": ""127.0.0.1:{clash_port}"", ""secret"": ""{clash_secret}"" } }
}";

        /// <summary>企业站点模板，由 GetSiteRule 从门户获取；为空时不能连接站点节点。</summary>
        public static string flow_content_site_remote = "";
    }

    /// <summary>
    /// YAML 内核（sock.exe）的配置模板，CRLF 换行；仅在 Service.UseSingBox 为 false 时使用。
    /// </summary>
    public static class SockConfig
    {
        /// <summary>
        /// Shared head of both YAML templates, where {port}, {allowlan} and {tunmode} are
        /// substituted later. The controller address and secret here must agree with the bearer
        /// header used by the monitoring HTTP client in Service.
        /// </summary>
        private const string Head = @"mixed-port: {port}
allow-lan: {allowlan}
mode: rule
log-level: info
external-controller: 127.0.0.1:9090
secret: ""<CLASH_API_SECRET>""
dns:
  enable: true
  enhanced-mode: fake-ip
  fake-ip-range: 198.18.0.1/16
  nameserver:
  - https://223.5.5.5/dns-query
  - https://223.6.6.6/dns-query
  - 114.114.114.114
  proxy-server-nameserver:
  - https://223.5.5.5/dns-query
  - https://223.6.6.6/dns-query
  - 114.114.114.114
tun:
  enable: {tunmode}
  stack: gvisor
  auto-route: true
  strict-route: false
";

        /// <summary>
        /// MainProxy dials through PoProxy via dialer-proxy, forming a two-hop chain, and the
        /// trailing MATCH line is the fallback that SaaSRuleParser.ReplaceFinalMatch can rewrite.
        /// The Replace pair first folds CRLF to LF and then expands every LF to CRLF. The result is
        /// CRLF whatever line endings this source file has, with no doubled CR.
        /// </summary>
        public static string sock_content_saas = (Head + @"proxies:
  - name: PoProxy
    {pop_proxy}
  - name: MainProxy
    {main_proxy}
    dialer-proxy: PoProxy
rules:
#UDP_SWITCH  - NETWORK,UDP,DIRECT
{rules}
#  - GEOSITE,CN,DIRECT
#  - GEOIP,CN,DIRECT
  - MATCH,MainProxy
").Replace("\r\n", "\n").Replace("\n", "\r\n");

        /// <summary>
        /// In the site template, the three private IPv4 ranges go through MainProxy without a DNS
        /// lookup and everything else goes direct.
        /// </summary>
        public static string sock_content_site = (Head + @"proxies:
  - name: MainProxy
    {main_proxy}
rules:
  - IP-CIDR,10.0.0.0/8,MainProxy,no-resolve
  - IP-CIDR,172.16.0.0/12,MainProxy,no-resolve
  - IP-CIDR,192.168.0.0/16,MainProxy,no-resolve
  - MATCH,DIRECT
").Replace("\r\n", "\n").Replace("\n", "\r\n");

        /// <summary>门户下发的站点模板（GetSiteRule 填写），为空时使用 sock_content_site。</summary>
        public static string sock_content_site_remote = "";
    }
}
