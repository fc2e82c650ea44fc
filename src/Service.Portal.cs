/*
 * Wraps the organization portal's HTTP API for the app. Each public method runs on a worker thread
 * through PortalTask, calls PortalData to fetch the reply's data node, writes results into
 * Service's static fields, and reports once through a MsgBase callback. Callbacks arrive on a
 * thread-pool thread, which is why UI callers marshal them to the dispatcher. Portal errors,
 * unreachable servers and any exception in the work become an Error result carrying a readable
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyleNor.UI;
using Newtonsoft.Json.Linq;

namespace CyleNor
{
    /// <summary>组织门户接口：登录、设备、节点、规则、组织信息与应用信息。本文件不引用任何 WPF 类型。</summary>
    public static partial class Service
    {
        /// <summary>在后台线程执行 work，并且只回调一次：成功或带可读提示的错误。</summary>
        private static void PortalTask(Action<MsgBase> callback, Action work)
        {
            // The callback runs on the worker thread after the work has finished or failed.
            Task.Run(() =>
            {
                MsgBase result;
                try
                {
                    work();
                    result = new MsgBase { State = MsgState.Susuccess };
                }
                catch (Exception ex)
                {
                    // An OperationCanceledException from GetNodeinfo also lands here, so
                    // cancellation reaches the caller as an Error.
                    result = new MsgBase { State = MsgState.Error, Message = ex.Message };
                }
                callback?.Invoke(result);
            });
        }

        /// <summary>
        /// 调用门户接口并取出 {"data": …}；form 为 null 时用 GET。
        /// 门户的错误提示原样抛出，连不上时给出可读的提示。
        /// </summary>
        private static JToken PortalData(string path, Dictionary<string, string> form = null)
        {
            return PortalReplyData(form == null ? RestGETOffical(portal_offical + path, "") : RestPOSTOffical(portal_offical + path, form));
        }

        /// <summary>取出门户响应正文中的 data；空正文、无法解析或门户报错时抛出可读的提示。</summary>
        internal static JToken PortalReplyData(string body)
        {
            if (string.IsNullOrEmpty(body)) throw new InvalidOperationException(WFText.T("无法连接服务器，请检查网络后重试"));
            JObject reply;
            try { reply = JObject.Parse(body); }
            catch (Exception) { throw new InvalidOperationException(WFText.T("服务器响应异常，请稍后重试")); }
            JToken code = reply["code"];
            // Data must be present and non-null, and an integer code other than zero fails even
            // when data is present. For example, {"code":0,"data":{}} returns {}, while
            // {"code":2,"message":"m","data":{}} throws "m". A missing or non-integer code is not
            // checked.
            if (reply["data"] == null || reply["data"].Type == JTokenType.Null || (code != null && code.Type == JTokenType.Integer && (int)code != 0))
                throw new InvalidOperationException((string)reply["message"] ?? WFText.T("服务器响应异常，请稍后重试"));
            return reply["data"];
        }

        /// <summary>
        /// Escapes a value for a query string; null is sent as an empty value.
        /// </summary>
        private static string Query(string value) { return Uri.EscapeDataString(value ?? ""); }

        private static void ApplyProfile(JToken data)
        {
            // Every profile field is reset from the reply: missing strings become empty and
            // missing numbers become 0. The two account Mbps values stay null when absent, and the
            // terms and privacy links keep their previous values.
            uid = (string)data["uid"] ?? "";
            user_name = (string)data["user_name"] ?? "";
            phone = (string)data["phone"] ?? "";
            email = (string)data["email"] ?? "";
            company = (string)data["company"] ?? "";
            user_role = (string)data["role"] ?? "";
            organization_is_verified = (int?)data["organization_is_verified"] ?? 0;
            user_max_count = (int?)data["max_devices"] ?? 0;
            FaceVerified = (bool?)data["face_verified"] ?? false;
            upload_limit = (int?)data["upload_limit"] ?? 0;
            download_limit = (int?)data["download_limit"] ?? 0;
            accountUploadMbps = (int?)data["account_upload_mbps"];
            accountDownloadMbps = (int?)data["account_download_mbps"];
            JToken sales = data["sales"];
            sales_nickname = (string)sales?["nickname"] ?? "";
            sales_profile_phone = (string)sales?["phone"] ?? "";
            sales_profile_email = (string)sales?["email"] ?? "";
            sales_qrcode = (string)sales?["qrcode"] ?? "";
            tos_url = (string)data["tos_url"] ?? tos_url;
            privacy_url = (string)data["privacy_url"] ?? privacy_url;
            // Log upload is enabled only for an explicit true; a missing flag disables it.
            if ((bool?)data["log_upload"] == true) EnableLogUpload(); else DisableLogUpload();
            OnNameChanged();
        }

        /// <summary>账号密码登录：取得令牌与个人资料。</summary>
        public static void UserLogin(Action<MsgBase> callback, string account, string password)
        {
            PortalTask(callback, () =>
            {
                // The token is cleared before the request so a failed login leaves no previous
                // token. The username is set only once the portal accepts, and a reply without
                // token_type defaults to Bearer.
                user_token = "";
                JToken data = PortalData("app/login", new Dictionary<string, string>
                {
                    { "account", account }, { "password", password }, { "uuid", device_uuid }, { "device_name", Environment.MachineName }
                });
                username = account;
                user_token = (string)data["token"] ?? "";
                user_token_type = (string)data["token_type"] ?? "Bearer";
                ApplyProfile(data);
            });
        }

        /// <summary>用已保存的令牌刷新个人资料（自动登录）。</summary>
        public static void GetUserInfo(Action<MsgBase> callback)
        {
            PortalTask(callback, () => ApplyProfile(PortalData("app/user/info")));
        }

        /// <summary>登记或校验本机设备；超过设备上限时门户拒绝。</summary>
        public static void UserAppDeviceCheck(Action<MsgBase> callback)
        {
            PortalTask(callback, () => PortalData("app/device/check", new Dictionary<string, string>
            {
                { "uuid", device_uuid }, { "device_name", Environment.MachineName }, { "os", Environment.OSVersion.VersionString }
            }));
        }

        /// <summary>注销 uuid 指定的设备。</summary>
        public static void UserAppDeviceLogout(Action<MsgBase> callback, string uuid)
        {
            PortalTask(callback, () => PortalData("app/device/logout", new Dictionary<string, string> { { "uuid", uuid } }));
        }

        /// <summary>结束门户会话，令牌随之失效。</summary>
        public static void UserLogout(Action<MsgBase> callback)
        {
            PortalTask(callback, () => PortalData("app/logout", new Dictionary<string, string>()));
        }

        public static void GetDevicesList(Action<MsgBase> callback)
        {
            PortalTask(callback, () =>
            {
                JToken data = PortalData("app/devices?uuid=" + Query(device_uuid));
                DevicesList = data.Select(d => new DevicesClass
                {
                    UUID = (string)d["uuid"], Name = (string)d["name"], OS = (string)d["os"], IP = (string)d["ip"],
                    Status = (string)d["status"], IsSelf = (bool?)d["is_self"] ?? false
                }).ToList();
            });
        }

        private static List<string> Strings(JToken token)
        {
            // A missing node gives an empty list, and null items become empty strings, so each
            // list keeps one entry per array element.
            return token == null ? new List<string>() : token.Select(t => (string)t ?? "").ToList();
        }

        /// <summary>刷新节点列表；失败时保留原列表。</summary>
        public static void GetNodeList(Action<MsgBase> callback)
        {
            PortalTask(callback, () =>
            {
                JToken data = PortalData("app/nodes");
                // VpnList is replaced only after the whole reply has been read, so a failure
                // leaves the old list. The first service of each node becomes its default
                // selection.
                VpnList = data.Select(n =>
                {
                    var node = new VPNClass
                    {
                        Id = (string)n["id"], Name = (string)n["name"], Location = (string)n["location"], Info = (string)n["info"],
                        Of_type = (string)n["of_type"], SaasIds = Strings(n["saas_ids"]), SaasNicknames = Strings(n["saas_nicknames"]),
                        PlanNames = Strings(n["plan_names"]), PlanBandwidths = Strings(n["plan_bandwidths"])
                    };
                    node.Saas_Id = node.SaasIds.FirstOrDefault() ?? "";
                    node.Plan_Name = node.PlanNames.FirstOrDefault() ?? "";
                    node.Plan_Bandwidth = node.PlanBandwidths.FirstOrDefault() ?? "";
                    return node;
                }).ToList();
            });
        }

        /// <summary>取所选线路的连接参数与套餐限速。</summary>
        public static void GetNodeinfo(Action<MsgBase> callback, CancellationToken cancellationToken)
        {
            PortalTask(callback, () =>
            {
                // SelectVPN is read once and that node object is filled in place, so other
                // references to it see the new parameters.
                VPNClass node = SelectVPN;
                JToken d = PortalData("app/node/info?id=" + Query(node.Id) + "&saas_id=" + Query(node.Saas_Id));
                // Checked after the request but before any field is written, so a cancelled fetch
                // leaves the node and the limits unchanged.
                cancellationToken.ThrowIfCancellationRequested();
                node.Of_type = (string)d["of_type"] ?? ""; node.Of_server = (string)d["of_server"] ?? ""; node.Of_port = (string)d["of_port"] ?? "";
                node.Of_password = (string)d["of_password"] ?? ""; node.Of_username = (string)d["of_username"] ?? "";
                node.Of_cipher = (string)d["of_cipher"] ?? ""; node.Of_udp = (string)d["of_udp"] ?? "0";
                node.Of_pop_public_protocol = (string)d["of_pop_public_protocol"] ?? ""; node.Of_pop_public_ip = (string)d["of_pop_public_ip"] ?? "";
                node.Of_pop_public_port = (string)d["of_pop_public_port"] ?? ""; node.Of_pop_public_username = (string)d["of_pop_public_username"] ?? "";
                node.Of_pop_public_password = (string)d["of_pop_public_password"] ?? "";
                node.Of_IfChain = (bool?)d["of_ifchain"] ?? false;
                node.Saas_App_Match = (string)d["saas_app_match"] ?? "0";
                upload_limit = (int?)d["upload_limit"] ?? 0;
                download_limit = (int?)d["download_limit"] ?? 0;
            });
        }

        /// <summary>
        /// 取所选服务的规则：模板模式填 RuleList；仅规则模式逐个下载规则组到 SaaSRulePackageList，并报告进度。
        /// </summary>
        public static void GetRuleList(Action<MsgBase> callback)
        {
            // isLoadingRule is set on the calling thread. The wrapped callback clears it before
            // the caller's callback runs, on success and failure alike.
            isLoadingRule = true;
            PortalTask(msg => { isLoadingRule = false; callback?.Invoke(msg); }, () =>
            {
                JToken data = PortalData("app/rules?saas_id=" + Query(SelectVPN.Saas_Id));
                saas_rule_only = (int?)data["rule_only"] ?? 0;
                // A rule_only value of 1 selects rule-package mode; any other value, including a
                // missing one, means template mode.
                if (saas_rule_only != 1)
                {
                    RuleList = data["rules"].Select(r => new RuleClass
                    {
                        Id = (string)r["id"], Name = (string)r["name"], Content = (string)r["content"], ContentFlow = (string)r["content_flow"]
                    }).ToList();
                    // 模板模式不使用规则组，清掉上一个服务留下的规则组
                    lock (_saasRulePackageListLock) SaaSRulePackageList = new List<Config.SaaSRulePackage>();
                    return;
                }
                // Progress is saasRuleDone out of saasRuleTotal. Packages download one at a time,
                // and the list is published only when all succeed. With three ids and the second
                // failing, saasRuleDone stays at 1, the previous package list remains and the
                // callback reports Error. RuleList is not touched in this mode.
                List<string> ids = data["packages"].Select(p => (string)p["id"]).ToList();
                saasRuleDone = 0;
                saasRuleTotal = ids.Count;
                SaasRulesLoading = true;
                try
                {
                    var packages = new List<Config.SaaSRulePackage>();
                    foreach (string id in ids)
                    {
                        packages.Add(PortalData("app/rules/package?id=" + Query(id)).ToObject<Config.SaaSRulePackage>());
                        saasRuleDone++;
                    }
                    lock (_saasRulePackageListLock) SaaSRulePackageList = packages;
                }
                finally
                {
                    // Cleared in finally so a failed download does not leave the loading flag set.
                    SaasRulesLoading = false;
                }
            });
        }

        /// <summary>取企业站点规则模板（YAML 与 JSON 两种内核）。</summary>
        public static void GetSiteRule(Action<MsgBase> callback)
        {
            PortalTask(callback, () =>
            {
                JToken data = PortalData("app/site/rule");
                // Missing fields store empty strings, overwriting any earlier site template.
                Config.SockConfig.sock_content_site_remote = (string)data["content"] ?? "";
                Config.FlowConfig.flow_content_site_remote = (string)data["content_flow"] ?? "";
            });
        }

        public static void GetDashboardInfo(Action<MsgBase> callback)
        {
            PortalTask(callback, () =>
            {
                JToken data = PortalData("app/dashboard");
                dashboard_cpe_count = (string)data["cpe_count"] ?? "";
                dashboard_user_count = (string)data["user_count"] ?? "";
                dashboard_order_count = (string)data["order_count"] ?? "";
                dashboard_bandwidth_count = (string)data["bandwidth_count"] ?? "";
                // Company and verification status keep their current values when absent, while the
                // four counts are kept as strings and become empty.
                company = (string)data["company"] ?? company;
                organization_is_verified = (int?)data["organization_is_verified"] ?? organization_is_verified;
                OnNameChanged();
            });
        }

        public static void GetAppInfo(Action<MsgBase> callback)
        {
            PortalTask(callback, () =>
            {
                JToken data = PortalData("app/info");
                remote_version = (string)data["version"] ?? "";
                // Unlike ApplyProfile, missing links here overwrite earlier values with empty
                // strings.
                tos_url = (string)data["tos_url"] ?? "";
                privacy_url = (string)data["privacy_url"] ?? "";
                download_url = (string)data["download_url"] ?? "";
            });
        }

        /// <summary>人脸验证：开启一次验证会话，返回待用户完成的验证页地址。</summary>
        public static void StartFaceVerify(Action<MsgBase> callback)
        {
            string url = "";
            // url is a local shared by both lambdas; on success the wrapper moves it into Message,
            // which CheckBeforeConnect renders as the QR code. The session id is kept for
            // CheckFaceVerify, and a new start replaces it.
            PortalTask(msg => { if (msg.State == MsgState.Susuccess) msg.Message = url; callback?.Invoke(msg); }, () =>
            {
                JToken data = PortalData("app/face/session", new Dictionary<string, string>());
                faceSession = (string)data["session"] ?? "";
                url = (string)data["url"] ?? "";
            });
        }

        private static string faceSession = "";

        /// <summary>向门户查询本次人脸验证的结果；通过时设置 FaceVerified。</summary>
        public static void CheckFaceVerify(Action<MsgBase> callback)
        {
            PortalTask(callback, () =>
            {
                JToken data = PortalData("app/face/result?session=" + Query(faceSession));
                // Only an explicit true passes; false or a missing flag fails with the portal's
                // reason or a default message. FaceVerified is set only on a pass.
                if ((bool?)data["verified"] != true) throw new InvalidOperationException((string)data["reason"] ?? WFText.T("人脸验证未通过，请重新验证"));
                FaceVerified = true;
            });
        }

        /// <summary>POST 表单，把响应正文（失败时为空串）交给 onBody。</summary>
        public static void RestPOSTAsync(string url, Dictionary<string, string> form, Action<string> onBody)
        {
            Task.Run(() =>
            {
                string body = "";
                // Request errors become an empty body and exceptions from onBody are swallowed.
                // This method never reports an error, and it calls onBody once when one is given.
                try { body = RestPOSTOffical(url, form) ?? ""; } catch (Exception) { }
                try { onBody?.Invoke(body); } catch (Exception) { }
            });
        }
    }
}
