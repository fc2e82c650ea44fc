// Stand-in for the organisation's portal server that WanFlow's Service calls talk to.
// It is not the real portal: a small HttpListener program whose state lives in memory,
// seeded from seed.json beside it. Every answer is computed from that state and the request.
// Start: dotnet run --project stubs/Portal -- http://127.0.0.1:8090/
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WanFlow.Portal
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            var server = new PortalServer(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            server.Start(url);
            Console.WriteLine("portal stand-in listening on " + url);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public sealed class PortalServer
    {
        private readonly JObject state;
        private readonly object gate = new object();
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>(); // token -> account
        private readonly Dictionary<string, string> faceSessions = new Dictionary<string, string>(); // session -> account
        private readonly HashSet<string> faceVerified = new HashSet<string>(); // accounts whose face check passed
        private HttpListener listener;
        public string Url { get; private set; }

        public PortalServer(string seedPath)
        {
            state = JObject.Parse(File.ReadAllText(seedPath));
        }

        public void Start(string url)
        {
            Url = url.EndsWith("/") ? url : url + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private sealed class Fail : Exception
        {
            public readonly int Status;
            public Fail(int status, string message) : base(message) { Status = status; }
        }

        private void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            JObject reply;
            try
            {
                string path = ctx.Request.Url.AbsolutePath.Substring(new Uri(Url).AbsolutePath.Length).Trim('/');
                NameValueCollection form = ctx.Request.QueryString;
                if (ctx.Request.HttpMethod == "POST")
                {
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var merged = new NameValueCollection(form);
                    merged.Add(HttpUtility.ParseQueryString(body));
                    form = merged;
                }
                if (path == "app/update/WanFlowSetup.cmd")
                {
                    byte[] file = Encoding.UTF8.GetBytes((string)state["app"]["installer"]);
                    ctx.Response.ContentType = "application/octet-stream";
                    ctx.Response.ContentLength64 = file.Length;
                    ctx.Response.OutputStream.Write(file, 0, file.Length);
                    ctx.Response.Close();
                    return;
                }
                lock (gate) reply = Route(path, form, ctx.Request);
            }
            catch (Fail f)
            {
                status = f.Status;
                reply = new JObject { ["code"] = f.Status, ["success"] = false, ["message"] = f.Message };
            }
            catch (Exception ex)
            {
                status = 500;
                reply = new JObject { ["code"] = 500, ["success"] = false, ["message"] = ex.Message };
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        private static JObject Ok(JToken data) { return new JObject { ["code"] = 0, ["success"] = true, ["message"] = "ok", ["data"] = data }; }

        private JObject User(string account)
        {
            return state["users"].Children<JObject>().FirstOrDefault(u => (string)u["account"] == account);
        }

        /// <summary>Authorization 头可带或不带 "Bearer " 前缀。</summary>
        private static string Token(HttpListenerRequest request)
        {
            string header = (request.Headers["Authorization"] ?? "").Trim();
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) header = header.Substring(7).Trim();
            return header;
        }

        private JObject Authorize(HttpListenerRequest request)
        {
            string account;
            if (!tokens.TryGetValue(Token(request), out account)) throw new Fail(401, "登录已失效，请重新登录");
            return User(account);
        }

        private JArray Devices(JObject user)
        {
            if (user["devices"] == null) user["devices"] = new JArray();
            return (JArray)user["devices"];
        }

        /// <summary>登记或刷新本机设备；账号已达设备上限且是新设备时不添加，返回 false。</summary>
        private bool RegisterDevice(JObject user, string uuid, NameValueCollection form, HttpListenerRequest request)
        {
            JArray devices = Devices(user);
            JObject device = devices.Children<JObject>().FirstOrDefault(d => (string)d["uuid"] == uuid);
            int max = (int)user["max_devices"];
            if (device == null)
            {
                if (max > 0 && devices.Count >= max) return false;
                device = new JObject { ["uuid"] = uuid };
                devices.Add(device);
            }
            device["name"] = form["device_name"] ?? "";
            device["os"] = form["os"] ?? (string)device["os"] ?? "";
            device["ip"] = request.RemoteEndPoint.Address.ToString();
            device["status"] = "active";
            return true;
        }

        private static string Need(NameValueCollection form, string key)
        {
            string v = form[key];
            if (string.IsNullOrWhiteSpace(v)) throw new Fail(400, "缺少参数 " + key);
            return v;
        }

        private JObject Route(string path, NameValueCollection form, HttpListenerRequest request)
        {
            switch (path)
            {
                case "app/ip":
                    return Ok(new JObject { ["ip"] = request.RemoteEndPoint.Address.ToString() });
                case "app/info":
                    {
                        var app = (JObject)state["app"];
                        return Ok(new JObject { ["version"] = app["version"], ["tos_url"] = app["tos_url"], ["privacy_url"] = app["privacy_url"], ["download_url"] = Url + "app/update/WanFlowSetup.cmd" });
                    }
                case "app/login":
                    {
                        JObject user = User(Need(form, "account"));
                        if (user == null || (string)user["password"] != form["password"]) throw new Fail(401, "账号或密码错误");
                        RegisterDevice(user, Need(form, "uuid"), form, request);
                        string token = Guid.NewGuid().ToString("N");
                        tokens[token] = (string)user["account"];
                        JObject profile = Profile(user);
                        profile["token"] = token;
                        profile["token_type"] = "Bearer";
                        return Ok(profile);
                    }
                case "app/status/log":
                    {
                        Need(form, "status");
                        JArray log = (JArray)(state["status_log"] ?? (state["status_log"] = new JArray()));
                        var entry = new JObject();
                        foreach (string key in form.AllKeys) entry[key] = form[key];
                        log.Add(entry);
                        return new JObject { ["success"] = true, ["message"] = "ok" };
                    }
            }

            JObject me = Authorize(request);
            switch (path)
            {
                case "app/user/info":
                    return Ok(Profile(me));
                case "app/logout":
                    tokens.Remove(Token(request));
                    return Ok(new JObject());
                case "app/device/check":
                    {
                        string uuid = Need(form, "uuid");
                        if (!RegisterDevice(me, uuid, form, request)) throw new Fail(403, "登录设备已达上限（" + me["max_devices"] + " 台），请先注销其他设备");
                        return Ok(new JObject { ["uuid"] = uuid });
                    }
                case "app/device/logout":
                    {
                        string uuid = Need(form, "uuid");
                        JArray devices = Devices(me);
                        JObject device = devices.Children<JObject>().FirstOrDefault(d => (string)d["uuid"] == uuid || (string)me["uid"] + "_" + (string)d["uuid"] == uuid);
                        if (device == null) throw new Fail(404, "设备不存在或已注销");
                        device.Remove();
                        return Ok(new JObject());
                    }
                case "app/devices":
                    {
                        string self = form["uuid"] ?? "";
                        return Ok(new JArray(Devices(me).Children<JObject>().Select(d => new JObject
                        {
                            ["uuid"] = (string)me["uid"] + "_" + (string)d["uuid"], ["name"] = d["name"], ["os"] = d["os"], ["ip"] = d["ip"],
                            ["status"] = d["status"], ["is_self"] = (string)d["uuid"] == self
                        })));
                    }
                case "app/nodes":
                    return Ok(new JArray(Nodes(me).Select(n => NodeSummary(me, n))));
                case "app/node/info":
                    {
                        string id = Need(form, "id");
                        JObject node = Nodes(me).FirstOrDefault(n => (string)n["id"] == id);
                        if (node == null) throw new Fail(404, "线路不存在或未开通");
                        JObject service = Services(me).FirstOrDefault(s => (string)s["id"] == form["saas_id"]) ?? Services(me).First(s => ((JArray)node["services"]).Any(x => (string)x == (string)s["id"]));
                        var info = (JObject)node["connection"].DeepClone();
                        info["saas_app_match"] = service["app_match"];
                        info["upload_limit"] = service["bandwidth"];
                        info["download_limit"] = service["bandwidth"];
                        return Ok(info);
                    }
                case "app/rules":
                    {
                        JObject service = Services(me).FirstOrDefault(s => (string)s["id"] == form["saas_id"]);
                        if (service == null) throw new Fail(404, "服务不存在或未开通");
                        bool ruleOnly = (int)service["rule_only"] == 1;
                        return Ok(new JObject
                        {
                            ["rule_only"] = ruleOnly ? 1 : 0,
                            ["rules"] = ruleOnly ? new JArray() : state["rules"].DeepClone(),
                            ["packages"] = ruleOnly ? new JArray(((JArray)service["packages"]).Select(id => new JObject { ["id"] = id })) : new JArray()
                        });
                    }
                case "app/rules/package":
                    {
                        string id = Need(form, "id");
                        JObject package = state["packages"].Children<JObject>().FirstOrDefault(p => (string)p["id"] == id);
                        if (package == null) throw new Fail(404, "规则组不存在");
                        return Ok(package.DeepClone());
                    }
                case "app/site/rule":
                    return Ok(state["site_rule"].DeepClone());
                case "app/dashboard":
                    {
                        if (!string.Equals((string)me["role"], "admin", StringComparison.OrdinalIgnoreCase)) throw new Fail(403, "仅管理员可查看");
                        var users = state["users"].Children<JObject>().ToList();
                        return Ok(new JObject
                        {
                            ["cpe_count"] = users.Sum(u => Devices(u).Count).ToString(),
                            ["user_count"] = users.Count.ToString(),
                            ["order_count"] = state["services"].Count().ToString(),
                            ["bandwidth_count"] = state["services"].Sum(s => (int)s["bandwidth"]).ToString(),
                            ["company"] = state["organization"]["name"],
                            ["organization_is_verified"] = state["organization"]["verified"]
                        });
                    }
                case "app/face/session":
                    {
                        string session = Guid.NewGuid().ToString("N");
                        faceSessions[session] = (string)me["account"];
                        return Ok(new JObject { ["session"] = session, ["url"] = Url + "face/" + session });
                    }
                case "app/face/result":
                    {
                        string account;
                        if (!faceSessions.TryGetValue(Need(form, "session"), out account) || account != (string)me["account"]) throw new Fail(404, "验证会话不存在");
                        bool verified = (bool)me["face_verified"];
                        if (verified) faceVerified.Add((string)me["account"]);
                        return Ok(new JObject { ["verified"] = verified, ["reason"] = verified ? "" : "人脸验证未通过，请重新验证" });
                    }
                case "app/mesh/list":
                    {
                        string uuid = form["uuid"] ?? "";
                        return Ok(new JArray(state["meshes"].Children<JObject>().Where(m => ((JArray)me["meshes"]).Any(x => (long)x == (long)m["order_id"])).Select(m => MeshView(m, uuid))));
                    }
                case "app/mesh/enroll":
                    {
                        long order = long.Parse(Need(form, "order_id"));
                        string uuid = Need(form, "uuid");
                        JObject mesh = state["meshes"].Children<JObject>().FirstOrDefault(m => (long)m["order_id"] == order && ((JArray)me["meshes"]).Any(x => (long)x == order));
                        if (mesh == null) throw new Fail(404, "组网服务不存在或未开通");
                        JObject members = (JObject)(mesh["members"] ?? (mesh["members"] = new JObject()));
                        if (members[uuid] == null) members[uuid] = "100.64.0." + (members.Count + 2);
                        return Ok(new JObject { ["auth_key"] = "key-" + Guid.NewGuid().ToString("N"), ["mesh_ip"] = members[uuid] });
                    }
            }
            throw new Fail(404, "接口不存在：" + path);
        }

        private JObject Profile(JObject user)
        {
            JObject org = (JObject)state["organization"];
            return new JObject
            {
                ["uid"] = user["uid"], ["user_name"] = user["user_name"], ["phone"] = user["phone"], ["email"] = user["email"],
                ["role"] = user["role"], ["company"] = org["name"], ["organization_is_verified"] = org["verified"],
                ["max_devices"] = user["max_devices"], ["face_verified"] = faceVerified.Contains((string)user["account"]),
                ["upload_limit"] = user["upload_limit"], ["download_limit"] = user["download_limit"],
                ["account_upload_mbps"] = user["account_upload_mbps"], ["account_download_mbps"] = user["account_download_mbps"],
                ["sales"] = org["sales"], ["tos_url"] = state["app"]["tos_url"], ["privacy_url"] = state["app"]["privacy_url"],
                ["log_upload"] = user["log_upload"]
            };
        }

        private IEnumerable<JObject> Services(JObject user)
        {
            return state["services"].Children<JObject>().Where(s => ((JArray)user["services"]).Any(x => (string)x == (string)s["id"]));
        }

        private IEnumerable<JObject> Nodes(JObject user)
        {
            var ids = new HashSet<string>(Services(user).Select(s => (string)s["id"]));
            return state["nodes"].Children<JObject>().Where(n => ((JArray)n["services"]).Any(x => ids.Contains((string)x)));
        }

        private JObject NodeSummary(JObject user, JObject node)
        {
            var services = Services(user).Where(s => ((JArray)node["services"]).Any(x => (string)x == (string)s["id"])).ToList();
            return new JObject
            {
                ["id"] = node["id"], ["name"] = node["name"], ["location"] = node["location"], ["info"] = node["info"],
                ["of_type"] = node["connection"]["of_type"],
                ["saas_ids"] = new JArray(services.Select(s => s["id"])), ["saas_nicknames"] = new JArray(services.Select(s => s["nickname"])),
                ["plan_names"] = new JArray(services.Select(s => s["plan_name"])), ["plan_bandwidths"] = new JArray(services.Select(s => ((int)s["bandwidth"]).ToString()))
            };
        }

        private static JObject MeshView(JObject mesh, string uuid)
        {
            var view = (JObject)mesh.DeepClone();
            JToken address = mesh["members"]?[uuid];
            view.Remove("members");
            view["enrolled"] = address != null;
            view["mesh_ip"] = address;
            return view;
        }
    }
}
