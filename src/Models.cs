/*
 * Plain data types shared by the portal client, the UI and monitoring: callback results, nodes,
 * rule templates, devices, storage status, connection statistics, traffic event data and log
 * entries for upload. Only VPNClass, LogStatistics and LogEntry carry logic. These cover
 * per-service node copies, statistics reset and ranking, and a content hash for deduplication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CyleNor
{
    /// <summary>Service 回调的结果：状态与提示文本。</summary>
    public class MsgBase
    {
        public MsgState State { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// 节点（出口）。同一出口可属于多个服务：SaasIds / SaasNicknames / PlanNames / PlanBandwidths 按下标对应。
    /// </summary>
    public class VPNClass
    {
        /// <summary>
        /// Saas_Id, Plan_Name and Plan_Bandwidth describe the service currently chosen. GetNodeList
        /// sets them from the first entries of the parallel lists.
        /// </summary>
        public string Id, Name, Location, Info, Saas_Id, Plan_Name, Plan_Bandwidth, Saas_App_Match;
        public string Of_type, Of_server, Of_port, Of_password, Of_username, Of_cipher, Of_udp;
        public string Of_pop_public_protocol, Of_pop_public_ip, Of_pop_public_port, Of_pop_public_username, Of_pop_public_password;
        public bool Of_IfChain;
        /// <summary>
        /// Index i in each of the four lists describes the same service, so entries must be added
        /// and removed together.
        /// </summary>
        public List<string> SaasIds = new List<string>(), SaasNicknames = new List<string>(), PlanNames = new List<string>(), PlanBandwidths = new List<string>();

        /// <summary>返回专属于一个服务的副本，共享的列表条目保持不变。</summary>
        public VPNClass InService(string saasId, string name, string bandwidth)
        {
            // MemberwiseClone would share the list instances, so each list is copied. Changing the
            // copy's lists leaves the original node untouched, and a null list becomes empty.
            var copy = (VPNClass)MemberwiseClone();
            copy.SaasIds = new List<string>(SaasIds ?? new List<string>());
            copy.SaasNicknames = new List<string>(SaasNicknames ?? new List<string>());
            copy.PlanNames = new List<string>(PlanNames ?? new List<string>());
            copy.PlanBandwidths = new List<string>(PlanBandwidths ?? new List<string>());
            copy.Saas_Id = saasId;
            copy.Plan_Name = name;
            copy.Plan_Bandwidth = bandwidth;
            return copy;
        }
    }

    /// <summary>分流规则模板：Content 为 YAML 内核模板，ContentFlow 为自研引擎 JSON 模板。</summary>
    public class RuleClass
    {
        public string Id, Name, Content, ContentFlow;
    }

    /// <summary>登录设备。</summary>
    public class DevicesClass
    {
        public string UUID, Name, OS, IP, Status;
        public bool IsSelf;
    }

    /// <summary>配置存储状态（凭据仓库与 INI）。</summary>
    public class ConfigStorageStatus
    {
        public bool CredentialStoreAvailable, IniFileAvailable;
        public int CredentialStoreUserCount;
        public string CredentialStoreLastUser = "", CredentialStoreError = "", IniFileLastUser = "", IniFileError = "";
    }

    /// <summary>连接分析统计。</summary>
    public class LogStatistics
    {
        public int TcpCount, UdpCount, SaasCount, PopCount, DirectCount, RejectCount, UnknownActionCount, ErrorCount, WarningCount, InfoCount;
        public DateTime StartTime = DateTime.Now, LastUpdateTime = DateTime.Now;
        public Dictionary<string, int> TargetStatistics = new Dictionary<string, int>();
        public Dictionary<string, long> TargetBytesStatistics = new Dictionary<string, long>();
        public Dictionary<string, int> ProtocolActionStatistics = new Dictionary<string, int>();

        public void Reset()
        {
            // Counters, the start time and the three dictionaries are cleared together, so totals
            // and timing describe the same interval.
            TcpCount = UdpCount = SaasCount = PopCount = DirectCount = RejectCount = UnknownActionCount = ErrorCount = WarningCount = InfoCount = 0;
            StartTime = LastUpdateTime = DateTime.Now;
            TargetStatistics.Clear();
            TargetBytesStatistics.Clear();
            ProtocolActionStatistics.Clear();
        }

        public List<KeyValuePair<string, int>> GetTopTargets(int count)
        {
            // Highest counts come first, and ties keep dictionary enumeration order because
            // OrderByDescending is stable. A count larger than the dictionary returns every entry;
            // for example, {a:3, b:5} with count 1 gives [b:5].
            return TargetStatistics.OrderByDescending(p => p.Value).Take(count).ToList();
        }

        public List<KeyValuePair<string, long>> GetTopTargetsByBytes(int count)
        {
            return TargetBytesStatistics.OrderByDescending(p => p.Value).Take(count).ToList();
        }
    }

    public class TrafficFormatResult
    {
        public string Value { get; }
        public string Unit { get; }
        public TrafficFormatResult(string value, string unit) { Value = value; Unit = unit; }
    }

    public class TrafficUpdatedEventArgs : EventArgs
    {
        public long UploadBytes { get; }
        public long DownloadBytes { get; }
        public string UploadSpeed { get; }
        public string DownloadSpeed { get; }
        public string UploadUnit { get; }
        public string DownloadUnit { get; }
        public TrafficUpdatedEventArgs(long up, long down, string uploadSpeed, string downloadSpeed, string uploadUnit, string downloadUnit)
        {
            UploadBytes = up; DownloadBytes = down;
            UploadSpeed = uploadSpeed; DownloadSpeed = downloadSpeed;
            UploadUnit = uploadUnit; DownloadUnit = downloadUnit;
        }
    }

    /// <summary>待上传的一条运行日志；Hash 用于去重。</summary>
    public class LogEntry
    {
        public string Uid, Token, Uuid, Session, Time, IP, Level, Message, Hash;
        /// <summary>
        /// Set in UTC when the entry is created, independent of the Time string passed in.
        /// </summary>
        public DateTime CreatedAt = DateTime.UtcNow;

        public LogEntry(string uid, string token, string uuid, string session, string time, string ip, string level, string message)
        {
            Uid = uid; Token = token; Uuid = uuid; Session = session; Time = time; IP = ip; Level = level; Message = message;
            // The hash covers uuid, session, level and message only. Two entries that differ just
            // in time, IP, uid or token hash the same and count as duplicates, and a null part
            // contributes an empty string.
            using (var sha = SHA256.Create())
                Hash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(uuid + "|" + session + "|" + level + "|" + message)));
        }
    }
}
