using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace CyleNor
{
    /// <summary>
    /// Service 的共享状态：会话与账号资料、设置、连接状态、日志上传队列与系统代理。
    /// 本文件不引用任何 WPF 类型。
    /// </summary>
    public static partial class Service
    {
        // ---- 会话与账号资料 ----
        public static string uid = "";
        public static string username = "";
        public static string user_token = "";
        public static string user_token_type = "";
        /// <summary>
        /// The id is loaded when the type initialises, before any portal call can use it.
        /// </summary>
        public static string device_uuid = LoadDeviceUuid();
        public static string app_session = "";
        public static string user_name = "";
        public static string phone = "";
        public static string email = "";
        public static string company = "";
        public static string user_role = "";
        public static int organization_is_verified;
        public static int user_max_count;
        public static bool FaceVerified;
        public static int upload_limit;
        public static int download_limit;
        public static int? accountUploadMbps;
        public static int? accountDownloadMbps;
        public static string sales_nickname = "";
        public static string sales_profile_phone = "";
        public static string sales_profile_email = "";
        public static string sales_qrcode = "";
        public static string dashboard_cpe_count = "";
        public static string dashboard_user_count = "";
        public static string dashboard_order_count = "";
        public static string dashboard_bandwidth_count = "";
        public static string tos_url = "";
        public static string privacy_url = "";
        public static string remote_version = "";
        /// <summary>新版本安装包的下载地址（GetAppInfo 填写）。</summary>
        public static string download_url = "";
        public static string appname = "WanFlow";
        public static string CurrentConnectionStatus = "";

        /// <summary>显示名称或组织资料变化时触发。</summary>
        public static event EventHandler NameChanged;
        private static void OnNameChanged() { NameChanged?.Invoke(null, EventArgs.Empty); }

        // ---- 节点、规则与设备 ----
        public static List<VPNClass> VpnList = new List<VPNClass>();
        public static VPNClass SelectVPN = new VPNClass();
        public static List<RuleClass> RuleList = new List<RuleClass>();
        public static RuleClass SelectRule = new RuleClass();
        public static List<DevicesClass> DevicesList = new List<DevicesClass>();
        public static DevicesClass SelectDevices = new DevicesClass();
        public static List<Config.SaaSRulePackage> SaaSRulePackageList = new List<Config.SaaSRulePackage>();
        private static readonly object _saasRulePackageListLock = new object();
        public static int saas_rule_only;
        public static bool SaasRulesLoading;
        public static bool isLoadingRule;
        private static int saasRuleDone, saasRuleTotal;

        public static void GetSaasRuleProgress(out int done, out int total)
        {
            done = saasRuleDone;
            total = saasRuleTotal;
        }

        public static class SessionKeyGenerator
        {
            /// <summary>每次连接一个新的会话标识（32 位十六进制）。</summary>
            public static string GenerateSessionKey()
            {
                byte[] bytes = new byte[16];
                // Sixteen random bytes give 32 hex characters; for example, byte 0x0A becomes
                // "0a".
                RandomNumberGenerator.Fill(bytes);
                return string.Concat(bytes.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>本机设备标识：首次生成后保存在用户应用数据目录。</summary>
        private static string LoadDeviceUuid()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WanFlow", "device.id");
                if (File.Exists(path))
                {
                    string saved = File.ReadAllText(path).Trim();
                    // An empty or whitespace-only file counts as missing and is overwritten with a
                    // new id.
                    if (saved.Length > 0) return saved;
                }
                string id = Guid.NewGuid().ToString();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, id);
                return id;
            }
            catch (Exception)
            {
                // When the file cannot be read or written, each run gets a fresh id, so the portal
                // sees a new device every launch.
                return Guid.NewGuid().ToString();
            }
        }

        // ---- 设置 ----
        public static string strFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WanFlow.ini");
        /// <summary>
        /// The INI section is the file name without extension, "WanFlow".
        /// </summary>
        public static string strSec = Path.GetFileNameWithoutExtension(strFilePath);

        [DllImport("kernel32")]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32.dll")]
        public static extern bool AttachConsole(int dwProcessId);
        [DllImport("kernel32.dll")]
        public static extern bool GenerateConsoleCtrlEvent(int dwCtrlEvent, int dwProcessGroupId);
        [DllImport("kernel32.dll")]
        public static extern bool SetConsoleCtrlHandler(IntPtr handlerRoutine, bool add);

        public static bool EnableProxy = true;
        public static bool CloseOnExit;
        public static string ProxyPort = "8019";
        public static string forceDNS = "";
        public static string originDNS1 = "";
        public static string originDNS2 = "";
        public static string lc_select_server_id = "";
        public static string lc_select_rule_id = "";
        public static string applang = "";
        public static bool SmartAccl = true;
        public static bool RemoteDNS = true;
        public static bool GEOIP_CN_DIRECT = true;
        public static bool TunMode;
        public static bool BypassLan = true;
        public static bool UseSingBox = true;
        public static bool is64BitOS = Environment.Is64BitOperatingSystem;
        public static string DnsRemoteInput = "";
        public static string DnsRemoteType = "";
        public static string DnsLocalServer = "";
        public static string DnsLocalType = "";
        public static string EnableCustomDNS = "0";
        public static string CustomDNSIP = "";
        /// <summary>
        /// A /30 covers four addresses, .0 to .3.
        /// </summary>
        public static string EdgeTunAddress = "172.19.0.1/30";
        public static string DNS_REMOTE_DEFAULT = "1.1.1.1";

        /// <summary>组织门户地址（设置项 portal），默认指向本机的门户替身。</summary>
        public static string portal_offical = "http://127.0.0.1:8090/";
        public static string portal_offical_asset => portal_offical + "asset/";
        public static string STATUS_LOG_API => portal_offical + "app/status/log";

        /// <summary>读取 INI 中的 portal 设置；未设置时保留默认地址。</summary>
        public static void ReadPortalSetting()
        {
            string portal = ContentValue(strSec, "portal").Trim();
            // The trailing slash is added so that paths like "app/login" join as a subpath.
            if (portal.Length > 0) portal_offical = portal.EndsWith("/") ? portal : portal + "/";
        }

        // 本机网卡信息（设置页检测）
        public static string localGateway = "";
        public static string localAdapterGUID = "";
        public static string localAdapterID = "";
        public static string localIP = "";
        public static string localDNS1 = "";
        public static string localDNS2 = "";
        public static bool IsDhcpEnabled = true;

        // ---- 连接状态 ----
        public static System.Diagnostics.Process SockProcess = new System.Diagnostics.Process();
        public static bool SocksProcessRun;
        public static bool ifConnect;
        public static string OV_Status = "";
        public static bool ifOutPut;
        public static string sockConnectError = "";
        public static readonly object ConnectionLifecycleLock = new object();
        private static bool _flowSystemProxyOn;
        public static System.Timers.Timer timer_check = new System.Timers.Timer(1000);
        public static bool if_timer_check_init;
        public static int timeCount;
        public static string Mode = "5";
        public static string filePath = "";
        public static long traffic_up, traffic_down, traffic_up_delta, traffic_down_delta;
        public static long last_traffic_up, last_traffic_down, default_traffic_up, default_traffic_down;

        // ---- 运行日志上传队列 ----
        private static readonly List<LogEntry> PendingLogs = new List<LogEntry>();
        private static readonly HashSet<string> UploadedLogHashes = new HashSet<string>();
        private static readonly object LogUploadLock = new object();
        private const int MAX_PENDING_LOGS = 1000;
        private static readonly TimeSpan LogExpiry = TimeSpan.FromHours(1);
        public static bool IsLogUploadEnabled;
        private static Timer logRetryTimer;

        public static void ClearPendingLogs()
        {
            lock (LogUploadLock)
            {
                PendingLogs.Clear();
                UploadedLogHashes.Clear();
            }
        }

        /// <summary>丢弃超过一小时仍未上传的条目。</summary>
        private static void CleanExpiredLogs()
        {
            DateTime limit = DateTime.UtcNow - LogExpiry;
            // CreatedAt is compared with UtcNow, so entries must store UTC times.
            PendingLogs.RemoveAll(e => e.CreatedAt < limit);
        }

        /// <summary>队列超过上限时丢弃最旧的条目。</summary>
        private static void CleanPendingLogs()
        {
            // This trims to 999 so an entry appended next keeps the queue at 1000; for example,
            // 1005 entries lose the oldest 6.
            if (PendingLogs.Count >= MAX_PENDING_LOGS) PendingLogs.RemoveRange(0, PendingLogs.Count - MAX_PENDING_LOGS + 1);
        }

        private static void CleanUploadedHashes()
        {
            // Past 10000 hashes the set is cleared wholesale, so earlier uploads are no longer
            // recognised as sent.
            if (UploadedLogHashes.Count > MAX_PENDING_LOGS * 10) UploadedLogHashes.Clear();
        }

        /// <summary>每 30 秒把待上传的日志随状态上报一起发送。</summary>
        private static void StartAutoRetry()
        {
            lock (LogUploadLock)
            {
                // Only one timer ever exists; the first upload fires 30 seconds after start.
                if (logRetryTimer != null) return;
                logRetryTimer = new Timer(state => UploadPendingLogs(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            }
        }

        private static void StopAutoRetry()
        {
            lock (LogUploadLock)
            {
                logRetryTimer?.Dispose();
                logRetryTimer = null;
            }
        }

        private static void UploadPendingLogs()
        {
            List<LogEntry> batch;
            lock (LogUploadLock)
            {
                if (!IsLogUploadEnabled || PendingLogs.Count == 0) return;
                // The batch is a snapshot, and the request runs outside the lock so logging is not
                // blocked during upload.
                batch = PendingLogs.ToList();
            }
            string logs = JsonConvert.SerializeObject(batch.Select(e => new { time = e.Time, level = e.Level, message = e.Message, ip = e.IP }));
            // An empty status is reported as "connected".
            SubmitStatusLog(uid, device_uuid, app_session, string.IsNullOrEmpty(CurrentConnectionStatus) ? "connected" : CurrentConnectionStatus, msg =>
            {
                // On failure the batch stays queued for the next tick.
                if (msg.State != MsgState.Susuccess) return;
                lock (LogUploadLock)
                {
                    // Only entries of the sent batch are removed; entries queued during the
                    // request remain.
                    foreach (LogEntry entry in batch)
                    {
                        UploadedLogHashes.Add(entry.Hash);
                        PendingLogs.Remove(entry);
                    }
                }
            }, internalIP: localIP, deviceName: Environment.MachineName, logs: logs);
        }

        // ---- 系统代理 ----
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>把 Windows 系统代理指向 127.0.0.1:ProxyPort。</summary>
        public static void EnableSystemProxy()
        {
            SetSystemProxy(true);
        }

        public static void DisableSystemProxy()
        {
            SetSystemProxy(false);
        }

        private static void SetSystemProxy(bool on)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettings))
                {
                    // Disabling only clears ProxyEnable; the server and bypass values stay in the
                    // registry.
                    key.SetValue("ProxyEnable", on ? 1 : 0, RegistryValueKind.DWord);
                    if (on)
                    {
                        key.SetValue("ProxyServer", "127.0.0.1:" + ProxyPort);
                        // Loopback and private ranges bypass the local proxy.
                        key.SetValue("ProxyOverride", "localhost;127.*;10.*;172.16.*;192.168.*;<local>");
                    }
                }
                // INTERNET_OPTION_SETTINGS_CHANGED 与 INTERNET_OPTION_REFRESH
                InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);
                // Refresh comes after settings-changed so running WinINet clients reread the new
                // registry values.
                InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);
            }
            catch (Exception)
            {
            }
        }
    }
}
