/*
 * Builds proxy-core configuration for the selected node and starts the in-process engine.
 * ConfigCoreYaml fills a YAML template by plain-text placeholder replacement and writes it under
 * the sock folder for the machine's architecture. DoFlowConnection instead calls BuildFlowConfig,
 * which assembles sing-box JSON from a template, BuildOutbound and the DNS and SaaS rule helpers,
 * then parses the result to adjust logging, LAN bypass and mesh settings. Both paths read shared
 * static state such as SelectVPN, SelectRule and the DNS and proxy flags, and copy
 * SaaSRulePackageList under its lock. Results reach callers through an Action<MsgBase> callback,
 * and after a successful start any configured rate limit is sent over HTTP to the core's local
 * controller.
 */
using QRCoder;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace CyleNor
{
    public static partial class Service
    {
        /// <summary>
        /// Builds the YAML by successive string replacements, so the order of steps matters.
        /// Placeholders are filled first, then later steps rewrite text the earlier ones produced;
        /// for example, the ",MainProxy" rewrite also affects rule lines copied from the SaaS
        /// template. Every outcome, including cancellation and write failure, is reported once
        /// through action; the method returns nothing and does not throw for those cases.
        /// </summary>
        public static void ConfigCoreYaml(Action<MsgBase> action, CancellationToken cancellationToken = default(CancellationToken))
        {
            string Content = "";

            Content = SelectRule.Content;
            string yaml = "";

            // The SaaS-only template is used only for non-site nodes. A site node skips both
            // branches' result anyway, because the site block below replaces yaml with a site
            // template.
            if (saas_rule_only == 1 && SelectVPN.Of_type != "site")
            {
                yaml = Config.SockConfig.sock_content_saas;
                List<Config.SaaSRulePackage> packagesSnapshot;
                // The package list is copied under _saasRulePackageListLock so parsing works on a
                // stable list even if another thread changes it; a null list becomes an empty one.
                lock (_saasRulePackageListLock)
                {
                    // snapshot while holding lock so UI
                    packagesSnapshot = SaaSRulePackageList?.ToList() ?? new List<Config.SaaSRulePackage>();
                }
                string allSaasRules = Config.SaaSRuleParser.ParseAll(packagesSnapshot);
                yaml = yaml.Replace("{rules}", allSaasRules);
                // Any value other than the string "0", including null, selects target code 1.
                // ComputeFinalTarget combines this with the chain flag, and ReplaceFinalMatch
                // writes the result into the template's final match rule.
                int appRuleTargetCode = (SelectVPN.Saas_App_Match != "0") ? 1 : 0;
                string finalTarget = Config.SaaSRuleParser.ComputeFinalTarget(appRuleTargetCode, SelectVPN.Of_IfChain);
                yaml = Config.SaaSRuleParser.ReplaceFinalMatch(yaml, finalTarget);
            }
            else
            {
                Content = SelectRule.Content;
                yaml = Content;
            }

            if (SelectVPN.Of_type == "site")
            {
                // An empty remote site template falls back to the built-in site template.
                if (Config.SockConfig.sock_content_site_remote == "")
                {
                    Content = Config.SockConfig.sock_content_site;
                }
                else
                {
                    Content = Config.SockConfig.sock_content_site_remote;
                }
                yaml = Content;
                // Site nodes are always written as trojan with certificate checks skipped and UDP
                // on. The "\r\n    " separators keep each key indented under the proxy entry, so
                // the template must place {main_proxy} at the matching indentation.
                string main_content = $"type: trojan\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    password: " + SelectVPN.Of_password + "\r\n    skip-cert-verify: true\r\n    udp: true";
                yaml = yaml.Replace("{main_proxy}", main_content);
            }
            else
            {
                string pop_content = "";
                // Only "socks5" (case-insensitive) gives a socks5 entry; "trojan" and every other
                // protocol value give the same trojan entry.
                if (SelectVPN.Of_pop_public_protocol.ToLower() == "socks5")
                {
                    pop_content = $"type: socks5\r\n    server: " + SelectVPN.Of_pop_public_ip + "\r\n    port: " + SelectVPN.Of_pop_public_port + "\r\n    username: " + SelectVPN.Of_pop_public_username + "\r\n    password: \"" + SelectVPN.Of_pop_public_password + "\"\r\n    udp: true";
                }
                else if (SelectVPN.Of_pop_public_protocol.ToLower() == "trojan")
                {
                    pop_content = $"type: trojan\r\n    server: " + SelectVPN.Of_pop_public_ip + "\r\n    port: " + SelectVPN.Of_pop_public_port + "\r\n    password: " + SelectVPN.Of_pop_public_password + "\r\n    skip-cert-verify: true\r\n    udp: true";
                }
                else {
                    pop_content = $"type: trojan\r\n    server: " + SelectVPN.Of_pop_public_ip + "\r\n    port: " + SelectVPN.Of_pop_public_port + "\r\n    password: " + SelectVPN.Of_pop_public_password + "\r\n    skip-cert-verify: true\r\n    udp: true";                
                }
                yaml = yaml.Replace("{pop_proxy}", pop_content);
                // The "default" type fills the main proxy with a fixed trojan entry pointing at
                // DNS_REMOTE_DEFAULT rather than user node fields.
                if (SelectVPN.Of_type == "default")
                {
                    string main_content = $"type: trojan\r\n    server: " + DNS_REMOTE_DEFAULT + "\r\n    port: 2222\r\n    password: 3333\r\n    skip-cert-verify: true\r\n    udp: true";
                    yaml = yaml.Replace("{main_proxy}", main_content);
                }
                else
                {
                    // Of_udp must be exactly "1" to enable UDP; any other value leaves it "false".
                    string udp = $"false";
                    if (SelectVPN.Of_udp == "1")
                    {
                        udp = $"true";
                    }
                    // With UDP off, the "#UDP_SWITCH" marker is deleted. Because "#" begins a YAML
                    // comment, whatever follows the marker on that template line becomes active
                    // configuration.
                    if(udp == "false" && yaml.Contains("#UDP_SWITCH"))
                    {
                        yaml = yaml.Replace("#UDP_SWITCH","");
                    }
                    // A type that matches none of these branches leaves {main_proxy} unreplaced in
                    // the output.
                    if (SelectVPN.Of_type == "ss")
                    {
                        string main_content = $"type: ss\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    cipher: " + SelectVPN.Of_cipher + "\r\n    password: " + SelectVPN.Of_password + "\r\n    udp: " + udp + "\r\n    protocol: origin";
                        yaml = yaml.Replace("{main_proxy}", main_content);
                    }
                    else if (SelectVPN.Of_type == "socks5")
                    {
                        string main_content = $"type: socks5\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    username: " + SelectVPN.Of_username + "\r\n    password: \"" + SelectVPN.Of_password + "\"\r\n    udp: " + udp;
                        yaml = yaml.Replace("{main_proxy}", main_content);
                    }
                    else if (SelectVPN.Of_type == "http")
                    {
                        string main_content = $"type: http\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    username: " + SelectVPN.Of_username + "\r\n    password: " + SelectVPN.Of_password + "\r\n    udp: " + udp;
                        yaml = yaml.Replace("{main_proxy}", main_content);
                    }
                    else if (SelectVPN.Of_type == "ss-direct")
                    {
                        string main_content = $"type: ss\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    cipher: " + SelectVPN.Of_cipher + "\r\n    password: " + SelectVPN.Of_password + "\r\n    udp: " + udp + "\r\n    protocol: origin";
                        yaml = yaml.Replace("{main_proxy}", main_content);
                        // The "-direct" variants drop the "dialer-proxy: PoProxy" line, so the
                        // main proxy no longer dials through PoProxy.
                        yaml = yaml.Replace("dialer-proxy: PoProxy", "");
                    }
                    else if (SelectVPN.Of_type == "socks5-direct")
                    {
                        string main_content = $"type: socks5\r\n    server: " + SelectVPN.Of_server + "\r\n    port: " + SelectVPN.Of_port + "\r\n    username: " + SelectVPN.Of_username + "\r\n    password: \"" + SelectVPN.Of_password + "\"\r\n    udp: " + udp;
                        yaml = yaml.Replace("{main_proxy}", main_content);
                        yaml = yaml.Replace("dialer-proxy: PoProxy", "");
                    }
                }
            }
            // Remote DNS switches the template to fake-ip mode with strict routing. The custom DNS
            // swap only takes effect when the template contains that exact nameserver block with
            // CRLF line endings; otherwise the text is left unchanged.
            if (RemoteDNS)
            {
                yaml = yaml.Replace("enhanced-mode: redir-host", "enhanced-mode: fake-ip");
                yaml = yaml.Replace("strict-route: false", "strict-route: true");
                if (EnableCustomDNS == "1")
                {
                    yaml = yaml.Replace("  nameserver:\r\n  - https://223.5.5.5/dns-query\r\n  - https://223.6.6.6/dns-query\r\n  - 114.114.114.114\r\n  proxy-server-nameserver:\r\n  - https://223.5.5.5/dns-query\r\n  - https://223.6.6.6/dns-query\r\n  - 114.114.114.114", "  nameserver:\r\n  - " + CustomDNSIP + "\r\n  proxy-server-nameserver:\r\n  - "+ CustomDNSIP);
                }
            }
            else if (SelectVPN.Of_type != "site")
            {
                yaml = yaml.Replace("enhanced-mode: fake-ip", "enhanced-mode: redir-host");
            }
            // When the node is not chained, any rule ending in ",MainProxy" is redirected to
            // PoProxy. For example, "DOMAIN,a.test,MainProxy" becomes "DOMAIN,a.test,PoProxy".
            if (SelectVPN.Of_IfChain == false)
            {
                yaml = yaml.Replace(",MainProxy", ",PoProxy");
            }
            if (GEOIP_CN_DIRECT == true)
            {
                // The CN direct rules exist in the template as commented lines; removing the
                // leading "#" enables them.
                yaml = yaml.Replace("#  - GEOIP,CN,DIRECT", "  - GEOIP,CN,DIRECT");
                yaml = yaml.Replace("#  - GEOSITE,CN,DIRECT", "  - GEOSITE,CN,DIRECT");
            }
            // Both branches fill {port} with ProxyPort; only the allow-LAN flag differs.
            if (EnableProxy == true)
            {
                yaml = yaml.Replace("{allowlan}", "true");
                yaml = yaml.Replace("{port}", ProxyPort);
            }
            else
            {
                yaml = yaml.Replace("{allowlan}", "false");
                yaml = yaml.Replace("{port}", ProxyPort);
            }
            if (TunMode == false)
            {
                yaml = yaml.Replace("{tunmode}", "false");
            }
            else
            {
                yaml = yaml.Replace("{tunmode}", "true");
            }
            string arch = "";
            // The architecture chooses the sock subfolder where the config file is written.
            if (is64BitOS)
            {
                arch = "amd64";
            }
            else
            {
                arch = "i386";
            }
            // Cancellation is checked only here, after the text is built and before the mesh patch
            // and file write. A cancel requested after this point does not stop the write.
            if (cancellationToken.IsCancellationRequested)
            {
                MsgBase msgBase = new MsgBase
                {
                    State = MsgState.Error,
                    Message = "连接已取消"
                };
                action(msgBase);
                return;
            }
            try
            {
                // The mesh client may rewrite the YAML. If it throws, its message is reported and
                // no file is written.
                yaml = Mesh.MeshClient.Shared.PatchEdgeConfiguration(yaml);
            }
            catch (Exception ex)
            {
                MsgBase msgBase = new MsgBase
                {
                    State = MsgState.Error,
                    Message = ex.Message
                };
                action(msgBase);
                return;
            }
            // filePath is shared static state, so it is updated here before the write.
            filePath = AppDomain.CurrentDomain.BaseDirectory + "sock\\" + arch + "\\config\\config.yaml";
            if (!System.IO.File.Exists(filePath))
            {
                using (System.IO.FileStream fs = System.IO.File.Create(filePath))
                {
                    fs.Close();
                }
            }
            // Only IOException becomes a localized error stored in OV_Status. Other exceptions,
            // such as access errors, propagate to the caller of ConfigCoreYaml.
            try
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(filePath))
                {
                    sw.WriteLine(yaml);
                    sw.Close();
                }
            }
            catch (System.IO.IOException)
            {
                OV_Status = GetLocalizedString("Main_Status_ConfigError");
                action(new MsgBase { State = MsgState.Error, Message = OV_Status });
                return;
            }

            //更新保存
            MsgBase msgBaseok = new MsgBase();
            // Success is reported only after the file has been written.
            msgBaseok.State = MsgState.Susuccess;
            action(msgBaseok);
        }

        /// <summary>
        /// Produces one sing-box outbound as compact JSON. A "-direct" suffix is stripped, so
        /// "ss-direct" is built as "ss". An unparsable port becomes 0. Any protocol other than
        /// socks/socks5, ss or http, including null or empty, becomes trojan with TLS enabled and
        /// certificate checks off. Detour and domain_resolver are added only when non-empty; for
        /// example, ("MainProxy","socks5","h","1080",null,"p",null,"PoProxy",null) gives type
        /// socks, port 1080, password p and detour PoProxy, with no username key.
        /// </summary>
        private static string BuildOutbound(string tag, string protocol, string server, string port, string user, string pass, string cipher, string detour, string domainResolver)
        {
            var jo = new JObject();
            protocol = (protocol ?? "").ToLowerInvariant();
            if (protocol.EndsWith("-direct")) protocol = protocol.Substring(0, protocol.Length - "-direct".Length);
            int.TryParse(port, out int portInt);
            switch (protocol)
            {
                case "socks5":
                case "socks":
                    jo["type"] = "socks";
                    jo["tag"] = tag;
                    jo["server"] = server;
                    jo["server_port"] = portInt;
                    jo["version"] = "5";
                    if (!string.IsNullOrEmpty(user)) jo["username"] = user;
                    if (!string.IsNullOrEmpty(pass)) jo["password"] = pass;
                    break;
                case "ss":
                    jo["type"] = "shadowsocks";
                    jo["tag"] = tag;
                    jo["server"] = server;
                    jo["server_port"] = portInt;
                    jo["method"] = cipher;
                    jo["password"] = pass;
                    break;
                case "http":
                    jo["type"] = "http";
                    jo["tag"] = tag;
                    jo["server"] = server;
                    jo["server_port"] = portInt;
                    if (!string.IsNullOrEmpty(user)) jo["username"] = user;
                    if (!string.IsNullOrEmpty(pass)) jo["password"] = pass;
                    break;
                default: // trojan：“site” 节点使用 Trojan+TLS
                    jo["type"] = "trojan";
                    jo["tag"] = tag;
                    jo["server"] = server;
                    jo["server_port"] = portInt;
                    jo["password"] = pass;
                    jo["tls"] = new JObject { ["enabled"] = true, ["insecure"] = true };
                    break;
            }
            if (!string.IsNullOrEmpty(detour)) jo["detour"] = detour;
            if (!string.IsNullOrEmpty(domainResolver)) jo["domain_resolver"] = domainResolver;
            return jo.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// 将服务器地址解析为 DNS 服务器块，覆盖 HTTPS/H3/TLS/QUIC/TCP/UDP
        /// </summary>
        private static string BuildDnsRemoteServer(string raw, string detourTag)
        {
            raw = (raw ?? "").Trim();

            string type = "udp";
            string rest = raw;

            int schemeIdx = raw.IndexOf("://", StringComparison.OrdinalIgnoreCase);
            // The scheme must have at least one character before "://", so "://x" is treated as
            // having no scheme. An unknown scheme is stripped but still gives udp.
            if (schemeIdx > 0)
            {
                string scheme = raw.Substring(0, schemeIdx).ToLowerInvariant();
                rest = raw.Substring(schemeIdx + 3);
                switch (scheme)
                {
                    case "https": type = "https"; break;
                    case "h3": type = "h3"; break;
                    case "tls": type = "tls"; break;
                    case "quic": type = "quic"; break;
                    case "tcp": type = "tcp"; break;
                    default: type = "udp"; break;
                }
            }
            string path = null;
            int slashIdx = rest.IndexOf('/');
            if (slashIdx >= 0)
            {
                path = rest.Substring(slashIdx);
                rest = rest.Substring(0, slashIdx);
            }
            int port = 0;
            int colonIdx = rest.IndexOf(':');
            // The port is split off only when there is exactly one colon and the number is in
            // 1..65535. A bracketed IPv6 host such as "[::1]:53" has several colons, so it stays
            // whole as the host with no port.
            if (colonIdx >= 0 && colonIdx == rest.LastIndexOf(':'))
            {
                if (int.TryParse(rest.Substring(colonIdx + 1), out int p) && p > 0 && p <= 65535)
                {
                    port = p;
                    rest = rest.Substring(0, colonIdx);
                }
            }
            string host = rest;
            string serverJson = "{ \"type\": \"" + type + "\", \"tag\": \"dns_remote\", \"server\": \"" + host + "\"";
            if (port > 0) serverJson += ", \"server_port\": " + port;
            // The path is written only for https and h3; for other types it is parsed and dropped.
            if ((type == "https" || type == "h3") && !string.IsNullOrEmpty(path))
                serverJson += ", \"path\": \"" + path + "\"";
            // Values are concatenated directly into JSON text without escaping, and the server
            // always resolves its own host through dns_local.
            serverJson += ", \"detour\": \"" + detourTag + "\", \"domain_resolver\": \"dns_local\" }";
            return serverJson;
        }

        /// <summary>生成自研引擎的完整 sing-box JSON 配置。</summary>
        public static string BuildFlowConfig()
        {
            // A "-direct" node is its own tunnel, so traffic targets MainProxy; so does a chained
            // node. Otherwise PoProxy is the exit. When the SaaS final target is DIRECT, the route
            // default is "direct" and fake-IP DNS is not used.
            bool isSite = SelectVPN.Of_type == "site";
            bool mainIsWFTunnel = SelectVPN.Of_type == "ss-direct" || SelectVPN.Of_type == "socks5-direct";
            bool wfChainFlow = SelectVPN.Of_IfChain;
            int appRuleTargetCode = (SelectVPN.Saas_App_Match != "0") ? 1 : 0;
            string saasFinalTarget = Config.SaaSRuleParser.ComputeFinalTarget(appRuleTargetCode, wfChainFlow);    //SaaS选路规则
            string proxyTag = mainIsWFTunnel || wfChainFlow ? "MainProxy" : "PoProxy";
            string routeFinal = saasFinalTarget == "DIRECT" ? "direct" : proxyTag;
            bool fakeIpMode = routeFinal != "direct";

            string content;
            bool useTemplateRules;
            // The template is chosen in this order: site remote template, then SaaS-only template,
            // then the selected rule's flow content. A missing or blank template returns null,
            // which DoFlowConnection reports as a configuration failure.
            if (isSite)
            {
                useTemplateRules = true;
                content = Config.FlowConfig.flow_content_site_remote;
            }
            else if (saas_rule_only == 1)
            {
                useTemplateRules = false;
                content = Config.FlowConfig.flow_content_saas;
            }
            else
            {
                useTemplateRules = true;
                content = SelectRule?.ContentFlow;
            }
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            // Only the SaaS-only template gets "dns_local" as the outbounds' domain resolver;
            // template-rule and site configs get none.
            string dnsDetour = (useTemplateRules || isSite) ? null : "dns_local";
            // With no PoP address, PoProxy becomes a fixed trojan outbound pointing at
            // DNS_REMOTE_DEFAULT with no resolver.
            string popObj = string.IsNullOrWhiteSpace(SelectVPN.Of_pop_public_ip) ? BuildOutbound("PoProxy", "trojan", DNS_REMOTE_DEFAULT, "2222", null, "3333", null, null, null) : BuildOutbound("PoProxy", SelectVPN.Of_pop_public_protocol, SelectVPN.Of_pop_public_ip, SelectVPN.Of_pop_public_port, SelectVPN.Of_pop_public_username, SelectVPN.Of_pop_public_password, null, null, dnsDetour);

            string mainObj;
            // Site nodes are always trojan. Tunnel nodes dial directly. Chained nodes dial through
            // PoProxy. Otherwise MainProxy is a fixed placeholder that also detours via PoProxy,
            // and routing uses PoProxy because proxyTag is PoProxy.
            if (isSite)
                mainObj = BuildOutbound("MainProxy", "trojan", SelectVPN.Of_server, SelectVPN.Of_port, null, SelectVPN.Of_password, null, null, dnsDetour);
            else if (mainIsWFTunnel)
                mainObj = BuildOutbound("MainProxy", SelectVPN.Of_type, SelectVPN.Of_server, SelectVPN.Of_port, SelectVPN.Of_username, SelectVPN.Of_password, SelectVPN.Of_cipher, null, dnsDetour);
            else if (wfChainFlow)
                mainObj = BuildOutbound("MainProxy", SelectVPN.Of_type, SelectVPN.Of_server, SelectVPN.Of_port, SelectVPN.Of_username, SelectVPN.Of_password, SelectVPN.Of_cipher, "PoProxy", dnsDetour);
            else // 未选主节点：占位
                mainObj = BuildOutbound("MainProxy", "trojan", DNS_REMOTE_DEFAULT, "2222", null, "3333", null, "PoProxy", dnsDetour);

            content = content.Replace("{pop_proxy}", popObj).Replace("{main_proxy}", mainObj);

            List<Config.SaaSRulePackage> packagesSnapshot;
            lock (_saasRulePackageListLock)
            {
                packagesSnapshot = SaaSRulePackageList?.ToList() ?? new List<Config.SaaSRulePackage>();
            }

            // RemoteDNS is read once so the branches below and the fakeip server stay consistent
            // during this build.
            bool remote = RemoteDNS;
            string dnsRemote, dnsRemote_path, dnsRemoteJsonType;
            Config.DnsSettings.ParseRemote(DnsRemoteInput, DnsRemoteType, out dnsRemote, out dnsRemote_path, out dnsRemoteJsonType);

            string dnsLocal, dnsLocal_path, dnsLocalType;
            Config.DnsSettings.ParseLocal(DnsLocalServer, DnsLocalType, out dnsLocal, out dnsLocal_path, out dnsLocalType);

            string dnsLocalObj = Config.DnsSettings.BuildLocalServerObject(dnsLocal, dnsLocal_path, dnsLocalType);
            // The remote DNS server detours through the same outbound as proxied traffic.
            string dnsRemoteObj = Config.DnsSettings.BuildRemoteServerObject(dnsRemote, dnsRemote_path, dnsRemoteJsonType, proxyTag);

            string fakeipServer;
            string dnsRules;
            string dnsFinal;
            // Without remote DNS, the SaaS rules split queries between dns_local and dns_remote,
            // and unmatched queries go remote only when traffic is proxied. Site configs get no
            // DNS rules.
            if (!remote)
            {
                dnsRules = isSite ? "" : Config.SaaSRuleParser.EmitSingBoxDnsRules(packagesSnapshot, "dns_local", "dns_remote");
                dnsFinal = fakeIpMode ? "dns_remote" : "dns_local";
                fakeipServer = "";
            }
            else
            {
                // Remote DNS adds a fakeip server and points the SaaS rules' remote side at it. In
                // fake-IP mode, a rule sending all A/AAAA queries to dns_fakeip is appended after
                // the SaaS rules, so earlier package rules still match first.
                fakeipServer = ",{ \"type\": \"fakeip\", \"tag\": \"dns_fakeip\", \"inet4_range\": \"198.18.0.0/15\", \"inet6_range\": \"fc00::/18\" }";
                string rulesBaseForFakeip = isSite ? "" : Config.SaaSRuleParser.EmitSingBoxDnsRules(packagesSnapshot, "dns_local", "dns_fakeip");
                if (fakeIpMode)
                {
                    // 虚拟 IP：A/AAAA 查询走 fakeip
                    string fakeipVirtualRule = "{ \"query_type\": [\"A\", \"AAAA\"], \"action\": \"route\", \"server\": \"dns_fakeip\" }";
                    dnsRules = string.IsNullOrEmpty(rulesBaseForFakeip) ? fakeipVirtualRule : (rulesBaseForFakeip + "," + fakeipVirtualRule);
                    dnsFinal = "dns_remote";
                }
                else
                {
                    dnsRules = rulesBaseForFakeip;
                    dnsFinal = "dns_local";
                }
            }

            content = content.Replace("{dns_local_obj}", dnsLocalObj)
                             .Replace("{dns_remote_obj}", dnsRemoteObj)
                             .Replace("{fakeip_server}", fakeipServer)
                             .Replace("{dns_rules}", dnsRules)
                             .Replace("{dns_final}", dnsFinal);

            string routeRules = isSite ? "" : Config.SaaSRuleParser.EmitSingBoxRouteRules(packagesSnapshot, proxyTag);
            // Inserted fragments carry their own leading comma, so an empty value leaves the
            // template's array or object valid; the same holds for the CN rule, rule_set and TUN
            // fragments.
            content = content.Replace("{rules}", string.IsNullOrEmpty(routeRules) ? "" : "," + routeRules)
                             .Replace("{route_final}", routeFinal);

            // 规则集（GEOIP/GEOSITE CN）
            string cnRouteRule = "";
            string ruleSetKv = "";
            if (GEOIP_CN_DIRECT)
            {
                // The CN rule sends traffic matching the geoip-cn and geosite-cn rule sets to
                // direct. Both sets are downloaded through the direct outbound from
                // portal_offical_asset plus "geo/".
                cnRouteRule = ",{ \"rule_set\": [\"geoip-cn\", \"geosite-cn\"], \"action\": \"route\", \"outbound\": \"direct\" }";
                // 规则集从官网 geo 路径取
                string geoRsUrl = portal_offical_asset + "geo/";
                ruleSetKv = ",\"rule_set\": [{ \"type\": \"remote\", \"tag\": \"geoip-cn\", \"format\": \"binary\", \"url\": \"" + geoRsUrl + "geoip-cn.srs\", \"download_detour\": \"direct\" },{ \"type\": \"remote\", \"tag\": \"geosite-cn\", \"format\": \"binary\", \"url\": \"" + geoRsUrl + "geosite-cn.srs\", \"download_detour\": \"direct\" }]";
            }
            content = content.Replace("{cn_route_rule}", cnRouteRule).Replace("{rule_set_kv}", ruleSetKv);

            // The controller port is fixed at 9090, the same address ApplyRateLimit calls.
            content = content.Replace("{clash_port}", "9090")
                             .Replace("{clash_secret}", "<CLASH_API_SECRET>");

            // TUN 入站：仅当 TunMode 时生成整段，否则清空
            string tunInbound = TunMode
                ? ",{ \"type\": \"tun\", \"tag\": \"tun-in\", \"interface_name\": \"WanFlow\", \"address\": [\"172.19.0.1/30\"], \"auto_route\": true, \"strict_route\": true, \"stack\": \"gvisor\" }"
                : "";

            // {dns_server} and {dns_local_server} both receive the local server address.
            // {bypass_rule} is emptied because LAN bypass is applied to the parsed JSON below.
            content = content.Replace("{dns_server}", dnsLocal)
                             .Replace("{dns_local_server}", dnsLocal)
                             .Replace("{dns_remote_server}", dnsRemote)
                             .Replace("{dns_remote_path}", dnsRemote_path)
                             .Replace("{proxy_tag}", proxyTag)
                             .Replace("{tun_inbound}", tunInbound)
                             .Replace("{listen_addr}", EnableProxy ? "0.0.0.0" : "127.0.0.1")
                             .Replace("{port}", ProxyPort)
                             .Replace("{bypass_rule}", "");

            // sing-box 日志：去掉 output 并启用日志
            Exception buildError = null;
            try
            {
                // Logging is forced on with output removed, and level "info" and timestamps are
                // added only when missing.
                var jo = JObject.Parse(content);
                var logObj = jo["log"] as JObject;
                if (logObj == null)
                {
                    logObj = new JObject();
                    jo["log"] = logObj;
                }
                logObj.Remove("output");
                logObj["disabled"] = false;
                if (logObj["level"] == null) logObj["level"] = "info";
                if (logObj["timestamp"] == null) logObj["timestamp"] = true;
                ApplyBypassLan(jo);
                // A mesh patch failure is held and thrown only after the rest of this block has
                // run, so ApplyBypassLan and the log changes are not skipped by it.
                try
                {
                    Mesh.MeshClient.Shared.PatchEdgeFlowConfiguration(
                        jo,
                        new[] { Mesh.MeshConfiguration.NetworkCidr(EdgeTunAddress) }
                    );
                }
                catch (Exception meshError)
                {
                    buildError = meshError;
                }
                content = jo.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception)
            {
                // If the text is not valid JSON, the unparsed content is returned without the log,
                // LAN-bypass and mesh changes, unless a mesh is active; then an explanatory
                // InvalidOperationException is thrown instead.
                if (Mesh.MeshClient.Shared.Active)
                {
                    buildError = new InvalidOperationException("当前边缘加速规则格式不支持组网，请单独连接组网或更新规则");
                }
            }
            if (buildError != null)
            {
                throw buildError;
            }
            return content;
        }

        /// <summary>
        /// 局域网绕过（BypassLan）：给 sing-box config 的 route.rules 头部插入/移除
        ///   { "ip_is_private": true, "action": "route", "outbound": "direct" }
        /// 规则须位于 sniff / hijack-dns 之后、用户规则之前。
        /// </summary>
        private static void ApplyBypassLan(JObject jo)
        {
            // Has no effect when there is no route object. Any error is swallowed, so the parsed
            // config is returned with whatever changes were made before the error.
            try
            {
                var route = jo["route"] as JObject;
                if (route == null) return;
                var rules = route["rules"] as JArray;
                if (rules == null)
                {
                    rules = new JArray();
                    route["rules"] = rules;
                }

                // 先移除任何已存在的 LAN 直连规则（幂等）
                for (int i = rules.Count - 1; i >= 0; i--)
                {
                    // Removal walks backward so RemoveAt does not shift entries not yet checked.
                    // Removing every rule with ip_is_private true first means repeated calls leave
                    // at most one LAN rule.
                    var r = rules[i] as JObject;
                    if (r == null) continue;
                    var v = r["ip_is_private"];
                    if (v != null && v.Type == JTokenType.Boolean && (bool)v)
                        rules.RemoveAt(i);
                }

                // With BypassLan off, the method only removes LAN rules.
                if (!BypassLan) return;

                // 插到 sniff / hijack-dns 之后
                int insertIdx = 0;
                // The insert point is just after the last sniff or hijack-dns rule, or 0 when
                // there is none. For example, [sniff, hijack-dns, userRule] gives index 2, so the
                // LAN rule lands before userRule.
                for (int i = 0; i < rules.Count; i++)
                {
                    var r = rules[i] as JObject;
                    if (r == null) continue;
                    string act = r["action"] != null ? r["action"].ToString() : "";
                    if (act == "sniff" || act == "hijack-dns") insertIdx = i + 1;
                }

                var lanRule = new JObject
                {
                    ["ip_is_private"] = true,
                    ["action"] = "route",
                    ["outbound"] = "direct"
                };
                rules.Insert(insertIdx, lanRule);
            }
            catch (Exception)
            {
                // 任何解析异常都吞掉，不破坏原 config
            }
        }

        /// <summary>
        /// Returns immediately; building and starting run on a thread-pool task, so action is
        /// invoked on a background thread and must not touch UI objects directly. Exceptions,
        /// including mesh errors thrown by BuildFlowConfig, are reported through action rather than
        /// thrown.
        /// </summary>
        public static void DoFlowConnection(Action<MsgBase> action, CancellationToken cancellationToken = default(CancellationToken))
        {
            Task.Run(async () =>
            {
                try
                {
                    // Cancellation is checked before and after building the config, but not while
                    // the core is starting.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        action(new MsgBase { State = MsgState.Error, Message = "连接已取消" });
                        return;
                    }
                    OV_Status = "开始连接";
                    string json = BuildFlowConfig();
                    if (cancellationToken.IsCancellationRequested)
                    {
                        action(new MsgBase { State = MsgState.Error, Message = "连接已取消" });
                        return;
                    }
                    if (string.IsNullOrEmpty(json))
                    {
                        string errmsg = GetLocalizedString("wf_flow_remote_config_failed");
                        OV_Status = errmsg;
                        action(new MsgBase { State = MsgState.Error, Message = errmsg });
                        return;
                    }
                    OV_Status = GetLocalizedString("Main_Status_Connecting");

                    // ===== 自研引擎启动链路 =====
                    var rc = await SingBoxCore.StartFromJsonAsync(json);
                    // AlreadyRunning is treated as success, so state flags, rate limit and system
                    // proxy are applied again.
                    if (rc == SingBoxCore.StartResult.Ok || rc == SingBoxCore.StartResult.AlreadyRunning)
                    {
                        SocksProcessRun = true;
                        ApplyRateLimit();
                        // Without a TUN inbound, the system proxy is enabled and
                        // _flowSystemProxyOn records that it was turned on here.
                        if (!FlowConfigHasTun())
                        {
                            EnableSystemProxy();
                            _flowSystemProxyOn = true;
                        }
                        action(new MsgBase { State = MsgState.Susuccess });
                        return;
                    }
                    // For any other result, the core's last error text is turned into a localized
                    // message.
                    string lastErr = SingBoxCore.LastError();
                    action(new MsgBase { State = MsgState.Error, Message = MapStartError(rc, lastErr) });
                }
                catch (Exception ex)
                {
                    action(new MsgBase { State = MsgState.Error, Message = ex.Message });
                }
            });
        }

        /// <summary>把启动返回码和错误信息翻译成用户能看懂的提示。</summary>
        private static string MapStartError(SingBoxCore.StartResult rc, string lastError)
        {
            // The checks run in order and the first match wins. For example, text containing both
            // "Access is denied" and "bind:" gives the administrator message, not the port
            // message. A null error string matches nothing, so only the result code can select a
            // specific message.
            string msg = lastError ?? "";
            Func<string, bool> has = s => msg.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

            if (rc == SingBoxCore.StartResult.Exception) return GetLocalizedString("wf_start_err_dll");
            if (rc == SingBoxCore.StartResult.Panic || has("panic:")) return GetLocalizedString("wf_start_err_panic");
            if (has("Access is denied") || has("FwpmEngine")) return GetLocalizedString("wf_start_err_admin");
            if (has("wintun.dll")) return GetLocalizedString("wf_start_err_driver");
            if (has("already exists")) return GetLocalizedString("wf_start_err_tun_conflict");
            if (has("being used")) return GetLocalizedString("wf_start_err_busy");
            if (has("bind:") || has("socket address")) return GetLocalizedString("wf_start_err_port");
            if (has("configure tun interface") || has("starting TUN interface") || has("tun[")) return GetLocalizedString("wf_start_err_tun");
            if (has("rule-set")) return GetLocalizedString("wf_start_err_ruleset");
            if (has("no such host") || has("deadline exceeded") || has("connectex")
                || has("TLS handshake") || has("dial tcp")) return GetLocalizedString("wf_start_err_network");
            // These two checks use ordinal matching on fixed text from the core's error messages.
            if (msg.IndexOf("解析配置失败", StringComparison.Ordinal) >= 0
                || msg.IndexOf("创建内核失败", StringComparison.Ordinal) >= 0) return GetLocalizedString("wf_start_err_config");
            return GetLocalizedString("wf_start_err_generic");
        }

        /// <summary>判断是否启用 TUN 入站（没有则走系统代理兜底）。</summary>
        private static bool FlowConfigHasTun()
        {
            // Reads the TunMode flag, the same flag BuildFlowConfig uses to emit the TUN inbound.
            // The answer matches the running config only if TunMode has not changed since the
            // build.
            return TunMode;
        }

        public static void ApplyRateLimit()
        {
            try
            {
                // Each limit is multiplied by 1000×1000 and divided by 8. For example, 8 gives
                // 1,000,000 bytes per second. Zero or negative limits become 0.
                long upBps = upload_limit > 0 ? upload_limit * 1000L * 1000L / 8L : 0L;
                long downBps = download_limit > 0 ? download_limit * 1000L * 1000L / 8L : 0L;
                // When both limits are 0 no request is sent; if only one is set, the other is sent
                // as 0.
                if (upBps <= 0 && downBps <= 0) return;
                string body = "{\"up_bytes_per_sec\":" + upBps + ",\"down_bytes_per_sec\":" + downBps + "}";
                var rc = new RestClient("http://127.0.0.1:9090/wanflow/ratelimit") { Proxy = null, Timeout = 5000 };
                var request = new RestRequest(Method.PATCH);
                request.AddHeader("Authorization", "Bearer <CLASH_API_SECRET>");
                request.AddParameter("application/json", body, ParameterType.RequestBody);
                // The response is not checked, and any exception is swallowed, so a failed limit
                // update gives no error to the caller.
                rc.Execute(request);
            }
            catch (Exception) { }
        }
    }
}
