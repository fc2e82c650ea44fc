/*
 * Keeps saved accounts and their per-account settings in one JSON file under the user's roaming
 * application data folder, ordered most recently used first. CredentialItem carries the values and
 * copies them into Service with ApplyToService. SaveCurrentUserCredential copies them back from
 * Service, and SaveUserCredential rewrites the file with that account first. The token is
 * encrypted through Service.Encrypt when serialized, and file reads and writes share one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyleNor.Mesh;
using Newtonsoft.Json;

namespace CyleNor.Functions
{
    /// <summary>一个已保存账号的凭据与个人设置。</summary>
    public class CredentialItem
    {
        public string Username = "";
        public string Password = "";
        /// <summary>登录令牌；写入文件时经 Service.Encrypt 加密。</summary>
        [JsonIgnore] public string Token = "";
        /// <summary>
        /// Serialized in place of Token under the "Token" key. An empty token is stored as an empty
        /// string, and a value for which Service.Decrypt returns null loads as an empty token.
        /// </summary>
        [JsonProperty("Token")]
        private string TokenEncrypted
        {
            get { return string.IsNullOrEmpty(Token) ? "" : Service.Encrypt(Token); }
            set { Token = string.IsNullOrEmpty(value) ? "" : (Service.Decrypt(value) ?? ""); }
        }
        public string Session = "";
        public string Uuid = "";
        public string InternalIP = "";
        public string DeviceName = "";
        public string Server = "";
        public string Rule_id = "";
        public string LogStatisticsEnabled = "";
        public bool AutoLogin;
        public string Lang = "";
        public bool TunMode;
        public bool RemoteDNS = true;
        public bool GEOIP_CN_DIRECT = true;
        public bool BypassLan = true;
        public bool CloseOnExit;
        public bool EnableProxy = true;
        public string ProxyPort = "8019";
        public string MeshExitDns = "";
        public bool MeshAcceptDns = true;
        public string DnsRemoteInput = "";
        public string DnsRemoteType = "";
        public string DnsLocalServer = "";
        public string DnsLocalType = "";
        /// <summary>
        /// Stamped by SaveUserCredential; LoadCredentials sorts on it, so the first item is the
        /// account saved last.
        /// </summary>
        public DateTime LastUsed;

        /// <summary>把保存的账号与设置写回 Service。</summary>
        public void ApplyToService()
        {
            Service.username = Username ?? "";
            Service.user_token = Token ?? "";
            // The type is Bearer only when a token was restored; an empty token leaves the type
            // empty too.
            Service.user_token_type = Service.user_token == "" ? "" : "Bearer";
            // An empty saved Uuid keeps the device id already in Service instead of clearing it.
            // Password, Session, InternalIP, DeviceName and AutoLogin are not written back here.
            if (!string.IsNullOrEmpty(Uuid)) Service.device_uuid = Uuid;
            Service.lc_select_server_id = Server ?? "";
            Service.lc_select_rule_id = Rule_id ?? "";
            Service.applang = Lang ?? "";
            Service.TunMode = TunMode;
            Service.RemoteDNS = RemoteDNS;
            Service.GEOIP_CN_DIRECT = GEOIP_CN_DIRECT;
            Service.BypassLan = BypassLan;
            Service.CloseOnExit = CloseOnExit;
            Service.EnableProxy = EnableProxy;
            // An empty saved port falls back to 8019, the same default a new CredentialItem has.
            Service.ProxyPort = string.IsNullOrEmpty(ProxyPort) ? "8019" : ProxyPort;
            Service.DnsRemoteInput = DnsRemoteInput ?? "";
            Service.DnsRemoteType = DnsRemoteType ?? "";
            Service.DnsLocalServer = DnsLocalServer ?? "";
            Service.DnsLocalType = DnsLocalType ?? "";
            MeshConfiguration.ExitDns = MeshExitDns ?? "";
            MeshConfiguration.AcceptDns = MeshAcceptDns;
        }
    }

    /// <summary>已保存账号的仓库：用户应用数据目录下的一个 JSON 文件，最近使用的在前。</summary>
    public static class CredentialStore
    {
        public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WanFlow", "credentials.json");
        private static readonly object Lock = new object();

        public static List<CredentialItem> LoadCredentials()
        {
            lock (Lock)
            {
                if (!File.Exists(FilePath)) return new List<CredentialItem>();
                // Parse and IO errors propagate to the caller; LoadLastUserCredential and
                // LoadUserCredential turn them into a blank item.
                var items = JsonConvert.DeserializeObject<List<CredentialItem>>(File.ReadAllText(FilePath)) ?? new List<CredentialItem>();
                return items.Where(i => i != null).OrderByDescending(i => i.LastUsed).ToList();
            }
        }

        public static CredentialItem LoadLastUserCredential()
        {
            try { return LoadCredentials().FirstOrDefault() ?? new CredentialItem(); }
            catch (Exception) { return new CredentialItem(); }
        }

        public static CredentialItem LoadUserCredential(string username)
        {
            try
            {
                return LoadCredentials().FirstOrDefault(i => string.Equals(i.Username, username, StringComparison.OrdinalIgnoreCase)) ?? new CredentialItem();
            }
            catch (Exception) { return new CredentialItem(); }
        }

        /// <summary>保存（或替换）一个账号，并把它记为最近使用。</summary>
        public static void SaveUserCredential(CredentialItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Username)) return;
            // LoadCredentials re-enters this lock on the same thread, which Monitor allows, so the
            // read and the rewrite happen as one step.
            lock (Lock)
            {
                List<CredentialItem> items;
                try { items = LoadCredentials(); } catch (Exception) { items = new List<CredentialItem>(); }
                // The username match ignores case, so saving "User1" replaces a stored "user1".
                // The new item then goes to the front with a fresh LastUsed.
                items.RemoveAll(i => string.Equals(i.Username, item.Username, StringComparison.OrdinalIgnoreCase));
                item.LastUsed = DateTime.Now;
                items.Insert(0, item);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(items, Formatting.Indented));
            }
        }

        /// <summary>把 Service 当前的账号与设置记入当前用户的凭据。</summary>
        public static void SaveCurrentUserCredential()
        {
            if (string.IsNullOrEmpty(Service.username)) return;
            // Starting from the stored item keeps fields that Service does not hold, such as
            // Password, AutoLogin and LogStatisticsEnabled. A blank item is used when the account
            // is new or the file cannot be read.
            CredentialItem item = LoadUserCredential(Service.username);
            item.Username = Service.username;
            item.Token = Service.user_token ?? "";
            item.Session = Service.app_session ?? "";
            item.Uuid = Service.device_uuid ?? "";
            item.InternalIP = Service.localIP ?? "";
            item.DeviceName = Environment.MachineName;
            item.Server = Service.lc_select_server_id ?? "";
            item.Rule_id = Service.lc_select_rule_id ?? "";
            item.Lang = Service.applang ?? "";
            item.TunMode = Service.TunMode;
            item.RemoteDNS = Service.RemoteDNS;
            item.GEOIP_CN_DIRECT = Service.GEOIP_CN_DIRECT;
            item.BypassLan = Service.BypassLan;
            item.CloseOnExit = Service.CloseOnExit;
            item.EnableProxy = Service.EnableProxy;
            item.ProxyPort = Service.ProxyPort;
            item.DnsRemoteInput = Service.DnsRemoteInput;
            item.DnsRemoteType = Service.DnsRemoteType;
            item.DnsLocalServer = Service.DnsLocalServer;
            item.DnsLocalType = Service.DnsLocalType;
            item.MeshExitDns = MeshConfiguration.ExitDns ?? "";
            item.MeshAcceptDns = MeshConfiguration.AcceptDns;
            SaveUserCredential(item);
        }

        public static List<string> GetSavedUsernames()
        {
            return LoadCredentials().Select(i => i.Username).ToList();
        }

        /// <summary>每项为 username|password|session|uuid|internal_ip|deviceName。</summary>
        public static List<string> GetSavedUserInfo()
        {
            // A null field becomes an empty segment between the separators, so positions stay
            // fixed.
            return LoadCredentials().Select(i => string.Join("|", i.Username, i.Password, i.Session, i.Uuid, i.InternalIP, i.DeviceName)).ToList();
        }
    }
}
