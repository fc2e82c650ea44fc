/*
 * Polls and streams a local core's HTTP debug endpoints to build a rolling log buffer, connection
 * statistics and live traffic figures, and persists user configuration to a credential store and
 * an INI file. StartDebugConnectionMonitoring, StartDebugLogging and StartDebugTrafficMonitoring
 * run as separate loops, and each one stops when _isDebugMonitoringRunning turns false or its
 * token is cancelled. Log lines pass through FormatDebugLogMessage into AccumulatedDebugLogs under
 * LogLock and then into UpdateLogStatistics, which counts into the shared LogStats under
 * LogStatsLock; the connection poller writes the same counters. Listeners learn of changes through
 * LogStatisticsUpdated and read consistent copies with GetLogStatistics. The configuration helpers
 * catch their exceptions and signal failure, if at all, through a return value, a status field or
 * a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace CyleNor
{
    using global::CyleNor.Config;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// 服务类
    /// </summary>
    public static partial class Service
    {
        /// <summary>
        /// 启动调试连接监控 (轮询 /connections API 统计 SAAS/PoP/DIRECT)
        /// </summary>
        private static async Task StartDebugConnectionMonitoring(CancellationToken cancellationToken)
        {
            // Each pass makes at most one GET and then waits one second, so the counts follow the
            // core roughly once per second; while statistics are disabled the loop keeps ticking
            // without sending a request.
            while (_isDebugMonitoringRunning && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (_logStatisticsEnabled)
                    {
                        // The response is disposed after each poll. EnsureSuccessStatusCode throws
                        // on a non-2xx status, and the general catch below swallows that, so
                        // polling resumes after the usual delay.
                        using (var response = await _debugHttpClient.GetAsync(DEBUG_CONN_URL, cancellationToken))
                        {
                            response.EnsureSuccessStatusCode();

                            var jsonStr = await response.Content.ReadAsStringAsync();
                            // Only a top-level "connections" array is read; if it is missing or
                            // not an array, the poll changes nothing and raises no event.
                            var root = JObject.Parse(jsonStr);
                            var conns = root["connections"] as JArray;

                            if (conns != null)
                            {
                                bool anyStatsUpdated = false;

                                // The whole list is processed under LogStatsLock, so a reader such
                                // as GetLogStatistics never sees half of one poll's counts.
                                lock (LogStatsLock)
                                {
                                    foreach (var conn in conns)
                                    {
                                        string id = conn["id"]?.ToString();
                                        // Entries without an id are skipped because both the
                                        // seen-set and the byte table are keyed by it.
                                        if (string.IsNullOrEmpty(id)) continue;

                                        // The host name is preferred as the target key, with the
                                        // destination IP as the fallback; with neither, the
                                        // connection still counts in the totals but adds nothing
                                        // per target.
                                        string host = conn["metadata"]?["host"]?.ToString();
                                        if (string.IsNullOrEmpty(host))
                                            host = conn["metadata"]?["destinationIP"]?.ToString();

                                        // 新连接：记录 SAAS/PoP/DIRECT 计数（自研引擎）
                                        if (UseSingBox && !_seenConnIds.Contains(id))
                                        {
                                            // An id is counted only in the first poll where it
                                            // appears, and later polls of the same open connection
                                            // add only byte deltas. This counting runs only for
                                            // the UseSingBox engine, because UpdateLogStatistics
                                            // counts the YAML core's connections from log lines.
                                            _seenConnIds.Add(id);
                                            anyStatsUpdated = true;

                                            // TCP/UDP 计数
                                            string network = conn["metadata"]?["network"]?.ToString()?.ToLowerInvariant() ?? "";
                                            // These are the same LogStats counters that
                                            // UpdateLogStatistics increments from the YAML core's
                                            // log lines, so each engine has one counter.
                                            if (network == "tcp") LogStats.TcpCount++;
                                            else if (network == "udp") LogStats.UdpCount++;

                                            // 链路分类
                                            bool hasMainProxy = false, hasPoProxy = false, isDirect = false;
                                            // A missing chains array leaves all three flags false,
                                            // so the connection lands in UnknownActionCount.
                                            var chains = conn["chains"] as JArray;
                                            if (chains != null)
                                            {
                                                foreach (var ch in chains)
                                                {
                                                    // Names are compared exactly and case-sensitively
                                                    // against the three literal chain names.
                                                    string name = ch?.ToString() ?? "";
                                                    if (name == "MainProxy") hasMainProxy = true;
                                                    else if (name == "PoProxy") hasPoProxy = true;
                                                    else if (name == "direct") isDirect = true;
                                                }
                                            }

                                            // All chain entries are scanned before classifying,
                                            // and MainProxy outranks PoProxy, which outranks
                                            // direct; a chain listing both MainProxy and PoProxy
                                            // counts as SAAS only.
                                            if (hasMainProxy) LogStats.SaasCount++;
                                            else if (hasPoProxy) LogStats.PopCount++;
                                            else if (isDirect) LogStats.DirectCount++;
                                            else LogStats.UnknownActionCount++;

                                            // 目标统计
                                            if (!string.IsNullOrEmpty(host))
                                            {
                                                // The raw host is the key here, without the port
                                                // stripping and AggregateDomain grouping that
                                                // UpdateLogStatistics applies.
                                                if (LogStats.TargetStatistics.ContainsKey(host))
                                                    LogStats.TargetStatistics[host]++;
                                                else
                                                    LogStats.TargetStatistics[host] = 1;
                                            }
                                        }

                                        // 流量增量
                                        long currentBytes = (conn["upload"]?.Value<long>() ?? 0L)
                                                          + (conn["download"]?.Value<long>() ?? 0L);
                                        // TryGetValue leaves lastBytes at 0 for an unseen id, so a
                                        // connection's first poll adds its whole upload plus
                                        // download total. Example: totals of 1,500 and then 2,500
                                        // bytes on two polls add 1,500 and then 1,000 to the
                                        // host's byte count. This tracking runs for both engines.
                                        _connLastBytes.TryGetValue(id, out long lastBytes);
                                        // Only growth is recorded; an equal or smaller total
                                        // leaves the stored value and the statistics untouched.
                                        if (currentBytes > lastBytes)
                                        {
                                            // The stored total is updated even when the host is
                                            // unknown, so bytes seen then are not credited to a
                                            // host that appears in a later poll.
                                            _connLastBytes[id] = currentBytes;
                                            long delta = currentBytes - lastBytes;
                                            if (!string.IsNullOrEmpty(host))
                                            {
                                                if (LogStats.TargetBytesStatistics.ContainsKey(host))
                                                    LogStats.TargetBytesStatistics[host] += delta;
                                                else
                                                    LogStats.TargetBytesStatistics[host] = delta;
                                            }
                                            // Byte growth alone is enough to raise
                                            // LogStatisticsUpdated, even when this poll found no
                                            // new connection.
                                            anyStatsUpdated = true;
                                        }

                                        // LastUpdateTime is refreshed for every listed connection
                                        // that has an id, so it advances on each such poll even
                                        // when no count changed.
                                        LogStats.LastUpdateTime = DateTime.Now;
                                    }

                                    // 已关闭的连接不再出现在列表中，移除其记录
                                    var openIds = new HashSet<string>(conns.Select(c => c["id"]?.ToString()));
                                    // Pruning to the ids still listed keeps both tables no larger
                                    // than the set of open connections; an id that disappears and
                                    // later reappears is counted as new again.
                                    _seenConnIds.IntersectWith(openIds);
                                    foreach (string closedId in _connLastBytes.Keys.Where(k => !openIds.Contains(k)).ToList())
                                        _connLastBytes.Remove(closedId);
                                }

                                if (anyStatsUpdated)
                                {
                                    // The event is raised on the polling thread after the lock is
                                    // released, at most once per poll; the log path instead goes
                                    // through TriggerThrottledStatsUpdate and the dispatcher.
                                    LogStatisticsUpdated?.Invoke(null, EventArgs.Empty);
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the request or the body read ends the loop; any other
                    // error is ignored, and the next attempt follows the usual delay.
                    break;
                }
                catch (Exception) { }

                // The one-second wait also observes the token, so a cancellation during the pause
                // exits without waiting it out.
                try { await Task.Delay(1000, cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// 启动调试日志监控
        /// </summary>
        private static async Task StartDebugLogging(CancellationToken cancellationToken)
        {
            // The outer loop reconnects: a stream that ends is reopened at once, and a failed
            // request or read is retried after a one-second pause.
            while (_isDebugMonitoringRunning && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body can
                    // be read line by line as the core writes it instead of being buffered whole.
                    using (var response = await _debugHttpClient.GetAsync(DEBUG_API_URL, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var reader = new StreamReader(stream))
                        {
                            while (_isDebugMonitoringRunning && !cancellationToken.IsCancellationRequested)
                            {
                                // This ReadLineAsync call takes no token, so a cancellation is
                                // only noticed once a line arrives or the stream closes. A null
                                // line means the server closed the stream; control then falls back
                                // to the outer loop, which reconnects without delay.
                                var line = await reader.ReadLineAsync();
                                // 流已结束，重新连接
                                if (line == null)
                                    break;
                                if (line != null)
                                {
                                    // The formatter returns an empty string for lines that are not
                                    // valid JSON, so such lines still add an empty line to the
                                    // buffer and still reach the statistics and listeners.
                                    string formattedLog = FormatDebugLogMessage(line);
                                    // 确保formattedLog不为null，如果为null则使用空字符串
                                    string safeFormattedLog = formattedLog ?? "";

                                    // 累积日志
                                    lock (LogLock)
                                    {
                                        // Appending, trimming, statistics, notification and upload
                                        // queueing all happen inside one LogLock block, so each
                                        // line is fully handled before readers such as
                                        // GetRecentLogs see the buffer. UpdateLogStatistics takes
                                        // LogStatsLock while LogLock is held, so any other code
                                        // that needs both should take them in the same order.
                                        AccumulatedDebugLogs.AppendLine(safeFormattedLog);

                                        // 限制累积日志的行数，防止内存溢出
                                        string currentLogs = AccumulatedDebugLogs.ToString();
                                        // The line count is recomputed from the whole buffer for
                                        // every appended line, and empty lines are not counted.
                                        string[] existingLines = currentLogs.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                        // Trimming starts once the count passes 10,000: at 10,001
                                        // lines the oldest one is dropped, and the remaining
                                        // 10,000 are rebuilt into the buffer with a trailing
                                        // newline.
                                        if (existingLines.Length > 10000)
                                        {
                                            // 仅保留最新的 10000 行，一次性清理以提高效率
                                            var logsToKeep = existingLines.Skip(existingLines.Length - 10000).Take(10000);
                                            AccumulatedDebugLogs.Clear();
                                            AccumulatedDebugLogs.AppendLine(string.Join(Environment.NewLine, logsToKeep));
                                            // currentLogs must be re-read after trimming;
                                            // otherwise OnLogUpdated would receive the pre-trim
                                            // text.
                                            currentLogs = AccumulatedDebugLogs.ToString(); // 重新获取清理后的字符串
                                        }

                                        // 更新统计信息（传递原始行）
                                        UpdateLogStatistics(formattedLog, line);

                                        // OnLogUpdated receives both the new line and the full
                                        // buffer text, and it is called while LogLock is still
                                        // held.
                                        OnLogUpdated(safeFormattedLog, currentLogs);
                                        
                                        // Queueing uses the formatted line rather than the raw
                                        // JSON, after the UI notification and under the same lock.
                                        if (IsLogUploadEnabled)
                                        {
                                            // The level comes from substring matching in the order
                                            // ERROR, WARN, DEBUG, with INFO as the default. Types
                                            // "error" and "warning" are formatted with the Chinese
                                            // tags [错误] and [警告], while other types appear as
                                            // "[TYPE]" in uppercase.
                                            string level = "INFO";
                                            // Example: a line tagged [警告] whose payload contains
                                            // "ERROR" is queued as ERROR, because the ERROR checks
                                            // run first.
                                            if (formattedLog.Contains("[错误]") || formattedLog.Contains("[ERROR]") || formattedLog.Contains("ERROR"))
                                                level = "ERROR";
                                            else if (formattedLog.Contains("[警告]") || formattedLog.Contains("[WARN]") || formattedLog.Contains("WARN"))
                                                level = "WARN";
                                            else if (formattedLog.Contains("[DEBUG]") || formattedLog.Contains("DEBUG"))
                                                level = "DEBUG";
                                            
                                            AddLogToUploadQueue(level, formattedLog);
                                        }
                                    }
                                }

                                // 检查取消请求
                                if (cancellationToken.IsCancellationRequested)
                                    break;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (HttpRequestException)
                {
                    // A non-success status from EnsureSuccessStatusCode also lands here. If
                    // monitoring was stopped, the loop ends at once; otherwise a new request
                    // follows after one second.
                    if (!_isDebugMonitoringRunning || cancellationToken.IsCancellationRequested) break;
                    try
                    {
                        await Task.Delay(1000, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
                catch (IOException) // 应对API服务重启
                {
                    // An I/O error while reading an open stream is handled the same way: a
                    // one-second pause, then a fresh request.
                    if (!_isDebugMonitoringRunning || cancellationToken.IsCancellationRequested) break;
                    try
                    {
                        await Task.Delay(1000, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    // Any other exception, such as one thrown by OnLogUpdated or
                    // AddLogToUploadQueue, also abandons the current stream and retries after one
                    // second.
                    if (!_isDebugMonitoringRunning || cancellationToken.IsCancellationRequested) break;
                    try
                    {
                        await Task.Delay(1000, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 启动调试流量监控
        /// </summary>
        private static async Task StartDebugTrafficMonitoring(CancellationToken cancellationToken)
        {
            // The reconnect structure matches StartDebugLogging, but each streamed line is a JSON
            // object whose up and down byte counts become one TrafficUpdated event.
            while (_isDebugMonitoringRunning && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using (var response = await _debugHttpClient.GetAsync(DEBUG_TRAFFIC_URL, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        response.EnsureSuccessStatusCode();

                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var reader = new StreamReader(stream))
                        {
                            while (_isDebugMonitoringRunning && !cancellationToken.IsCancellationRequested)
                            {
                                // A null line means the stream ended; the outer loop then requests
                                // it again without waiting.
                                var line = await reader.ReadLineAsync();
                                // 流已结束，重新连接
                                if (line == null)
                                    break;
                                if (line != null)
                                {
                                    try
                                    {
                                        // A malformed line is dropped by the inner catch without
                                        // closing the stream, so one bad record does not force a
                                        // reconnect.
                                        JObject json = JObject.Parse(line);
                                        // Missing up or down fields count as 0, which
                                        // FormatTrafficForUI shows as "0.0" KB/S.
                                        long up = json["up"]?.Value<long>() ?? 0;
                                        long down = json["down"]?.Value<long>() ?? 0;

                                        // 使用统一的格式化方法
                                        var formattedUp = FormatTrafficForUI(up);
                                        // The event carries both raw byte counts and their
                                        // formatted values and units. It is raised on this loop's
                                        // thread, not through the dispatcher.
                                        var formattedDown = FormatTrafficForUI(down);

                                        // 触发流量更新事件
                                        TrafficUpdated?.Invoke(null, new TrafficUpdatedEventArgs(
                                            up, down,
                                            formattedUp.Value, formattedDown.Value,
                                            formattedUp.Unit, formattedDown.Unit));
                                    }
                                    catch (Exception) { /* JSON解析错误忽略 */ }
                                }

                                // 检查取消请求
                                if (cancellationToken.IsCancellationRequested)
                                    break;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (HttpRequestException)
                {
                    // Same handling as in StartDebugLogging: stop at once if monitoring ended,
                    // otherwise wait one second and request the stream again.
                    if (!_isDebugMonitoringRunning || cancellationToken.IsCancellationRequested) break;
                    try
                    {
                        await Task.Delay(1000, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
                catch (IOException) // 应对API服务重启
                {
                    if (!_isDebugMonitoringRunning || cancellationToken.IsCancellationRequested) break;
                    try
                    {
                        await Task.Delay(1000, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    // Other exceptions likewise close the current stream and lead to a retry after
                    // one second.
                    if (!_isDebugMonitoringRunning || cancellationToken.IsCancellationRequested) break;
                    try
                    {
                        await Task.Delay(1000, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 格式化调试日志消息
        /// </summary>
        private static string FormatDebugLogMessage(string jsonLine)
        {
            // Turns one JSON log record into a display line. A record without a payload is
            // returned unchanged. A connection record of the form "source --> destination match
            // rule" becomes a condensed line with protocol and action. Any other record gets a
            // timestamp, a level tag and the payload. Any exception, including invalid JSON,
            // yields an empty string.
            try
            {
                // 解析 JSON 格式的日志行
                var logMessage = JObject.Parse(jsonLine);
                if (logMessage == null)
                {
                    return "";
                }
                // 提取基本字段
                var type = logMessage["type"]?.ToString();
                var payload = logMessage["payload"]?.ToString();

                // A missing or empty payload returns the original JSON line as is, without a
                // timestamp or tags.
                if (string.IsNullOrEmpty(payload))
                {
                    return jsonLine;
                }

                // 直接使用本地时间（Clash服务器应该与客户端同时区）
                var timestamp = DateTime.Now;
                // The timestamp is the moment of formatting on this machine, not a time taken from
                // the record.
                var timestampStr = $"[{timestamp:yyyy-MM-dd HH:mm:ss}]";

                // 检查是否是加速日志
                if (payload.Contains(" --> ") || payload.Contains(" --> "))
                {
                    // 检查是否包含 match 关键字，这是加速日志的特征
                    if (payload.Contains(" match "))
                    {
                        // Example: the payload "[TCP] A:1 --> B:443 match R using MainProxy"
                        // splits into "[TCP] A:1", "B:443" and "R using MainProxy", giving
                        // protocol TCP, source "A:1", destination "B:443" and action SAAS. A
                        // payload that splits into fewer than three parts falls through to the
                        // generic format.
                        var parts = payload.Split(new[] { " --> ", " --> ", " match " }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 3)
                        {
                            // 提取协议类型 [TCP] 或 [UDP]
                            string protocol = "UNKNOWN";
                            // The protocol is read only from the first segment, and without either
                            // tag it stays UNKNOWN. A first segment with no ']' makes the source
                            // extraction below throw, so the whole record formats to an empty
                            // string.
                            if (parts[0].Contains("[TCP]")) protocol = "TCP";
                            else if (parts[0].Contains("[UDP]")) protocol = "UDP";

                            // 提取源地址和目标地址
                            var source = parts[0].Split(']')[1].Trim();
                            var destination = parts[1].Trim();

                            // Matching is by substring over the whole rule text in this order, so
                            // a rule text containing both MainProxy and DIRECT maps to SAAS.
                            var action = parts[2].Trim();

                            // 简化动作类型显示 - 只显示 SAAS、PoP、DIRECT
                            if (action.Contains("MainProxy"))
                                action = "SAAS";
                            else if (action.Contains("PoProxy"))
                                action = "PoP";
                            else if (action.Contains("DIRECT"))
                                action = "DIRECT";
                            else if (action.Contains("Reject"))
                                action = "REJECT";
                            else
                                action = "UNKNOWN";

                            // 返回包含协议类型和时间戳的加速日志
                            // 将源地址中的 198.18.0.1 替换为实际的内网地址
                            var realSource = source.Replace("198.18.0.1", localIP);
                            // UpdateLogStatistics later splits this "SRC … DST … -> ACTION" shape
                            // on " -> " and "DST " to recover the destination and the action.
                            return $"{timestampStr} [SaaS加速日志] [{protocol}] SRC {realSource} DST {destination} -> {action}";
                        }
                    }
                }

                // 解析状态并转换为中文
                string statusStr = "";
                // A null type lowers to null, matches no case and produces the tag "[]"; an
                // unlisted type such as "debug" becomes "[DEBUG]".
                switch (type?.ToLower())
                {
                    case "warning":
                        statusStr = "[警告]";
                        break;
                    case "error":
                        statusStr = "[错误]";
                        break;
                    case "info":
                        statusStr = "[信息]";
                        break;
                    default:
                        statusStr = $"[{type?.ToUpper()}]";
                        break;
                }


                // 直接替换 mihomo 为 Sydatec_Core
                payload = payload.Replace("mihomo", "Sydatec_Core");

                // 返回包含时间戳的日志
                return $"{timestampStr} [SaaS加速日志] {statusStr} {payload}";
            }
            catch
            {
                // Parse failures and any other exception yield an empty string rather than null,
                // so callers can use the result directly.
                return "";
            }
        }

        /// <summary>
        /// 格式化调试流量
        /// </summary>
        private static string FormatDebugSpeed(long bytes)
        {
            // Units are 1024-based: 1,536 bytes gives "1.5 KB", and 1,048,576 bytes gives "1.0
            // MB". Number formatting follows the current culture.
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:F1} KB";
            else
                return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }

        /// <summary>
        /// 格式化流量为UI显示格式（数值+单位）
        /// </summary>
        /// <param name="bytes">流量字节数</param>
        /// <returns>格式化结果</returns>
        private static TrafficFormatResult FormatTrafficForUI(long bytes)
        {
            // The 1 MiB threshold matches FormatDebugSpeed, but value and unit come back
            // separately: 524,288 bytes gives ("512.0", "KB/S") and 3,145,728 bytes gives ("3.0",
            // "MB/S"). Small values round down to "0.0"; 40 bytes, for example, gives "0.0".
            if (bytes < 1024 * 1024)
            {
                var kbValue = bytes / 1024.0;
                return new TrafficFormatResult(kbValue.ToString("0.0"), "KB/S");
            }
            else
            {
                var mbValue = bytes / (1024.0 * 1024.0);
                return new TrafficFormatResult(mbValue.ToString("0.0"), "MB/S");
            }
        }

        /// <summary>
        /// 检查调试监控是否正在运行
        /// </summary>
        /// <returns>监控状态</returns>
        public static bool IsDebugMonitoringRunning()
        {
            // The flag is read without locking; the monitoring loops test the same flag on each
            // iteration.
            return _isDebugMonitoringRunning;
        }

        /// <summary>
        /// 获取累积的日志
        /// </summary>
        /// <returns>累积的日志字符串</returns>
        public static string GetAccumulatedLogs()
        {
            lock (LogLock)
            {
                // Returns the full buffer text, at most 10,000 non-empty lines, read under the
                // same lock the logging loop writes under.
                return AccumulatedDebugLogs.ToString();
            }
        }

        /// <summary>
        /// 清空累积的日志
        /// </summary>
        public static void ClearAccumulatedLogs()
        {
            lock (LogLock)
            {
                // Only the text buffer is emptied; LogStats and the connection tables are not
                // touched.
                AccumulatedDebugLogs.Clear();
            }
        }

        /// <summary>
        /// 获取最近的日志（按行数限制）
        /// </summary>
        /// <param name="count">日志行数</param>
        /// <returns>日志字符串</returns>
        public static string GetRecentLogs(int count = 500)
        {
            lock (LogLock)
            {
                string allLogs = AccumulatedDebugLogs.ToString();
                var lines = allLogs.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                if (lines.Length <= count)
                    return allLogs;

                // 跳过前面的日志，取最后 count 行
                var recentLines = lines.Skip(lines.Length - count).Take(count);
                return string.Join(Environment.NewLine, recentLines);
            }
        }

        /// <summary>
        /// 获取当前累积的日志数量
        /// </summary>
        /// <returns>日志行数</returns>
        public static int GetLogCount()
        {
            lock (LogLock)
            {
                var logs = AccumulatedDebugLogs.ToString();
                // Only non-empty lines are counted, the same way the logging loop counts toward
                // its 10,000-line limit.
                return string.IsNullOrEmpty(logs) ? 0 : logs.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
            }
        }

        /// <summary>
        /// 更新日志统计信息
        /// </summary>
        /// <param name="formattedLine">格式化后的日志行</param>
        /// <param name="rawLine">原始日志行</param>
        private static void UpdateLogStatistics(string formattedLine, string rawLine)
        {
            // 检查统计功能是否启用
            if (!_logStatisticsEnabled)
            {
                // While disabled, nothing is counted, LastUpdateTime is left alone, and no
                // throttled notification is scheduled.
                return;
            }

            try
            {
                // When called from StartDebugLogging, LogLock is already held, so LogStatsLock is
                // nested inside it.
                lock (LogStatsLock)
                {
                    // 更新时间戳
                    LogStats.LastUpdateTime = DateTime.Now;

                    // 日志级别统计（优先使用原始日志行与多关键词覆盖）
                    if (rawLine.Contains("\"error:") || formattedLine.Contains("error:") || formattedLine.Contains("[错误]") || formattedLine.Contains("[ERROR]") || formattedLine.Contains("ERROR"))
                    {
                        // Error takes precedence: the raw JSON is checked for a quoted "error:
                        // prefix, then the formatted text for several markers. At most one level
                        // counter increases per line, and a line matching no marker counts toward
                        // no level.
                        LogStats.ErrorCount++;
                    }
                    else if (formattedLine.Contains("[警告]") || formattedLine.Contains("[WARN]") || formattedLine.Contains("WARN"))
                    {
                        LogStats.WarningCount++;
                    }
                    else if (formattedLine.Contains("[信息]") || formattedLine.Contains("[INFO]") || formattedLine.Contains("INFO"))
                    {
                        // [信息] is the tag FormatDebugLogMessage gives to records of type info, so
                        // ordinary info records land here.
                        LogStats.InfoCount++;
                    }

                    // 连接统计（YAML 内核的日志行；自研引擎的连接由 /connections 轮询统计）
                    if (!UseSingBox && (formattedLine.Contains("[TCP]") || formattedLine.Contains("[UDP]")))
                    {
                        // 检查是否是连接日志（包含 -> 符号）
                        if (formattedLine.Contains("->"))
                        {

                            // 提取保护状态、协议类型和目标地址
                            string protocolType = "";
                            // This branch runs only for the YAML core, and only for lines with a
                            // [TCP] or [UDP] tag and a "->", which is the shape of the condensed
                            // connection lines FormatDebugLogMessage builds.
                            string protectionStatus = "";
                            string destination = "";

                            // 提取协议类型
                            if (formattedLine.Contains("[TCP]"))
                            {
                                protocolType = "TCP";
                                LogStats.TcpCount++;
                            }
                            else if (formattedLine.Contains("[UDP]"))
                            {
                                protocolType = "UDP";
                                LogStats.UdpCount++;
                            }

                            // 提取目标地址和代理状态
                            if (formattedLine.Contains(" -> "))
                            {
                                // Example: "… DST example.com:443 -> SAAS" splits into a left part
                                // ending in "DST example.com:443" and "SAAS", and the left part
                                // then splits on "DST " to give "example.com:443". A line with
                                // "->" but no " -> " keeps an empty status and destination and
                                // counts as an unknown action.
                                var parts = formattedLine.Split(new[] { " -> " }, StringSplitOptions.RemoveEmptyEntries);
                                if (parts.Length >= 2)
                                {
                                    // 提取代理状态（-> 后面的部分）
                                    protectionStatus = parts[1].Trim();

                                    // 提取目标地址（DST 后面的部分）
                                    if (parts[0].Contains("DST "))
                                    {
                                        var dstParts = parts[0].Split(new[] { "DST " }, StringSplitOptions.RemoveEmptyEntries);
                                        if (dstParts.Length >= 2)
                                        {
                                            destination = dstParts[1].Trim();
                                        }
                                    }
                                }
                            }

                            // 统计代理状态（简化逻辑）
                            if (protectionStatus.Contains("SAAS"))
                                LogStats.SaasCount++;
                            else if (protectionStatus.Contains("PoP"))
                                LogStats.PopCount++;
                            else if (protectionStatus.Contains("DIRECT"))
                                LogStats.DirectCount++;
                            else if (protectionStatus.Contains("REJECT"))
                                LogStats.RejectCount++;
                            else
                                LogStats.UnknownActionCount++;

                            // 统计协议和动作组合
                            if (!string.IsNullOrEmpty(protocolType) && !string.IsNullOrEmpty(protectionStatus))
                            {
                                // Keys join protocol and action, such as TCP_SAAS or UDP_DIRECT.
                                // The action is the full trimmed text after " -> ", so any extra
                                // text there becomes part of the key.
                                string protocolActionKey = $"{protocolType}_{protectionStatus}";
                                if (LogStats.ProtocolActionStatistics.ContainsKey(protocolActionKey))
                                {
                                    LogStats.ProtocolActionStatistics[protocolActionKey] = LogStats.ProtocolActionStatistics[protocolActionKey] + 1;
                                }
                                else
                                {
                                    LogStats.ProtocolActionStatistics[protocolActionKey] = 1;
                                }
                            }

                            // 统计目标（不带端口，带后缀）
                            if (!string.IsNullOrEmpty(destination))
                            {
                                // 先移除端口部分，只保留域名或IP地址
                                string cleanDestination = destination;
                                // The port is cut at the last colon: "example.com:443" becomes
                                // "example.com" and "[::1]:443" becomes "[::1]". A destination
                                // whose only colon is its first character is kept as is.
                                if (destination.Contains(":"))
                                {
                                    // 处理IPv6地址和普通域名
                                    int lastColonIndex = destination.LastIndexOf(':');
                                    if (lastColonIndex > 0)
                                    {
                                        cleanDestination = destination.Substring(0, lastColonIndex);
                                    }
                                }

                                // 二级域名聚合处理（应用 * 前缀）
                                string aggregatedTarget = AggregateDomain(cleanDestination);

                                // 重要：如果返回null表示排除该域名，不统计
                                if (!string.IsNullOrEmpty(aggregatedTarget))
                                {
                                    // An excluded domain comes back as null and is skipped here,
                                    // though its connection was already counted by protocol and
                                    // action above.
                                    if (LogStats.TargetStatistics.ContainsKey(aggregatedTarget))
                                    {
                                        LogStats.TargetStatistics[aggregatedTarget] = LogStats.TargetStatistics[aggregatedTarget] + 1;
                                    }
                                    else
                                    {
                                        LogStats.TargetStatistics[aggregatedTarget] = 1;
                                    }
                                }
                            }
                        }
                    }

                    // 使用节流触发UI刷新，避免每条日志都触发（每200ms批量刷新一次UI）
                    TriggerThrottledStatsUpdate();
                }
            }
            catch (Exception)
            {
                // 忽略统计错误，避免影响主要功能
            }
        }

        /// <summary>
        /// 触发节流的统计更新（合并多个连续更新为一次）
        /// </summary>
        private static void TriggerThrottledStatsUpdate()
        {
            // Each call only sets the pending flag, and the first call in a quiet period also
            // creates a timer whose first tick comes STATS_UPDATE_THROTTLE_MS later. Calls that
            // arrive before that tick are merged into the single event it raises.
            lock (_statsUpdateTimerLock)
            {
                _pendingStatsUpdate = true;

                if (_statsUpdateTimer == null)
                {
                    // The callback clears the flag and then finds it false, so the timer is
                    // disposed after its first tick, and the next log line creates a fresh one.
                    // Example: 30 lines within one period produce one LogStatisticsUpdated.
                    _statsUpdateTimer = new System.Threading.Timer(state =>
                    {
                        // Because the tick takes the caller's lock, a line arriving during it
                        // either sets the flag before it is cleared and is covered by this event,
                        // or comes after disposal and starts a new timer.
                        lock (_statsUpdateTimerLock)
                        {
                            if (_pendingStatsUpdate)
                            {
                                _pendingStatsUpdate = false;
                                
                                // 跨线程调用UI必须通过Dispatcher
                                try
                                {
                                    if (System.Windows.Application.Current != null && 
                                        System.Windows.Application.Current.Dispatcher != null)
                                    {
                                        // BeginInvoke at Background priority queues the event on
                                        // the UI thread without blocking the timer thread. Without
                                        // an application, the event is raised directly on the
                                        // timer thread.
                                        System.Windows.Application.Current.Dispatcher.BeginInvoke(
                                            new Action(() => LogStatisticsUpdated?.Invoke(null, EventArgs.Empty)),
                                            System.Windows.Threading.DispatcherPriority.Background);
                                    }
                                    else
                                    {
                                        LogStatisticsUpdated?.Invoke(null, EventArgs.Empty);
                                    }
                                }
                                catch (Exception)
                                {
                                    // 忽略Dispatcher调用错误
                                }
                            }
                            
                            // 如果没有待处理更新，释放Timer资源
                            if (!_pendingStatsUpdate)
                            {
                                _statsUpdateTimer?.Dispose();
                                _statsUpdateTimer = null;
                            }
                        }
                    }, null, STATS_UPDATE_THROTTLE_MS, STATS_UPDATE_THROTTLE_MS);
                }
            }
        }
        private static string AggregateDomain(string target)
        {
            // 空值检查
            if (string.IsNullOrEmpty(target))
                return target;

            // 1. 识别并处理 IP 地址
            // 简单的 IPv4 正则
            if (Regex.IsMatch(target, @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$"))
                return target;

            // 2. 简单的 IPv6 处理 (只要包含冒号且没有点，就当作 IP v6 处理，不做聚合)
            if (target.Contains(":") && !target.Contains("."))
                return target;

            // 分割域名
            var parts = target.Split('.');

            // 已经是主域名或顶级域名 (e.g. google.com)
            if (parts.Length <= 2)
            {
                // 检查是否在排除列表中
                if (ExcludedDomains.Contains(target))
                    return null; // 返回null表示排除
                // Short names get no wildcard, so "google.com" and "*.google.com" count under
                // separate keys.
                return target;
            }

            // 滑动窗口逻辑：匹配最长的后缀
            // 增加对常见二级顶级域名的支持 (简单启发式)
            var commonSLDs = new HashSet<string> {
                "com.cn", "co.uk", "com.au", "co.jp", "com.tw", "com.hk", "net.cn", "org.cn", "gov.cn", "edu.cn"
            };

            // 获取最后两部分 (e.g. com.cn or google.com)
            string last2 = parts.Length >= 2 ? string.Join(".", parts.Skip(parts.Length - 2)) : "";
            // 计入统计的后缀：最后三部分或两部分 (e.g. a.com.cn or google.com)
            string suffix = "";

            // Only the SLD lookup ignores case; the suffix and the ExcludedDomains check use the
            // host's original casing.
            if (commonSLDs.Contains(last2.ToLower()) && parts.Length >= 3)
            {
                // 如果最后两部分是已知 SLD (com.cn)，则取到第三部分
                suffix = string.Join(".", parts.Skip(parts.Length - 3));
            }
            else if (parts.Length >= 2)
            {
                // 否则取最后两部分
                suffix = string.Join(".", parts.Skip(parts.Length - 2));
            }

            // Exclusion is checked against the bare suffix, not the "*." form that is returned.
            if (!string.IsNullOrEmpty(suffix))
            {
                // 检查是否在排除列表中
                if (ExcludedDomains.Contains(suffix))
                    return null; // 返回null表示排除

                // 返回带星号的域名，表示通配
                return "*." + suffix;
            }

            return target;
        }

        /// <summary>
        /// 获取日志统计信息
        /// </summary>
        /// <returns>日志统计信息</returns>
        public static LogStatistics GetLogStatistics()
        {
            // The copy is built under LogStatsLock, so all counters come from the same moment. The
            // three dictionaries are new instances, so callers can enumerate or change them while
            // polling and logging keep writing.
            lock (LogStatsLock)
            {
                return new LogStatistics
                {
                    TcpCount = LogStats.TcpCount,
                    UdpCount = LogStats.UdpCount,
                    SaasCount = LogStats.SaasCount,
                    PopCount = LogStats.PopCount,
                    DirectCount = LogStats.DirectCount,
                    RejectCount = LogStats.RejectCount,
                    UnknownActionCount = LogStats.UnknownActionCount,
                    ErrorCount = LogStats.ErrorCount,
                    WarningCount = LogStats.WarningCount,
                    InfoCount = LogStats.InfoCount,
                    LastUpdateTime = LogStats.LastUpdateTime,
                    StartTime = LogStats.StartTime,
                    // 复制字典集合，避免返回原始引用
                    TargetStatistics = new Dictionary<string, int>(LogStats.TargetStatistics),
                    TargetBytesStatistics = new Dictionary<string, long>(LogStats.TargetBytesStatistics),
                    ProtocolActionStatistics = new Dictionary<string, int>(LogStats.ProtocolActionStatistics)
                };
            }
        }

        /// <summary>
        /// 重置日志统计
        /// </summary>
        public static void ResetLogStatistics()
        {
            lock (LogStatsLock)
            {
                // Because the seen ids and byte totals are cleared along with the counters,
                // connections still open are counted as new on the next poll, and their whole
                // current byte totals are added as the first delta.
                LogStats.Reset();
                _seenConnIds.Clear();
                _connLastBytes.Clear();
                // The event is raised inside the lock on the caller's thread, not through the
                // dispatcher.
                LogStatisticsUpdated?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 设置日志统计开关状态
        /// </summary>
        /// <param name="enabled">是否启用统计</param>
        public static void SetLogStatisticsEnabled(bool enabled)
        {
            // This takes effect on the next poll or log line. Connections that opened while
            // statistics were disabled and are still open are then counted as new, because the
            // seen-set was not updated in the meantime.
            _logStatisticsEnabled = enabled;
        }

        /// <summary>
        /// 读取配置文件 - 从AppData读取
        /// </summary>
        public static void ReadConfigFromCredentialStore()
        {
            try
            {
                var credential = Functions.CredentialStore.LoadLastUserCredential();
                // ApplyToService may overwrite device_uuid, so the in-memory value is saved first
                // and restored only if the loaded record left it empty; a non-empty stored UUID
                // replaces it.
                var localDeviceUuid = device_uuid; // 保存当前内存中的设备UUID

                credential.ApplyToService();

                // 如果从AppData读取的配置中没有UUID，但内存中有UUID，则保留内存中的UUID
                if (string.IsNullOrEmpty(device_uuid) && !string.IsNullOrEmpty(localDeviceUuid))
                {
                    device_uuid = localDeviceUuid;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 保存配置文件 - 保存到AppData
        /// </summary>
        public static void SaveConfigToCredentialStore()
        {
            try
            {
                Functions.CredentialStore.SaveCurrentUserCredential();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 加载用户配置
        /// </summary>
        /// <param name="username">用户名</param>
        /// <returns>是否成功加载配置</returns>
        public static bool LoadUserConfig(string username)
        {
            try
            {
                var credential = Functions.CredentialStore.LoadUserCredential(username);
                // A credential with an empty Username counts as not found, and nothing is applied
                // to the service.
                if (!string.IsNullOrEmpty(credential.Username))
                {
                    credential.ApplyToService();
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 获取所有已保存的用户名列表
        /// </summary>
        /// <returns>用户名列表</returns>
        public static List<string> GetSavedUsernames()
        {
            try
            {
                return Functions.CredentialStore.GetSavedUsernames();
            }
            catch (Exception)
            {
                // A failure in the store yields an empty list.
                return new List<string>();
            }
        }

        /// <summary>
        /// 获取所有保存的用户详细信息 - 兼容 Functions.CredentialStore
        /// </summary>
        /// <returns>用户详细信息字符串列表（格式：username|password|session|uuid|internal_ip|deviceName）</returns>
        public static System.Collections.Generic.List<string> GetSavedUserInfo()
        {
            try
            {
                return Functions.CredentialStore.GetSavedUserInfo();
            }
            catch (Exception)
            {
                // Entries are pipe-separated strings in the layout documented above; a failure
                // yields an empty list.
                return new System.Collections.Generic.List<string>();
            }
        }

        /// <summary>
        /// 保存单个配置项到AppData
        /// </summary>
        /// <param name="key">键名</param>
        /// <param name="value">值</param>
        public static void SaveConfig(string key, string value)
        {
            // Only the INI receives this key and value. The credential store then gets whatever
            // SaveCurrentUserCredential saves, which takes neither the key nor the value as input.
            // Errors from both steps are swallowed.
            try
            {
                // 写入INI
                WritePrivateProfileString(strSec, key, value, strFilePath);

                // 保存到AppData
                SaveConfigToCredentialStore();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 保存加密的配置项到AppData
        /// </summary>
        /// <param name="key">键名</param>
        /// <param name="value">值（将被加密）</param>
        public static void SaveEncryptedConfig(string key, string value)
        {
            // The INI stores the Encrypt output for this key, while the credential store is saved
            // the same way as in SaveConfig.
            try
            {
                // 加密后写入INI
                WritePrivateProfileString(strSec, key, Encrypt(value), strFilePath);

                // 保存到AppData
                SaveConfigToCredentialStore();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 保存配置项到AppData和INI（双存储模式）
        /// </summary>
        /// <param name="key">键名</param>
        /// <param name="value">值</param>
        /// <param name="saveToIni">是否同时保存到INI备用文件</param>
        /// <returns>是否保存成功</returns>
        public static bool SaveConfigSafe(string key, string value, bool saveToIni = true)
        {
            // Each store is tried on its own, and a failure in one does not skip the other; the
            // credential store is written only when a user name is set.
            var iniSuccess = true;
            var credentialSuccess = true;

            try
            {
                // 保存到 AppData 凭据仓库（统一数据源）
                if (!string.IsNullOrEmpty(username))
                {
                    SaveConfigToCredentialStore();
                }
                else
                {
                    credentialSuccess = false;
                }
            }
            catch (Exception)
            {
                credentialSuccess = false;
            }

            try
            {
                // INI备用存储（可选）
                if (saveToIni)
                {
                    WritePrivateProfileString(strSec, key, value, strFilePath);
                }
            }
            catch (Exception)
            {
                iniSuccess = false;
            }

            // 至少一个存储成功才算成功
            bool overallSuccess = credentialSuccess || (saveToIni && iniSuccess);
            // Success means the credential store was written, or the INI write was requested and
            // did not throw. SaveConfigToCredentialStore catches its own exceptions, so
            // credentialSuccess is false only when username is empty. Example: an empty username
            // with saveToIni false returns false; an empty username with a working INI write
            // returns true.
            return overallSuccess;
        }


        /// <summary>
        /// 安全保存加密配置项到AppData和INI（双存储模式）
        /// </summary>
        /// <param name="key">键名</param>
        /// <param name="value">值（将被加密）</param>
        /// <param name="saveToIni">是否同时保存到INI备用文件</param>
        /// <returns>是否保存成功</returns>
        public static bool SaveEncryptedConfigSafe(string key, string value, bool saveToIni = true)
        {
            // Same flow as SaveConfigSafe. Only the INI value is encrypted, and the credential
            // store save again uses neither key nor value.
            var iniSuccess = true;
            var credentialSuccess = true;

            try
            {
                // 保存到 AppData 凭据仓库（统一数据源）
                if (!string.IsNullOrEmpty(username))
                {
                    SaveConfigToCredentialStore();
                }
                else
                {
                    credentialSuccess = false;
                }
            }
            catch (Exception)
            {
                credentialSuccess = false;
            }

            try
            {
                // INI备用存储（可选）
                if (saveToIni)
                {
                    WritePrivateProfileString(strSec, key, Encrypt(value), strFilePath);
                }
            }
            catch (Exception)
            {
                iniSuccess = false;
            }

            // 至少一个存储成功才算成功
            var overallSuccess = credentialSuccess || (saveToIni && iniSuccess);
            return overallSuccess;
        }



        /// <summary>
        /// 检查并修复数据一致性问题
        /// </summary>
        public static void CheckAndRepairDataConsistency()
        {
            try
            {
                // 检查 AppData 中的数据
                var lastUserCredential = Functions.CredentialStore.LoadLastUserCredential();
                // The in-memory user name is captured before ReadConfig, because the value of
                // username after that call is taken as the INI's user.
                var currentUsername = username;

                // 读取 INI 中的数据
                ReadConfig();
                // A repair is needed only when the stored credential and the INI both name a user
                // and the names differ, ignoring case.
                var globalUsername = username;
                // 检查数据一致性
                var needsRepair = false;
                // 用户名不一致时需要修复
                if (!string.IsNullOrEmpty(lastUserCredential.Username) && !string.IsNullOrEmpty(globalUsername) && !lastUserCredential.Username.Equals(globalUsername, StringComparison.OrdinalIgnoreCase))
                {
                    needsRepair = true;
                }

                if (needsRepair)
                {
                    // 以 AppData 为权威数据源
                    if (!string.IsNullOrEmpty(lastUserCredential.Username))
                    {
                        // The credential store wins: its record is applied over what ReadConfig
                        // loaded.
                        lastUserCredential.ApplyToService();
                    }
                    else if (!string.IsNullOrEmpty(globalUsername))
                    {
                        SaveConfigToCredentialStore();
                    }
                }

                // 保持用户记忆
                if (!string.IsNullOrEmpty(currentUsername) && currentUsername != username)
                {
                    // A non-empty user name from before the call is put back, while the other
                    // fields applied above stay. An exception at any step is swallowed and leaves
                    // earlier changes in place.
                    username = currentUsername;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取配置存储状态
        /// </summary>
        /// <returns>存储状态对象</returns>
        public static ConfigStorageStatus GetConfigStorageStatus()
        {
            // Each store is probed in its own try block, so a failure in one does not hide the
            // other's status.
            var status = new ConfigStorageStatus();

            try
            {
                // 检查 AppData 存储（统一凭据仓库）
                var userCredentials = Functions.CredentialStore.LoadCredentials();
                status.CredentialStoreAvailable = true;
                status.CredentialStoreUserCount = userCredentials.Count;
                // The last-user field takes the first entry LoadCredentials returns, or an empty
                // string when there is none.
                status.CredentialStoreLastUser = userCredentials.FirstOrDefault()?.Username ?? "";
            }
            catch (Exception ex)
            {
                status.CredentialStoreAvailable = false;
                status.CredentialStoreError = ex.Message;
            }

            try
            {
                // 统一使用 strSec 和 strFilePath
                status.IniFileAvailable = File.Exists(strFilePath);
                // The INI user is read only when the file exists; a missing file is reported as
                // unavailable with no error message.
                if (status.IniFileAvailable)
                {
                    // 使用 ContentValue 而不是 GetPrivateProfileString
                    status.IniFileLastUser = ContentValue(strSec, "username");
                }
            }
            catch (Exception ex)
            {
                status.IniFileAvailable = false;
                status.IniFileError = ex.Message;
            }

            return status;
        }
        
        /// <summary>
        /// Posts a status report to STATUS_LOG_API and reports the outcome to action as a MsgBase.
        /// The four required fields are always sent; traffic, ids, IP, device name and logs are
        /// added only when positive or non-empty, so zero traffic is omitted rather than sent as 0.
        /// When action is given, it runs through the UI dispatcher if an application exists, and
        /// its exceptions are swallowed.
        /// </summary>
        public static void SubmitStatusLog(string uid, string uuid, string session, string status,
            Action<MsgBase> action = null, long trafficUp = 0L, long trafficDown = 0L,
            string internalIP = "", string deviceName = "",
            int saasId = 0, int proxyId = 0, string logs = "")
        {
            try
            {

                var param = new Dictionary<string, string>
                {
                    {"uid", uid},
                    {"uuid", uuid},
                    {"session", session},
                    {"status", status}
                };

                // 添加可选参数
                if (trafficUp > 0) param.Add("traffic_up", trafficUp.ToString());
                if (trafficDown > 0) param.Add("traffic_down", trafficDown.ToString());
                if (!string.IsNullOrEmpty(internalIP)) param.Add("internal_ip", internalIP);
                if (!string.IsNullOrEmpty(deviceName)) param.Add("device_name", deviceName);

                if (saasId > 0) param.Add("saas_id", saasId.ToString());
                if (proxyId > 0) param.Add("proxy_id", proxyId.ToString());
                if (!string.IsNullOrEmpty(logs)) param.Add("logs", logs);

                // 使用异步方法提交状态日志到 STATUS_LOG_API
                Service.RestPOSTAsync(STATUS_LOG_API, param, (response) =>
                {
                    // Whenever this handler runs, a given action receives exactly one message,
                    // even for an empty or unparsable response.
                    MsgBase message = new MsgBase();
                    try
                    {
                        if (!string.IsNullOrEmpty(response))
                        {
                            var jsonResponse = JObject.Parse(response);
                            // A missing or null success field counts as failure, and the server's
                            // message field, or a default text, is reported.
                            var success = jsonResponse["success"]?.ToObject<bool>() ?? false;

                            if (success)
                            {
                                // CurrentConnectionStatus changes only after the server confirms
                                // success, so a failed report leaves the previous status in place.
                                message.State = MsgState.Susuccess;
                                message.Message = "状态日志上报成功";
                                // 保存当前连接状态到静态变量
                                CurrentConnectionStatus = status;
                            }
                            else
                            {
                                var messageText = jsonResponse["message"]?.ToString() ?? "状态日志上报失败";
                                message.State = MsgState.Error;
                                message.Message = messageText;
                            }
                        }
                        else
                        {
                            message.State = MsgState.Error;
                            message.Message = "服务器响应为空";
                        }
                    }
                    catch (Exception ex)
                    {
                        message.State = MsgState.Error;
                        message.Message = "解析响应时出错: " + ex.Message;
                    }

                    // 通过回调返回结果
                    // 使用Dispatcher.BeginInvoke确保在UI线程上执行回调，并且不阻塞主线程
                    if (action != null)
                    {
                        // BeginInvoke does not wait, so the response handler returns before the
                        // callback runs.
                        if (System.Windows.Application.Current != null)
                        {
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                                new Action(() => {
                                    try
                                    {
                                        action(message);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }));
                        }
                        else
                        {
                            // 如果Application.Current为null，直接执行回调
                            try
                            {
                                action(message);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // 通过回调返回异常信息
                MsgBase message = new MsgBase()
                {
                    State = MsgState.Error,
                    Message = "状态日志上报异常: " + ex.Message
                };
                // This path covers exceptions raised while building or starting the request, and
                // here the callback runs synchronously on the caller's thread, not through the
                // dispatcher.
                action?.Invoke(message);
            }
        }
    }
}
