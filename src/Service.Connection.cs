/*
 * Runs the local proxy core and provides the network, settings and logging helpers around it.
 * DoSockConnection waits for ConfigCoreYaml to report a generated config. It then, on a background
 * task and under ConnectionLifecycleLock, starts or reuses a hidden cmd.exe held in SockProcess
 * and types the core's start command into it. The core's output lines are scanned to empty the
 * config file and to turn error lines into short messages in sockConnectError; StopSockConnection,
 * StopWorkspaceEdge and StopSockConnectionTask stop it in increasingly forceful ways, and all four
 * check UseSingBox and switch to the flow/SingBoxCore branch. The remaining static helpers restore
 * adapter DNS over WMI, measure latency, call REST endpoints, read INI settings, hash and
 * DES-encrypt strings, sample adapter traffic counters, and queue debug and upload log entries
 * under their own locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using RestSharp;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Management;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Threading;

namespace CyleNor
{
    public static partial class Service
    {
        /// <summary>
        /// 开始连接：无界面实现，直接执行
        /// </summary>
        public static void DoSockConnection(Action<MsgBase> action, CancellationToken cancellationToken = default(CancellationToken))
        {
            // With UseSingBox set, the whole cmd.exe path below is skipped and DoFlowConnection
            // reports through the same callback and token.
            if (UseSingBox)
            {
                DoFlowConnection(action, cancellationToken);
                return;
            }
            // 程序启动，创建并启动配置生成任务
            ConfigCoreYaml(msg_Config =>
            {
                // ConfigCoreYaml calls back with the outcome of config generation. Only Susuccess
                // starts the core and Error is passed on; any other state leaves the switch
                // without calling action.
                switch (msg_Config.State)
                {
                    case MsgState.Susuccess:
                        // arch picks the folder under sock: 64-bit Windows runs
                        // sock\amd64\sock.exe, otherwise sock\i386\sock.exe. The folder name goes
                        // straight into the cd command built below.
                        string arch = "";
                        if (is64BitOS)
                        {
                            arch = "amd64";
                        }
                        else
                        {
                            arch = "i386";
                        }
                        // 添加适当的延时，避免资源竞争
                        Thread.Sleep(500);

                        // 在后台线程运行
                        System.Threading.Tasks.Task.Factory.StartNew(async () =>
                        {
                            // The start runs on a thread-pool task, so the config callback returns
                            // after its pause. StopSockConnection and StopWorkspaceEdge take the
                            // same lock, so a stop cannot interleave with half-set StartInfo or a
                            // half-written command.
                            lock (ConnectionLifecycleLock)
                            {
                            // Cancellation is checked only here, once the lock is held. A token
                            // cancelled after this point does not stop the start. A start
                            // cancelled here reports Error without touching the process.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                action.Invoke(new MsgBase { State = MsgState.Error, Message = "连接已取消" });
                                return;
                            }
                            OV_Status = "开始连接";
                            ifOutPut = false;
                            // cmd.exe receives this as typed input. cd /d changes drive and folder
                            // together, and & then runs sock.exe in the architecture folder with
                            // the arguments -d config.
                            string command = "cd /d " + AppDomain.CurrentDomain.BaseDirectory + "sock\\" + arch + " &sock.exe -d config";
                            // SocksProcessRun tells whether the shell in SockProcess is already
                            // alive. If it is, the command is only written again to its stdin,
                            // because StartInfo and the output handlers are set up once per
                            // Process object and StopSockConnection leaves that shell running.
                            if (SocksProcessRun == false)
                            {
                                SockProcess.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + "sock\\";
                                SockProcess.StartInfo.FileName = "cmd.exe";
                                // UseShellExecute must be false for the stream redirection below
                                // to be allowed.
                                SockProcess.StartInfo.UseShellExecute = false;
                                SockProcess.StartInfo.RedirectStandardInput = true;
                                SockProcess.StartInfo.RedirectStandardOutput = true;
                                SockProcess.StartInfo.RedirectStandardError = true;
                                SockProcess.StartInfo.CreateNoWindow = true;

                                // Handlers are attached and reads begun only after Start succeeds.
                                // If Start returns false, SocksProcessRun stays false and no
                                // command is written, so the next call tries to start the shell
                                // again.
                                if (SockProcess.Start())
                                {
                                    SocksProcessRun = true;
                                    SockProcess.OutputDataReceived += SockProcess_OutputDataReceived;
                                    // stderr goes to the same handler, so core errors written
                                    // there still end up in sockConnectError.
                                    SockProcess.ErrorDataReceived += SockProcess_OutputDataReceived; // 同时收集标准错误

                                    // The asynchronous line readers keep both redirected pipes
                                    // drained on background threads, so output from the core
                                    // cannot fill a pipe and block it.
                                    SockProcess.BeginOutputReadLine();
                                    SockProcess.BeginErrorReadLine();
                                    SockProcess.StandardInput.WriteLine(command);
                                }
                            }
                            else
                            {
                                SockProcess.StandardInput.WriteLine(command);
                            }
                            // This only marks the command as sent; whether the core actually came
                            // up shows later in its output lines.
                            OV_Status = GetLocalizedString("Main_Status_Connecting");
                            }
                            // Success here means the start command was handed to the shell. It is
                            // reported after the lock is released, so the callback does not run
                            // while ConnectionLifecycleLock is held.
                            action.Invoke(new MsgBase { State = MsgState.Susuccess });
                        });
                        break;
                    // A config generation failure reaches the caller with the generator's own
                    // message, and no process is started or written to.
                    case MsgState.Error:
                        // 反馈给页面
                        action.Invoke(new MsgBase { State = MsgState.Error, Message = msg_Config.Message });
                        break;
                }
            }, cancellationToken);
        }

        // 进程输出绑定事件：只判断核心是否启动成功/失败
        private static void SockProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Runs on a thread-pool thread for each stdout and stderr line of the shell and the
            // core. A null Data marks the end of a stream and is skipped along with empty lines.
            if (!string.IsNullOrEmpty(e.Data))
            {
                // 当检测到核心启动成功时，清理配置文件
                if (e.Data.Contains("Start initial Compatible provider default") || e.Data.Contains("RESTful API listening at"))
                {
                    // Either marker line is taken as the core having finished loading. The config
                    // file at filePath is then emptied through clearYaml while the core keeps
                    // running.
                    clearYaml();
                }

                // 检测错误信息
                if (e.Data.Contains("level=error") || e.Data.Contains("level=fatal"))
                {
                    // Only the latest error or fatal line is kept: each one overwrites the
                    // previous value of sockConnectError with its short form.
                    sockConnectError = ExtractErrorMessage(e.Data);
                }
            }
        }

        /// <summary>
        /// 从错误输出中提取简洁的错误信息
        /// </summary>
        private static string ExtractErrorMessage(string output)
        {
            // The try turns any unexpected failure in the string handling into the fixed
            // unknown-error text, so nothing escapes into the output event.
            try
            {
                // 查找 msg=" 开始的部分
                int msgStart = output.IndexOf("msg=\"");
                if (msgStart >= 0)
                {
                    int startIndex = msgStart + 5; // "msg=\"" 的长度
                    // The message runs up to the next double quote after the opening one. endIndex
                    // > startIndex also rejects an empty msg="", which falls through to the
                    // raw-line fallback.
                    int endIndex = output.IndexOf("\"", startIndex);
                    if (endIndex > startIndex)
                    {
                        string errorMsg = output.Substring(startIndex, endIndex - startIndex);

                        // 精确匹配端口占用错误
                        if (errorMsg.Contains("bind: address already in use") ||
                            errorMsg.Contains("Only one usage of each socket address"))
                        {
                            return "端口被其他程序占用";
                        }

                        // 端口权限错误
                        if (errorMsg.Contains("listen tcp") && errorMsg.Contains("permission denied"))
                        {
                            return "端口权限不足，请尝试使用大于1024的端口";
                        }

                        // TUN 权限错误
                        if (errorMsg.Contains("Access is denied") ||
                            errorMsg.Contains("operation not permitted"))
                        {
                            return "TUN 模式需要管理员权限";
                        }
                        //创建 TUN 设备失败
                        if (errorMsg.Contains("failed to create TUN") || errorMsg.Contains("create tun device"))
                        {
                            return "TUN 设备创建失败，请检查网卡驱动";
                        }

                        // TUN 设备占用
                        if (errorMsg.Contains("tun: device busy") ||
                            errorMsg.Contains("device or resource busy"))
                        {
                            return "TUN 设备被占用，请检查其他软件";
                        }

                        // wintun.dll 错误
                        if (errorMsg.Contains("wintun.dll") ||
                            errorMsg.Contains("wintun not found"))
                        {
                            return "缺少 WinTun 驱动，请重新安装";
                        }

                        // 常见配置错误
                        if (errorMsg.Contains("Parse config error") ||
                            errorMsg.Contains("yaml:"))
                        {
                            return "网络服务配置错误";
                        }

                        if (errorMsg.Contains("unknown proxy type"))
                        {
                            return "网络服务配置错误";
                        }

                        if (errorMsg.Contains("missing") && errorMsg.Contains("server"))
                        {
                            return "网络服务配置错误";
                        }

                        if (errorMsg.Contains("invalid port"))
                        {
                            return "网络服务配置错误";
                        }

                        // Both words may appear anywhere in the message. These broad pairs come
                        // after the specific port and TUN checks, so they do not take over those
                        // messages.
                        if (errorMsg.Contains("rule") && errorMsg.Contains("error"))
                        {
                            return "网络服务配置错误";
                        }
                        if (errorMsg.Contains("provider") && errorMsg.Contains("failed"))
                        {
                            return "网络服务配置错误";
                        }

                        // 系统资源错误
                        if (errorMsg.Contains("out of memory"))
                        {
                            return "内存不足";
                        }

                        if (errorMsg.Contains("too many open files"))
                        {
                            return "打开文件数过多，请重启应用";
                        }

                        // A message that matched nothing still gets a fixed generic text instead
                        // of the raw line. The raw-line fallback below applies only when no
                        // msg="..." pair was found.
                        return "其他错误";
                    }
                }

                // Without a usable msg field, the raw line is returned cut to its first 100
                // characters plus ..., so a 250-character line comes back as 103 characters.
                return output.Length > 100 ? output.Substring(0, 100) + "..." : output;
            }
            catch
            {
                return "未知错误";
            }
        }

        /// <summary>
        /// Truncates the file at filePath to zero length instead of deleting it. Every failure, a
        /// locked file or a missing folder included, is swallowed, and the file is then left as it
        /// was.
        /// </summary>
        public static void clearYaml()
        {
            try
            {
                try
                {
                    File.WriteAllText(filePath, string.Empty);
                }
                catch (IOException)
                {
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 根据语言设置获取本地化字符串
        /// </summary>
        private static string GetLocalizedString(string key)
        {

            // 默认使用中文
            string lang = string.IsNullOrEmpty(applang) ? "zh-CN" : applang;
            // 加载对应的资源字典
            ResourceDictionary dict = new ResourceDictionary();
            // An empty applang falls back to zh-CN, giving lang/Resources.zh-CN.xaml. A fresh
            // ResourceDictionary is built and loaded on every call; nothing is cached between
            // status updates.
            Uri dictUri = new Uri($"lang/Resources.{lang}.xaml", UriKind.Relative);

            try
            {
                // Setting Source loads the XAML. A missing file or bad markup throws and becomes
                // an empty string, as does a key that is absent or not a string, so callers always
                // get non-null text.
                dict.Source = dictUri;
                return dict[key] as string ?? "";
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 停止连接：无界面实现，直接执行
        /// </summary>
        public static void StopSockConnection()
        {
            // Takes the same lock as the start task, so a stop waits for a start in progress to
            // finish writing its command. Monitor locks are re-entrant, which lets
            // StopWorkspaceEdge call this while already holding the lock.
            lock (ConnectionLifecycleLock)
            {
            // The flow branch stops SingBoxCore and turns the system proxy off only if the flow
            // path had turned it on. It then does the same status, monitoring, log and timer reset
            // as every other exit below.
            if (UseSingBox)
            {
                SingBoxCore.Stop();
                if (_flowSystemProxyOn) { DisableSystemProxy(); _flowSystemProxyOn = false; }
                SocksProcessRun = false;
                OV_Status = GetLocalizedString("Main_Status_UnConnected");
                ifConnect = false;
                // 关闭调试实时监控
                StopDebugRealTimeMonitoring();
                // 清空待处理日志和已上报日志记录
                ClearPendingLogs();
                // timeCount is zeroed before the timer stops. The if_timer_check_init guard skips
                // a timer that was never set up, and the empty catch keeps any timer error from
                // aborting the stop.
                try { if (if_timer_check_init) { timeCount = 0; timer_check.Stop(); } } catch { }
                return;
            }
            // Nothing can be signalled because no shell was started or SockProcess is null, so
            // only the shared state is reset.
            if (!SocksProcessRun || SockProcess == null)
            {
                OV_Status = GetLocalizedString("Main_Status_UnConnected");
                ifConnect = false;
                // 关闭调试实时监控
                StopDebugRealTimeMonitoring();
                // 清空待处理日志和已上报日志记录
                ClearPendingLogs();
                try { if (if_timer_check_init) { timeCount = 0; timer_check.Stop(); } } catch { }
                return;
            }

            try
            {
                // HasExited throws InvalidOperationException on a Process that was never started;
                // the catch below turns that into SocksProcessRun = false.
                if (SockProcess.HasExited)
                {
                    // The shell has already exited, so SocksProcessRun is cleared and the next
                    // DoSockConnection calls Start again instead of writing to a dead stdin.
                    SocksProcessRun = false;
                    OV_Status = GetLocalizedString("Main_Status_UnConnected");
                    ifConnect = false;
                    // 关闭调试实时监控
                    StopDebugRealTimeMonitoring();
                    // 清空待处理日志和已上报日志记录
                    ClearPendingLogs();
                    try { if (if_timer_check_init) { timeCount = 0; timer_check.Stop(); } } catch { }
                    return;
                }

                // Stops the core the way a console Ctrl+C would. This process attaches to the
                // shell's console and sets its own Ctrl+C handling to ignore, so it is not stopped
                // too. It then sends Ctrl+C to group 0, meaning every process on that console,
                // waits briefly and restores its own handling.
                AttachConsole(SockProcess.Id);
                SetConsoleCtrlHandler(IntPtr.Zero, true);
                GenerateConsoleCtrlEvent(0, 0);
                Thread.Sleep(10);
                SetConsoleCtrlHandler(IntPtr.Zero, false);
            }
            catch (InvalidOperationException)
            {
                // A failure to attach or signal only clears SocksProcessRun, so the next start
                // launches a new shell. The finally block below still resets the status.
                SocksProcessRun = false;
            }
            catch (Exception)
            {
                SocksProcessRun = false;
            }
            finally
            {
                // Runs after success and after every caught failure. After a successful signal
                // SocksProcessRun stays true, so the next start reuses the same shell; status
                // text, ifConnect, debug monitoring, pending logs and timer are reset either way.
                OV_Status = GetLocalizedString("Main_Status_UnConnected");
                ifConnect = false;
                // 关闭调试实时监控
                StopDebugRealTimeMonitoring();
                // 清空待处理日志和已上报日志记录
                ClearPendingLogs();
                try { if (if_timer_check_init) { timeCount = 0; timer_check.Stop(); } } catch { }
            }
            }
        }

        /// <summary>
        /// 停止工作台专属内核，返回后才允许重新启动系统引擎。
        /// </summary>
        public static void StopWorkspaceEdge()
        {
            // Holds ConnectionLifecycleLock for the whole sequence, the nested StopSockConnection
            // included, so no start can run between the stop, the kill and the replacement of
            // SockProcess.
            lock (ConnectionLifecycleLock)
            {
                // On the flow path there is no shell to kill: stopping the core is enough, and
                // both flags are cleared again after the stop.
                if (UseSingBox)
                {
                    StopSockConnection();
                    SocksProcessRun = false;
                    ifConnect = false;
                    return;
                }

                // The flag is read before StopSockConnection, because that call can clear it when
                // the shell has exited or signalling fails. The kill below depends on whether a
                // shell had been launched at all.
                var ownProcessActive = SocksProcessRun;
                StopSockConnection();

                // If the shell is still alive after the Ctrl+C attempt, taskkill /T /F ends it
                // together with every child process, the core included.
                if (ownProcessActive && SockProcess != null && !SockProcess.HasExited)
                {
                    // SocksProcessRun is set back to true before the kill. If either wait below
                    // throws, the state still says a shell is running, and a retry goes through
                    // this kill path again.
                    SocksProcessRun = true;
                    using (var kill = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = System.IO.Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                        Arguments = "/PID " + SockProcess.Id + " /T /F",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }))
                    {
                        // taskkill gets 8 seconds to finish. A failed launch (null) or a timeout
                        // throws and leaves SockProcess as it is.
                        if (kill == null || !kill.WaitForExit(8000))
                        {
                            throw new InvalidOperationException("边缘加速内核仍在退出，请稍后重试");
                        }
                    }
                    // After taskkill returns, the shell itself gets one more second to be seen as
                    // exited. Otherwise this throws instead of disposing a live process.
                    if (!SockProcess.WaitForExit(1000))
                    {
                        throw new InvalidOperationException("边缘加速内核尚未停止");
                    }
                }

                // The old Process is disposed and replaced with an unstarted one. The next
                // DoSockConnection then sets up StartInfo and attaches the output handlers on a
                // new object instead of reusing the killed shell.
                if (SockProcess != null)
                {
                    SockProcess.Dispose();
                }
                SockProcess = new System.Diagnostics.Process();
                SocksProcessRun = false;
                ifConnect = false;
            }
        }

        /// <summary>
        /// 异步关闭
        /// </summary>
        public static void StopSockConnectionTask()
        {
            // Unlike StopSockConnection, this takes no lock and does not touch status, ifConnect
            // or timers. The flow branch only stops SingBoxCore and the system proxy it turned on.
            if (UseSingBox)
            {
                SingBoxCore.Stop();
                if (_flowSystemProxyOn) { DisableSystemProxy(); _flowSystemProxyOn = false; }
                SocksProcessRun = false;
                return;
            }
            try
            {
                // Kills every process whose image is sock.exe, not only the one this class
                // started; /f forces it without a chance to shut down.
                string command = "taskkill /f /im sock.exe";

                // 启动 CMD 进程
                System.Diagnostics.Process proc = new System.Diagnostics.Process
                {
                    StartInfo =
                    {
                        FileName = "cmd.exe",
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                // The command goes through a separate hidden cmd.exe. The exit line ends that
                // shell, which is what lets ReadToEnd below return.
                proc.Start();

                // 发送命令并退出
                proc.StandardInput.WriteLine(command);
                proc.StandardInput.WriteLine("exit"); // 确保 CMD 关闭，避免卡在交互窗口

                // 捕获 CMD 窗口的输出信息
                string output = proc.StandardOutput.ReadToEnd();

                // 等待进程退出
                proc.WaitForExit();
                // Pending logs are cleared only after the kill has finished. SocksProcessRun and
                // SockProcess are left unchanged here.
                proc.Close();
                ClearPendingLogs();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 检查输入的字符串是否是正确的IP地址
        /// </summary>
        /// <param name="strLocalIP">输入的IP地址</param>
        /// <returns>返回是否合法的标志</returns>
        public static bool IsRightIPv4(string strLocalIP)
        {
            //检查本IP地址的合法性
            bool IPv4Test = true;
            // The unescaped dots in the pattern match any character, so the split check below is
            // what actually requires three dots. For example, 1a2.3.4 matches the pattern as 1, a,
            // 2, ., 3, ., 4 but splits into only three parts and is rejected.
            Regex RegexIPv4Whole = new Regex(@"^[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}$");

            if (RegexIPv4Whole.IsMatch(strLocalIP))
            {
                //按"."分段，每一段的数值应该在0-255之间
                string[] strNumberArray = strLocalIP.Split('.');

                // Four parts means Length 4, so the value compared against 3 is Length - 1.
                int intLengthOfSplitArray = strNumberArray.Length - 1;
                if (3 == intLengthOfSplitArray)
                {
                    for (int i = 0; i < strNumberArray.Length; i++)
                    {
                        if (Convert.ToInt32(strNumberArray[i]) > 255)
                        {
                            IPv4Test = false;
                        }
                    }
                }
                else
                {
                    IPv4Test = false;
                }
            }
            else
            {
                IPv4Test = false;
            }

            return IPv4Test;
        }

        /// <summary>
        /// 异步 TCP Ping 检测
        /// </summary>
        /// <param name="ipAddress">主机 IP 或域名</param>
        /// <param name="port">TCP 端口</param>
        /// <param name="timeout">超时时间（毫秒）</param>
        /// <returns>Tuple(是否连接成功, 连接用时（毫秒）)</returns>
        public static Task<Tuple<bool, long>> PingAsync(string ipAddress, int port, int timeout = 5000)
        {
            // StartNew runs the whole check, the blocking wait included, on a thread-pool thread.
            // Awaiting callers are not blocked, but each check holds a pool thread for up to
            // timeout milliseconds.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // The stopwatch starts before BeginConnect, so for a host name the time
                    // includes the DNS lookup as well as the TCP handshake.
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();

                    using (TcpClient client = new TcpClient())
                    {
                        // 异步连接
                        IAsyncResult asyncResult = client.BeginConnect(ipAddress, port, null, null);
                        // Waits at most timeout ms for the connect to finish. A timeout returns
                        // (false, 0), and leaving the using block closes the socket, which
                        // abandons the pending attempt.
                        bool connected = asyncResult.AsyncWaitHandle.WaitOne(timeout);

                        if (!connected)
                        {
                            return new Tuple<bool, long>(false, 0);
                        }

                        // EndConnect rethrows a refused or failed connection, which the catch
                        // turns into (false, 0). Only a completed handshake returns the elapsed
                        // time, for example (true, 42).
                        client.EndConnect(asyncResult);
                        stopwatch.Stop();
                        return new Tuple<bool, long>(true, stopwatch.ElapsedMilliseconds);
                    }
                }
                catch
                {
                    return new Tuple<bool, long>(false, 0);
                }
            });
        }

        /// <summary>
        /// 测试服务器延迟
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static string Ping(string ip)
        {
            string result;
            try
            {
                // Up to three ICMP echoes of 350 ms each are tried in turn. The round-trip time of
                // the first success is returned in ms as text. If all three fail the result is
                // 999, so a host that never answers takes about 1.05 seconds.
                Ping ping = new Ping();
                PingReply pingReply = ping.Send(ip, 350);
                if (pingReply.Status == IPStatus.Success)
                {
                    return pingReply.RoundtripTime.ToString();
                }

                Ping ping1 = new Ping();
                PingReply pingReply1 = ping1.Send(ip, 350);
                if (pingReply1.Status == IPStatus.Success)
                {
                    return pingReply1.RoundtripTime.ToString();
                }

                Ping ping2 = new Ping();
                PingReply pingReply2 = ping2.Send(ip, 350);
                if (pingReply2.Status == IPStatus.Success)
                {
                    return pingReply2.RoundtripTime.ToString();
                }

                result = "999";
            }
            catch
            {
                // Exceptions, such as a host name that cannot be resolved, also give 999, so
                // callers see no difference between an error and a timeout.
                result = "999";
            }

            return result;
        }

        /// <summary>
        /// 转义 WQL 字符串中的特殊字符
        /// </summary>
        private static string EscapeWql(string value)
        {
            // Backslashes are doubled before quotes are escaped; in the other order, the backslash
            // added before each quote would itself be doubled. So a'b\c becomes a\'b\\c, and null
            // stays null.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// 设置DNS服务器(指定)
        /// </summary>
        /// <param name="networkAdapterId"></param>
        /// <param name="dnsServers"></param>
        public static void SetDnsServer(string networkAdapterId, string[] dnsServers)
        {
            // The adapter configuration is selected by its SettingID, quoted into the WQL filter
            // after escaping. Every matching configuration gets the new search order, and when
            // none matches nothing changes.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID='" + EscapeWql(networkAdapterId) + "'");
            foreach (ManagementObject networkAdapter in searcher.Get())
            {
                ManagementBaseObject setDNS = networkAdapter.GetMethodParameters("SetDNSServerSearchOrder");
                setDNS["DNSServerSearchOrder"] = dnsServers;
                // SetDNSServerSearchOrder replaces the whole list in the given order. Its return
                // value is ignored, so a change the system refuses is not reported here.
                networkAdapter.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
            }
        }

        /// <summary>
        /// 判断DNS是否接管
        /// </summary>
        public static void checkDNS()
        {
            // Only when forced DNS was on (forceDNS is exactly 1) does this put the adapter's DNS
            // back to the values ReadConfig loaded from dnsp and dnso.
            if (forceDNS == "1")
            {
                // A saved primary equal to localGateway with no secondary is taken as the
                // automatic setting, so the adapter goes back to DHCP. Any other pair is written
                // back as a static list, including an empty second entry.
                if (originDNS1 == localGateway && originDNS2 == "")
                {
                    SetDnsServerAutomatic(localAdapterGUID);
                }
                else
                {
                    string[] myString = { originDNS1, originDNS2 };
                    SetDnsServer(localAdapterGUID, myString);
                }
            }
        }

        /// <summary>
        /// 设置DNS服务器(自动获取)
        /// </summary>
        /// <param name="networkAdapterId"></param>
        public static void SetDnsServerAutomatic(string networkAdapterId)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID='" + EscapeWql(networkAdapterId) + "'");
            foreach (ManagementObject networkAdapter in searcher.Get())
            {
                ManagementBaseObject setDNS = networkAdapter.GetMethodParameters("SetDNSServerSearchOrder");
                // A null search order clears the static DNS list, and EnableDHCP then switches the
                // configuration to DHCP. Both calls run for each matching configuration, and their
                // results are ignored.
                setDNS["DNSServerSearchOrder"] = null;
                networkAdapter.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
                ManagementBaseObject setEnableDHCP = networkAdapter.GetMethodParameters("EnableDHCP");
                networkAdapter.InvokeMethod("EnableDHCP", setEnableDHCP, null);
            }
        }

        /// <summary>
        /// 子网掩码转换
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="subnetMask"></param>
        /// <returns></returns>
        public static string GetIPStatus(string ipAddress, string subnetMask)
        {
            try
            {
                // 将 IP 地址和子网掩码转换为字节数组
                byte[] ipAddressBytes = System.Net.IPAddress.Parse(ipAddress).GetAddressBytes();
                byte[] subnetMaskBytes = System.Net.IPAddress.Parse(subnetMask).GetAddressBytes();

                // 进行位运算
                byte[] networkAddressBytes = new byte[ipAddressBytes.Length];
                byte[] broadcastAddressBytes = new byte[ipAddressBytes.Length];
                for (int i = 0; i < ipAddressBytes.Length; i++)
                {
                    networkAddressBytes[i] = (byte)(ipAddressBytes[i] & subnetMaskBytes[i]);
                    broadcastAddressBytes[i] = (byte)(ipAddressBytes[i] | ~subnetMaskBytes[i]);
                }

                // 转换为IPAddress
                System.Net.IPAddress networkAddress = new System.Net.IPAddress(networkAddressBytes);
                System.Net.IPAddress broadcastAddress = new System.Net.IPAddress(broadcastAddressBytes);

                // 将网络地址以字符串的形式返回
                string NetAddress = networkAddress.ToString();
                try
                {
                    NetAddress = LongToip(ipToLong(networkAddress.ToString()));
                }
                catch
                {
                    NetAddress = networkAddress.ToString();
                }

                return NetAddress;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Turns a decimal string back into dotted form by taking 8 bits at a time from the top, so
        /// 3232236033 becomes 192.168.1.1. Only the low 32 bits are used, and long.Parse throws on
        /// non-numeric text.
        /// </summary>
        private static string LongToip(string ip)
        {
            long ipToNumber = long.Parse(ip);
            StringBuilder sb = new StringBuilder();
            sb.Append((ipToNumber >> 24) & 0xFF).Append(".");
            sb.Append((ipToNumber >> 16) & 0xFF).Append(".");
            sb.Append((ipToNumber >> 8) & 0xFF).Append(".");
            sb.Append((ipToNumber >> 0) & 0xFF);

            return sb.ToString();
        }

        private static string ipToLong(string ip)
        {
            long number = 0;
            string[] ipStrArr = ip.Split('.');
            number = long.Parse(ipStrArr[0]) << 24 | long.Parse(ipStrArr[1]) << 16 | long.Parse(ipStrArr[2]) << 8 | long.Parse(ipStrArr[3]) + 1;
            return number.ToString();
        }

        /// <summary>
        /// Deletes one IPv4 route through a hidden cmd.exe running route delete ip mask mask.
        /// Loopback is skipped and every failure is swallowed, so the caller never learns whether
        /// the route existed.
        /// </summary>
        private static void LocalRouteDel(string ip, string mask)
        {
            if (ip == "127.0.0.1")
            {
                return;
            }
            // 只接受合法的 IP 地址，避免命令注入
            System.Net.IPAddress parsedAddress;
            // Both values must parse as IP addresses, or nothing runs. The shared out variable is
            // never read; only the two parse results matter.
            if (!System.Net.IPAddress.TryParse(ip, out parsedAddress) || !System.Net.IPAddress.TryParse(mask, out parsedAddress))
            {
                return;
            }
            try
            {
                string command = "route delete " + ip + " mask " + mask;

                // 启动 CMD 进程
                System.Diagnostics.Process proc = new System.Diagnostics.Process
                {
                    StartInfo =
                    {
                        FileName = "cmd.exe",
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                proc.Start();

                // 发送命令并退出
                proc.StandardInput.WriteLine(command);
                proc.StandardInput.WriteLine("exit"); // 确保 CMD 关闭，避免卡在交互窗口

                // 捕获 CMD 窗口的输出信息
                string output = proc.StandardOutput.ReadToEnd();

                // 等待进程退出
                proc.WaitForExit();
                // ReadToEnd returns only when the shell exits after the exit line, so the route
                // command has finished by this point. Its output text is not inspected.
                proc.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 发送Rest请求(GET)
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string RestGET(string url, string parameters)
        {
            try
            {
                // This sets the process-wide default protocols for every later
                // ServicePointManager-based connection, not only for this request. The try stops a
                // runtime that rejects a flag from aborting the call.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
            try
            {
                // parameters is appended as raw text, so callers pass it already formed, for
                // example api/list plus ?id=3; nothing is encoded. An empty string leaves url
                // unchanged, and a null one appends nothing.
                if (parameters != "")
                {
                    url = url + parameters;
                }
                // A new client is built for each call, with a 5000 ms timeout. When a token is
                // present, it is sent in a custom TOKEN header.
                RestClient client = new RestClient(url);
                client.Proxy = null;
                client.Timeout = 5000;
                RestRequest request = new RestRequest(Method.GET);
                if (user_token != "")
                {
                    request.AddHeader("TOKEN", user_token);
                }
                // Execute reports HTTP and transport failures in the response instead of throwing,
                // so the caller gets Content as it is, error bodies included. Only exceptions
                // thrown before that reach the catch and give an empty string.
                return client.Execute(request).Content;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 发送Rest请求(GET)
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string RestGETOffical(string url, string parameters)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
            try
            {
                // Same URL rules as RestGET: parameters is appended raw, and empty or null leaves
                // url unchanged.
                if (parameters != "")
                {
                    url = url + parameters;
                }
                RestClient client = new RestClient(url);
                client.Proxy = null;
                client.Timeout = 5000;
                RestRequest request = new RestRequest(Method.GET);
                // Sends the token as a bearer Authorization header. abc becomes Bearer abc,
                // leading spaces are trimmed first, and a value that already starts with Bearer in
                // any letter case is sent unchanged.
                if (user_token != "")
                {
                    string bearerToken = user_token;
                    if (!user_token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    {
                        bearerToken = "Bearer " + user_token.TrimStart();
                    }
                    request.AddHeader("Authorization", bearerToken);
                }
                return client.Execute(request).Content;
            }
            catch (Exception)
            {
                return "";
            }
        }


        /// <summary>
        /// 发送Rest请求(POST)
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string RestPOSTOffical(string url, Dictionary<string, string> ParameterDic)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {
            }
            try
            {
                RestClient client = new RestClient(url);
                client.Proxy = null;
                client.Timeout = 5000;
                RestRequest request = new RestRequest(Method.POST);
                // Parameters are sent form-encoded in the body. The token goes into Authorization
                // exactly as stored, without the Bearer prefix that RestGETOffical adds.
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                if (user_token != "")
                {
                    request.AddHeader("Authorization", user_token);
                }
                // A null or empty dictionary posts a request with no form fields.
                if (ParameterDic != null && ParameterDic.Count > 0)
                {
                    foreach (var item in ParameterDic)
                    {
                        request.AddParameter(item.Key, item.Value);
                    }
                }
                return client.Execute(request).Content;
            }
            catch (Exception)
            {
                return "";
            }
        }


        /// <summary>
        /// Form POST with the token in the TOKEN header, like RestGET. ParameterDic must not be
        /// null: a null dictionary throws inside the try, and the call returns an empty string
        /// without sending anything.
        /// </summary>
        public static string RestPOST(string url, Dictionary<string, string> ParameterDic)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {
            }
            try
            {
                RestClient client = new RestClient(url);
                client.Proxy = null;
                client.Timeout = 5000;
                RestRequest request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                if (user_token != "")
                {
                    request.AddHeader("TOKEN", user_token);
                }
                if (ParameterDic.Count > 0)
                {
                    foreach (var item in ParameterDic)
                    {
                        request.AddParameter(item.Key, item.Value);
                    }
                }
                return client.Execute(request).Content;
            }
            catch (Exception)
            {
                return "";
            }
        }


        /// <summary>
        /// 读Config配置
        /// </summary>
        /// <param name="Section"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string ContentValue(string Section, string key)
        {
            try
            {
                // Reads one INI value through the Win32 GetPrivateProfileString from strFilePath.
                // A missing file, section or key gives the empty default, and a value longer than
                // the 2048-character buffer comes back cut to fit.
                StringBuilder temp = new StringBuilder(2048);
                GetPrivateProfileString(Section, key, "", temp, 2048, strFilePath);
                return temp.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        public static void ReadConfig()
        {
            try
            {
                // Without the file, every setting keeps its current value. With it, each key is
                // read in turn. ContentValue already returns empty on failure, so a missing key
                // reads as empty and falls to the default chosen for that setting.
                if (System.IO.File.Exists(strFilePath))
                {
                    // The INI section is named after the file, so a file named settings.ini is
                    // read from section [settings].
                    strSec = System.IO.Path.GetFileNameWithoutExtension(strFilePath);
                    //读取登录token
                    try
                    {
                        // The stored token is Base64 DES text. Decrypt returns null for text that
                        // is not valid Base64; ToString then throws and the catch leaves
                        // user_token empty, so the REST helpers send no token header.
                        user_token = Decrypt(ContentValue(strSec, "token")).ToString();
                    }
                    catch
                    {
                        user_token = "";
                    }
                    //读取是否开启系统代理
                    try
                    {
                        // Only the exact text 1 turns the system proxy option on. A missing key
                        // reads as empty and gives false, and the exit setting below follows the
                        // same rule.
                        if (ContentValue(strSec, "proxy") == "1")
                        {
                            EnableProxy = true;
                        }
                        else
                        {
                            EnableProxy = false;
                        }
                    }
                    catch
                    {
                        EnableProxy = false;
                    }

                    //读取退出时是否断开连接
                    if (ContentValue(strSec, "exit") == "1")
                    {
                        CloseOnExit = true;
                    }
                    else
                    {
                        CloseOnExit = false;
                    }

                    //代理端口
                    try
                    {
                        ProxyPort = ContentValue(strSec, "proxyport");
                    }
                    catch
                    {
                        ProxyPort = "8019";
                    }
                    // An empty port, whether missing or blank in the file, falls back to 8019. Any
                    // other text is kept without checking that it is a number.
                    if (ProxyPort == "")
                    {
                        ProxyPort = "8019";
                    }
                    //代理用户名
                    try
                    {
                        username = ContentValue(strSec, "username");
                    }
                    catch
                    {
                        username = "";
                    }
                    //强制DNS
                    try
                    {
                        // forceDNS, dnsp and dnso feed checkDNS, which only acts when fdns is
                        // exactly 1.
                        forceDNS = ContentValue(strSec, "fdns");
                    }
                    catch
                    {
                        forceDNS = "";
                    }
                    //DNS1
                    try
                    {
                        originDNS1 = ContentValue(strSec, "dnsp");
                    }
                    catch
                    {
                        originDNS1 = "";
                    }
                    //DNS2
                    try
                    {
                        originDNS2 = ContentValue(strSec, "dnso");
                    }
                    catch
                    {
                        originDNS2 = "";
                    }
                    //默认服务器
                    try
                    {
                        lc_select_server_id = ContentValue(strSec, "server");
                    }
                    catch
                    {
                        lc_select_server_id = "";
                    }
                    //默认分流规则
                    try
                    {
                        lc_select_rule_id = ContentValue(strSec, "rule_id");
                    }
                    catch
                    {
                        lc_select_rule_id = "";
                    }
                    //默认语言
                    try
                    {
                        applang = ContentValue(strSec, "lang");
                    }
                    catch
                    {
                        applang = "";
                    }
                    //读取是否开启智能加速
                    try
                    {
                        // smart, rmd and smartbypass default to on: anything but the exact text 0,
                        // a missing key included, turns them on. This is the reverse of the proxy
                        // and exit settings.
                        if (ContentValue(strSec, "smart") == "0")
                        {
                            SmartAccl = false;
                        }
                        else
                        {
                            SmartAccl = true;
                        }
                    }
                    catch
                    {
                        SmartAccl = true;
                    }
                    //默认启用远程DNS
                    try
                    {
                        if (ContentValue(strSec, "rmd") == "0")
                        {
                            RemoteDNS = false;
                        }
                        else
                        {
                            RemoteDNS = true;
                        }
                    }
                    catch
                    {
                        RemoteDNS = true;
                    }
                    //DNS泄露防护绕过
                    try
                    {
                        if (ContentValue(strSec, "smartbypass") == "0")
                        {
                            GEOIP_CN_DIRECT = false;
                        }
                        else
                        {
                            GEOIP_CN_DIRECT = true;
                        }
                    }
                    catch
                    {
                        GEOIP_CN_DIRECT = true;
                    }
                }

            }
            catch
            {

            }

        }

        /// <summary>
        /// MD5加密字符串
        /// </summary>
        /// <returns></returns>
        public static string EncryptString(string str)
        {
            try
            {
                //创建MD5对象
                MD5 md5 = MD5.Create();

                // 将字符串转换成字节数组
                byte[] byteOld = Encoding.UTF8.GetBytes(str);

                // 调用加密方法
                byte[] byteNew = md5.ComputeHash(byteOld);

                // 将加密结果转换为字符串
                StringBuilder sb = new StringBuilder();
                // MD5 of the UTF-8 bytes is written as lowercase hex, two digits per byte via x2,
                // so the 16 hash bytes give 32 characters and a byte 0x0a is written 0a.
                foreach (byte b in byteNew)
                {
                    // 将字节转换成16进制表示的字符串，
                    sb.Append(b.ToString("x2"));
                }

                // 返回加密的字符串
                return sb.ToString();
            }
            catch (Exception)
            {
                // A failure, such as a null input, returns a fixed 32-character string instead of
                // throwing, so callers cannot tell it from a real hash by its length.
                return "00000aaaaa11111bbbbb22222ccccc33";
            }
        }

        /// <summary>
        /// des 加密
        /// </summary>
        /// <param name="PlainText"></param>
        /// <returns></returns>
        public static string Encrypt(string PlainText)
        {
            // The ASCII bytes of Key serve as both the DES key and the IV. Both arrays hold the
            // same bytes, so their order in CreateEncryptor makes no difference. DES accepts only
            // 8-byte keys, and Decrypt must use the same value.
            string Key = "KEY_HERE";
            byte[] bIV = Encoding.ASCII.GetBytes(Key);
            byte[] bValue = Encoding.ASCII.GetBytes(Key);
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, DES.CreateEncryptor(bIV, bValue), CryptoStreamMode.Write);
            StreamWriter sw = new StreamWriter(cs);
            // The text goes through a StreamWriter (UTF-8) into the encrypting stream. The writer
            // must be flushed before FlushFinalBlock, or its buffered characters would miss the
            // final padded block.
            sw.Write(PlainText);
            sw.Flush();
            cs.FlushFinalBlock();
            sw.Flush();
            // GetBuffer can be longer than the data written, so only the first Length bytes are
            // Base64-encoded.
            return Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
        }

        /// <summary>
        /// des 解密
        /// </summary>
        /// <param name="CypherText"></param>
        /// <returns></returns>
        public static string Decrypt(string CypherText)
        {
            try
            {
                // Mirrors Encrypt with the same key and IV. Invalid Base64 returns null, while a
                // later failure such as bad padding from other data returns an empty string;
                // ReadConfig turns both into an empty token.
                string Key = "KEY_HERE";
                byte[] bIV = Encoding.ASCII.GetBytes(Key);
                byte[] bValue = Encoding.ASCII.GetBytes(Key);
                byte[] bytIn;
                try
                {
                    bytIn = Convert.FromBase64String(CypherText);
                }
                catch
                {
                    return null;
                }

                MemoryStream msIn = new MemoryStream(bytIn);
                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
                CryptoStream csIn = new CryptoStream(msIn, DES.CreateDecryptor(bIV, bValue), CryptoStreamMode.Read);
                StreamReader swIn = new StreamReader(csIn);
                // ReadToEnd pulls the whole ciphertext through the decryptor and decodes it as
                // UTF-8, which matches the StreamWriter used in Encrypt.
                return swIn.ReadToEnd();
            }
            catch
            {
                return "";
            }
        }


        /// <summary>
        /// Samples cumulative IPv4 byte counters of the tunnel adapter and stores per-call changes
        /// in traffic_up_delta and traffic_down_delta. Mode 5 matches the adapter by name or
        /// description, Mode 1 by the TAP description, and any other Mode leaves every counter
        /// untouched. Errors while listing adapters are swallowed.
        /// </summary>
        public static void GetGlobalNetworkFlow()
        {
            if (Mode == "5")
            {
                try
                {
                    NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface adapter in nics)
                    {
                        // In Mode 5, traffic_up and traffic_down hold the adapter's raw totals,
                        // and each delta is the change since the previous call. If the adapter was
                        // recreated and its counter started over, the negative difference is
                        // clamped to 0 for that call.
                        if (adapter.Name == "SydaTec" || adapter.Description.Contains("FlowEngine") || adapter.Description.Contains("Meta Tunnel"))
                        {
                            IPv4InterfaceStatistics interfaceStatistics = adapter.GetIPv4Statistics();
                            long up = interfaceStatistics.BytesSent;
                            long down = interfaceStatistics.BytesReceived;
                            traffic_up_delta = up - last_traffic_up;
                            traffic_down_delta = down - last_traffic_down;
                            if (traffic_up_delta < 0) traffic_up_delta = 0;
                            if (traffic_down_delta < 0) traffic_down_delta = 0;
                            // 上一秒总流量（持久化更新）
                            traffic_up = up;
                            traffic_down = down;
                            last_traffic_up = up;
                            last_traffic_down = down;
                        }
                    }
                }
                catch
                {
                }
                ;
            }
            else if (Mode == "1")
            {
                try
                {
                    NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface adapter in nics)
                    {
                        if (adapter.Description.ToString() == "TAP-Windows Adapter V9")
                        {
                            IPv4InterfaceStatistics interfaceStatistics = adapter.GetIPv4Statistics();
                            long up = interfaceStatistics.BytesSent;
                            long down = interfaceStatistics.BytesReceived;
                            // In Mode 1, a baseline is taken from the first reading, with 0
                            // meaning none yet. traffic_down then becomes bytes since that
                            // baseline: baseline 1000000 and reading 1250000 give 250000. A
                            // reading below the baseline, as after an adapter reset, starts a new
                            // baseline.
                            if (default_traffic_down == 0)
                            {
                                default_traffic_down = down;
                                last_traffic_down = 0;
                            }
                            else if (down < default_traffic_down)
                            {
                                default_traffic_down = down;
                                last_traffic_down = 0;
                            }
                            else
                            {
                                traffic_down = down - default_traffic_down;
                            }

                            if (default_traffic_up == 0)
                            {
                                default_traffic_up = up;
                                last_traffic_up = 0;
                            }
                            else if (up < default_traffic_up)
                            {
                                default_traffic_up = up;
                                last_traffic_up = 0;
                            }
                            else
                            {
                                traffic_up = up - default_traffic_up;
                            }

                            // 上一秒总流量（持久化更新）
                            traffic_up_delta = traffic_up - last_traffic_up;
                            traffic_down_delta = traffic_down - last_traffic_down;
                            if (traffic_up_delta < 0) traffic_up_delta = 0;
                            if (traffic_down_delta < 0) traffic_down_delta = 0;
                            last_traffic_up = traffic_up;
                            last_traffic_down = traffic_down;
                        }
                    }
                }
                catch
                {
                }
                ;
            }
        }

        /// <summary>
        /// 日志统计更新事件
        /// </summary>
        public static event EventHandler LogStatisticsUpdated;

        /// <summary>
        /// 日志统计是否启用
        /// </summary>
        public static bool LogStatisticsEnabled => _logStatisticsEnabled;





        /// <summary>
        /// 日志更新事件参数
        /// </summary>
        public class LogUpdatedEventArgs : EventArgs
        {
            /// <summary>
            /// Both values are fixed when the object is built. AllLogs is the whole accumulated
            /// text at that moment, so it grows with every entry handlers receive.
            /// </summary>
            public string NewLogLine { get; }
            public string AllLogs { get; }

            public LogUpdatedEventArgs(string newLogLine, string allLogs)
            {
                NewLogLine = newLogLine;
                AllLogs = allLogs;
            }
        }

        /// <summary>
        /// 日志更新事件 - 实时推送
        /// </summary>
        public static event EventHandler<LogUpdatedEventArgs> LogUpdated;

        /// <summary>
        /// 触发日志更新事件
        /// </summary>
        private static void OnLogUpdated(string newLogLine, string allLogs)
        {
            // A static event has no instance, so sender is always null; the null-conditional skips
            // raising the event when no handler is attached.
            LogUpdated?.Invoke(null, new LogUpdatedEventArgs(newLogLine, allLogs));
        }


        /// <summary>
        /// 手动添加日志条目 - 用于显示连接状态等信息
        /// </summary>
        public static void AddManualLog(string logLevel, string logMessage)
        {
            try
            {
                // Uses local time at one-second resolution, so a call with INFO produces a line
                // shaped [yyyy-MM-dd HH:mm:ss] [INFO] message.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var logLine = $"[{timestamp}] [{logLevel}] {logMessage}";

                // LogUpdated handlers run inside LogLock on the calling thread, so a slow handler
                // holds up every other writer of AccumulatedDebugLogs. Each call also builds a new
                // string of the whole log.
                lock (LogLock)
                {
                    AccumulatedDebugLogs.AppendLine(logLine);

                    // 触发日志更新事件 - 实时推送
                    var allLogs = AccumulatedDebugLogs.ToString();
                    OnLogUpdated(logLine, allLogs);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 启用日志上传功能
        /// </summary>
        public static void EnableLogUpload()
        {
            // The flag is set before StartAutoRetry runs, so entries arriving once retrying begins
            // are already accepted by AddLogToUploadQueue.
            IsLogUploadEnabled = true;
            StartAutoRetry();
        }

        /// <summary>
        /// 禁用日志上传功能
        /// </summary>
        public static void DisableLogUpload()
        {
            // The flag is cleared first, so new entries are refused while retrying stops and the
            // queue is emptied.
            IsLogUploadEnabled = false;
            StopAutoRetry();


            // 清空待上传队列，避免在未启用时继续堆积
            ClearPendingLogs();
        }

        /// <summary>
        /// 添加日志到上传队列
        /// </summary>
        public static void AddLogToUploadQueue(string logLevel, string logMessage)
        {
            // While uploading is off, entries are dropped rather than held, and empty messages are
            // dropped in every case.
            if (!IsLogUploadEnabled)
            {
                return;
            }

            // 过滤空消息，确保只上传有效的日志
            if (string.IsNullOrEmpty(logMessage))
            {
                return;
            }

            try
            {
                // Each entry carries the user, device and session identifiers plus a UTC timestamp
                // in ISO 8601 form with milliseconds and a trailing Z. This differs from the local
                // time used by AddManualLog.
                var entry = new LogEntry(
                    uid,
                    user_token,
                    device_uuid,
                    app_session,
                    DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    localIP,
                    logLevel,
                    logMessage
                );

                // All queue work happens under LogUploadLock. Expired entries, stale pending ones
                // and old hashes are pruned first, then the new entry is skipped if its Hash is
                // already in UploadedLogHashes. That check covers uploaded entries only, not ones
                // still pending.
                lock (LogUploadLock)
                {
                    // 清理过期的日志条目
                    CleanExpiredLogs();
                    CleanPendingLogs();
                    CleanUploadedHashes();

                    // 检查是否已经上传过（基于去重哈希）
                    if (!UploadedLogHashes.Contains(entry.Hash))
                    {
                        PendingLogs.Add(entry);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
