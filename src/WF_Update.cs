using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CyleNor.UI;

namespace CyleNor
{
    /// <summary>下载新版本安装包（GetAppInfo 给出的地址），显示进度，可取消；完成后启动安装并退出程序。</summary>
    public sealed class WF_Update : WFDialog
    {
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly ProgressBar progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 12, 0, 6) };
        private readonly TextBlock status = new TextBlock { FontSize = 11 };

        public WF_Update()
        {
            DialogTitle = WFText.T("settings.system.new_version_available");
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = WFText.T("正在下载新版本") + " " + Service.remote_version, FontSize = 12 });
            body.Children.Add(progress);
            status.SetResourceReference(TextBlock.ForegroundProperty, "WF.MutedBrush");
            body.Children.Add(status);
            Body = body;
            Footer = FooterBar(null, MakeButton(WFText.T("取消"), "WF.Button", (s, e) => Close()));
            Loaded += async (s, e) => await DownloadAsync();
            Closed += (s, e) => cancel.Cancel();
        }

        private async Task DownloadAsync()
        {
            string file;
            try
            {
                Uri url = new Uri(Service.download_url);
                string name = Path.GetFileName(url.AbsolutePath);
                file = Path.Combine(Path.GetTempPath(), "WanFlowSetup-" + Service.remote_version + (Path.HasExtension(name) ? Path.GetExtension(name) : ".exe"));
                using (var client = new HttpClient())
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    response.EnsureSuccessStatusCode();
                    long total = response.Content.Headers.ContentLength ?? -1;
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = File.Create(file))
                    {
                        byte[] buffer = new byte[81920];
                        long done = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, cancel.Token);
                            done += read;
                            progress.IsIndeterminate = total <= 0;
                            if (total > 0) progress.Value = done * 100.0 / total;
                            status.Text = (done / 1024) + " KB" + (total > 0 ? " / " + (total / 1024) + " KB" : "");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                status.Text = WFText.T("settings.system.update_fetch_failed") + " " + ex.Message;
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                // 与主窗口退出时一样：先移除托盘图标，再结束进程
                WF_MainWindow.notifyIcon?.Dispose();
                WF_MainWindow.notifyIcon = null;
                Process.GetCurrentProcess().Kill();
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        }
    }
}
