/*
 * Manages live monitoring of the engine's local control API. Three background loops for logs,
 * traffic and connections share one cancellation source and one HTTP client. Start and stop are
 * serialized by a lock and guarded by a running flag. Repeated starts do nothing, and a stop
 * followed by a start creates a fresh token.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyleNor
{
    /// <summary>引擎控制接口（127.0.0.1:9090）的实时监控：日志、流量与连接。</summary>
    public static partial class Service
    {
        private const string DEBUG_API_URL = "http://127.0.0.1:9090/logs?level=info";
        private const string DEBUG_CONN_URL = "http://127.0.0.1:9090/connections";
        private const string DEBUG_TRAFFIC_URL = "http://127.0.0.1:9090/traffic";

        private static readonly HttpClient _debugHttpClient = CreateDebugHttpClient();

        private static HttpClient CreateDebugHttpClient()
        {
            // UseProxy is off so requests to the loopback API bypass any system proxy. The timeout
            // is infinite so open responses are never cut off by the client, and stopping relies
            // on cancellation instead. The bearer value is the same secret written in SockConfig's
            // header.
            var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "<CLASH_API_SECRET>");
            return client;
        }

        private static volatile bool _isDebugMonitoringRunning;
        private static CancellationTokenSource _debugMonitoringCts;
        private static readonly object _debugMonitoringLock = new object();

        private static readonly LogStatistics LogStats = new LogStatistics();
        private static readonly object LogLock = new object();
        private static readonly object LogStatsLock = new object();
        private static readonly StringBuilder AccumulatedDebugLogs = new StringBuilder();
        private static readonly HashSet<string> _seenConnIds = new HashSet<string>();
        private static readonly Dictionary<string, long> _connLastBytes = new Dictionary<string, long>();
        /// <summary>不计入目标统计的域名（系统与探测流量）。</summary>
        private static readonly HashSet<string> ExcludedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "msftconnecttest.com", "msftncsi.com", "windowsupdate.com", "localhost"
        };
        private static volatile bool _logStatisticsEnabled = true;
        private static Timer _statsUpdateTimer;
        private static readonly object _statsUpdateTimerLock = new object();
        private static bool _pendingStatsUpdate;
        private const int STATS_UPDATE_THROTTLE_MS = 200;

        /// <summary>引擎报告的实时速率。</summary>
        public static event EventHandler<TrafficUpdatedEventArgs> TrafficUpdated;

        /// <summary>启动日志、流量、连接三个监控循环；已在运行时不做任何事。</summary>
        public static void StartDebugRealTimeMonitoring()
        {
            lock (_debugMonitoringLock)
            {
                if (_isDebugMonitoringRunning) return;
                _debugMonitoringCts = new CancellationTokenSource();
                _isDebugMonitoringRunning = true;
                // The token is captured before the tasks start, so all three loops observe the
                // same cancellation even after the source field is replaced.
                CancellationToken token = _debugMonitoringCts.Token;
                Task.Run(() => StartDebugLogging(token));
                Task.Run(() => StartDebugTrafficMonitoring(token));
                Task.Run(() => StartDebugConnectionMonitoring(token));
            }
        }

        public static void StopDebugRealTimeMonitoring()
        {
            lock (_debugMonitoringLock)
            {
                // Clearing the flag and nulling the source lets the next Start create a new
                // source. A stop before any start, or a second stop, returns at the null check.
                _isDebugMonitoringRunning = false;
                if (_debugMonitoringCts == null) return;
                _debugMonitoringCts.Cancel();
                _debugMonitoringCts.Dispose();
                _debugMonitoringCts = null;
            }
        }
    }
}
