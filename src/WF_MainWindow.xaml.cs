/*
 * Hosts the main shell window: a left navigation that swaps cached pages into ContentArea, a user
 * card, a tunnel-status indicator refreshed once a second, and a tray icon that keeps the app
 * alive while the window is hidden. Page instances and the tray icon live in static fields, so
 * they outlive one window and are reused when a new window is opened after an account switch. Page
 * events are routed through the static Current reference, so they reach whichever window is live.
 * On load the window sets the language, user card, timer, tray icon and node list before showing
 * the gateway page. Closing hides to the tray, kills the process, or, after switch or logout,
 * really closes and raises SessionEnded.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNor.Config;
using CyleNor.Controls;
using CyleNor.UI;

namespace CyleNor
{
    /// <summary>
    /// WF_MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class WF_MainWindow : Window
    {
        /// <summary>
        /// Ticks once a second on the UI thread to refresh the tunnel indicator; started in
        /// Window_Loaded and stopped both in the Closed handler and on the switch/logout closing
        /// path.
        /// </summary>
        private readonly DispatcherTimer statusTimer = new DispatcherTimer 
        { 
            Interval = TimeSpan.FromSeconds(1) 
        };
        
        /// <summary>
        /// Raised with "Switch" or "Logout" just before the window closes itself at the end of
        /// SwitchAccount or Logout, so a subscriber can tell which of the two ended the session.
        /// </summary>
        public delegate void SessionEndedHandler(string value);
        public event SessionEndedHandler SessionEnded;
        
        // 当前显示的页面
        private System.Windows.Controls.UserControl _currentPage;
        
        // 单态访问器
        private bool isSwitchOrLogout = false;
        /// <summary>
        /// Pages are static and created lazily, so they survive this window closing and are reused
        /// by the next WF_MainWindow; their event handlers therefore call through Current rather
        /// than capturing this.
        /// </summary>
        private static DashboardPage _dashboardPage;
        private static SaaSServicePage _saasServicePage;
        private static SettingsPage _settingsPage;
        private static LogsPage _logsPage;
        private static DevicesPage _devicesPage;
        
        /// <summary>
        /// Static so only one tray icon exists for the process; InitializeTrayIcon returns early
        /// while it is set, and every close path that ends the window disposes it and sets it back
        /// to null.
        /// </summary>
        public static NotifyIcon notifyIcon;
        
        // 单例实例，用于页面事件回调
        private static WF_MainWindow Current;
        
        public WF_MainWindow()
        {
            this.InitializeComponent();
            // Set before anything else so event handlers on the static pages, which call
            // Current?.ShowX, target this newest window.
            Current = this;
            WorkspaceVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            
            // 添加状态和用户信息更新的定时器
            statusTimer.Tick += (s, e) => 
            {
                UpdateTunnelStatus();
            };
            
            // 监听语言变更
            WFText.Instance.PropertyChanged += OnLanguageChanged;
            // Unhooks from the language singleton so the closed window is not kept alive or
            // updated by later language changes.
            Closed += (s, e) =>
            {
                WFText.Instance.PropertyChanged -= OnLanguageChanged;
                statusTimer.Stop();
                // Only clears Current if it still points here, so a newer window that already
                // replaced it keeps its reference.
                if (ReferenceEquals(Current, this)) Current = null;
            };
        }
        
        /// <summary>
        /// Any property change on WFText.Instance re-renders the three texts this window translates
        /// itself: user role, tunnel status and page title.
        /// </summary>
        private void OnLanguageChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateUserCard();
            UpdateTunnelStatus();
            UpdatePageTitle();
        }
        
        // 窗口加载完成后初始化
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 加载语言资源
            LoadLanguageResource();
            
            // 刷新用户信息
            UpdateUserCard();
            
            // 开启定时器
            statusTimer.Start();
            
            // 首次更新工作区连接状态
            UpdateTunnelStatus();
            
            // 初始化托盘图标
            InitializeTrayIcon();
            
            // 异步初始化节点列表
            InitializeNodeList();
            
            // 刷新一次分流规则
            Service.GetSiteRule(msgRule => {
                // The rule callback may arrive off the UI thread; Invoke marshals the write back
                // to the dispatcher before touching the shared config.
                this.Dispatcher.Invoke(() =>
                {
                    if (msgRule.State != MsgState.Susuccess)
                    {
                        // On any non-success result the remote site rule content is cleared to an
                        // empty string rather than keeping an older value.
                        SockConfig.sock_content_site_remote = "";
                    }
                });
            });

            // 默认显示工作区页
            if (_saasServicePage == null)
            {
                // The first window creates the gateway page; a later window finds the static
                // instance and only asks it to redraw its rules.
                _saasServicePage = new SaaSServicePage();
            }
            else
            {
                _saasServicePage.RefreshRuleDisplay();
            }
            // 同步按钮状态
            nav_gateway.IsChecked = true;

            // Navigates directly as well as checking nav_gateway, since Nav_Checked returns early
            // until IsLoaded is true.
            NavigateToPage(_saasServicePage);
        }
        
        // 加载语言资源
        private void LoadLanguageResource()
        {
            try
            {
                // Falls back to "zh-CN" when no language is stored; for example "en-US" resolves
                // to /lang/Resources.en-US.xaml below.
                var languageCode = string.IsNullOrEmpty(Service.applang) ? "zh-CN" : Service.applang;
                WFText.Instance.Language = languageCode;
                
                // 移除旧语言字典
                var oldDict = this.Resources.MergedDictionaries
                    .FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("Resources."));
                // Only the first merged dictionary whose source contains "Resources." is removed,
                // so exactly one language dictionary is swapped and other merged dictionaries
                // stay.
                if (oldDict != null)
                    this.Resources.MergedDictionaries.Remove(oldDict);

                // If loading this dictionary throws, the catch swallows it after the old one was
                // already removed, leaving texts to whatever other dictionaries supply.
                this.Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri($"/lang/Resources.{languageCode}.xaml", UriKind.Relative)
                });
            }
            catch (Exception)
            {
                // 加载语言资源失败时的错误处理
            }
        }
        
        // 更新用户卡片
        private void UpdateUserCard()
        {
            // Prefers user_name, then phone; e.g. user_name "bob" shows "bob" with initial "B",
            // and if both are empty the card shows "User" and "U".
            var displayName = !string.IsNullOrEmpty(Service.user_name) ? Service.user_name : Service.phone;
            tb_username.Text = string.IsNullOrEmpty(displayName) ? "User" : displayName;
            tb_avatar_initial.Text = string.IsNullOrEmpty(displayName) ? "U" : displayName.Substring(0, 1).ToUpperInvariant();
            tb_user_role.Text = IsAdmin ? WFText.T("组织管理员") : WFText.T("组织成员");
        }

        /// <summary>
        /// Case-insensitive, so "Admin" and "ADMIN" also count; any other value, including null,
        /// yields the member label.
        /// </summary>
        private static bool IsAdmin => string.Equals(Service.user_role, "admin", StringComparison.OrdinalIgnoreCase);
        
        // 更新工作区连接状态显示
        private void UpdateTunnelStatus()
        {
            // Either the classic connection flag or an active mesh client counts as connected.
            var connected = Service.ifConnect || CyleNor.Mesh.MeshClient.Shared.Active;
            var busy = SaaSServicePage.ConnectionBusy;
            // Busy wins over connected: while SaaSServicePage reports a change in progress the dot
            // is muted and the text says it is updating, even if a tunnel is up.
            tunnel_dot.Fill = connected && !busy
                ? (Brush)FindResource("WF.GreenBrush")
                : (Brush)FindResource("WF.MutedBrush");
            tunnel_text.Text = busy
                ? WFText.T("正在更新连接状态")
                : connected
                    ? WFText.T("安全隧道已连接")
                    : WFText.T("安全隧道未连接");
        }
        
        // 初始化节点列表
        private void InitializeNodeList()
        {
            // Only when a server with a name is selected does the code check it against the cached
            // list; otherwise it goes straight to fetching nodes.
            if (Service.SelectVPN != null && !string.IsNullOrEmpty(Service.SelectVPN.Name))
            {
                // 如果VPN列表不为空，且包含选中的VPN，则使用选中的VPN；否则清除选中状态
                if (Service.VpnList != null && Service.VpnList.Count > 0)
                {
                    // A selected server still present in a non-empty cached list means nothing to
                    // do, and the fetch below is skipped entirely.
                    if (Service.VpnList.Any(n => n.Id == Service.SelectVPN.Id))
                    {
                        // 不用调整，界面里会显示本地选中的节点线路
                        return;
                    }
                    else
                    {
                        // 已选中的VPN不在列表中，则清除选中状态
                        Service.SelectVPN = new VPNClass();
                        // Clearing both the selected object and its stored id keeps them
                        // consistent; if the cached list was null or empty the selection is kept
                        // and the fetch runs.
                        Service.lc_select_server_id = "";
                    }
                }
            }

            // 获取节点列表
            Service.GetNodeList(msg =>
            {
                // The node-list callback is marshalled to the UI thread before telling the gateway
                // page whether the load succeeded.
                this.Dispatcher.Invoke(() =>
                {
                    if (_saasServicePage != null)
                    {
                        // The page is told only success or failure; the message body is not passed
                        // on.
                        _saasServicePage.OnNodeListLoaded(msg.State == MsgState.Susuccess);
                    }
                });
            });
        }
        
        // 页面导航
        private void NavigateToPage(System.Windows.Controls.UserControl page)
        {
            // Setting _currentPage first lets UpdatePageTitle pick the matching title; if anything
            // throws, the content area shows the exception message instead of a page.
            try
            {
                _currentPage = page;
                ContentArea.Content = page;
                UpdatePageTitle();
            }
            catch (Exception ex)
            {
                // 页面加载失败时显示简单的错误信息
                ContentArea.Content = new TextBlock
                {
                    Text = "页面加载失败: " + ex.Message,
                    Margin = new Thickness(20),
                    TextWrapping = TextWrapping.Wrap
                };
            }
        }
        
        // 更新页面标题
        private void UpdatePageTitle()
        {
            // Titles come from the type of the current page; an unknown page type leaves the
            // previous title unchanged.
            if (_currentPage is SaaSServicePage)
                tb_page_title.Text = WFText.T("tab.saas.title");
            else if (_currentPage is DashboardPage)
                tb_page_title.Text = WFText.T("组织信息");
            else if (_currentPage is LogsPage)
                tb_page_title.Text = WFText.T("连接分析");
            else if (_currentPage is DevicesPage)
                tb_page_title.Text = WFText.T("登录设备");
            else if (_currentPage is SettingsPage)
                tb_page_title.Text = WFText.T("系统设置");
        }

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events fired while the XAML is still initialising are ignored, so no page is
            // built before the window has loaded.
            if (!IsLoaded) return;
            if (sender == nav_gateway) ShowGateway();
            else if (sender == nav_organization) ShowOrganization();
            else if (sender == nav_logs) ShowLogs();
            else if (sender == nav_devices) ShowDevices();
            else if (sender == nav_settings) ShowSettings();
        }

        private void ShowGateway()
        {
            if (_saasServicePage == null) _saasServicePage = new SaaSServicePage();
            nav_gateway.IsChecked = true;
            NavigateToPage(_saasServicePage);
        }

        private void ShowOrganization()
        {
            // The organization page is built once with a GoToDevices hook; on each later visit it
            // is reset so it re-initialises its content.
            if (_dashboardPage == null)
            {
                _dashboardPage = new DashboardPage();
                _dashboardPage.GoToDevices += () => Current?.ShowDevices();
            }
            else _dashboardPage.ResetInitialization();
            nav_organization.IsChecked = true;
            NavigateToPage(_dashboardPage);
        }

        private void ShowLogs()
        {
            if (_logsPage == null)
            {
                _logsPage = new LogsPage();
                // The logs page can send the user back to the gateway, again via Current so the
                // live window responds.
                _logsPage.GoToGateway += () => Current?.ShowGateway();
            }
            nav_logs.IsChecked = true;
            NavigateToPage(_logsPage);
        }

        private void ShowDevices()
        {
            if (_devicesPage == null) _devicesPage = new DevicesPage();
            nav_devices.IsChecked = true;
            NavigateToPage(_devicesPage);
        }

        private void ShowSettings()
        {
            if (_settingsPage == null)
            {
                _settingsPage = new SettingsPage();
                // Language changes from the settings page are forwarded to
                // SettingsPage_LanguageChanged on the live window.
                _settingsPage.LanguageChanged += new LanguageChangedHandler(code => Current?.SettingsPage_LanguageChanged(code));
            }
            nav_settings.IsChecked = true;
            NavigateToPage(_settingsPage);
        }
        
        // 键盘快捷键支持
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Shortcuts need Ctrl held, and are ignored while typing in a TextBox so Ctrl+digit in
            // text fields is not taken over.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || e.OriginalSource is System.Windows.Controls.TextBox)
                return;
            switch (e.Key)
            {
                case Key.D1: case Key.NumPad1: ShowGateway(); break;
                case Key.D2: case Key.NumPad2: ShowOrganization(); break;
                case Key.D3: case Key.NumPad3: ShowLogs(); break;
                case Key.D4: case Key.NumPad4: ShowDevices(); break;
                // Ctrl+1 to Ctrl+4 map to gateway, organization, logs and devices; settings has no
                // shortcut, and unmatched keys return without marking the event handled.
                default: return;
            }
            e.Handled = true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Switch and logout set this flag before calling Close, so this path lets the close go
            // through and releases the timer and tray icon.
            if (isSwitchOrLogout)
            {
                // 切换账号或退出使用到的流程
                statusTimer.Stop();
                if (notifyIcon != null)
                {
                    notifyIcon.Dispose();
                    notifyIcon = null;
                }
                e.Cancel = false;
                return;
            }

            // While the workspace connection is up the window refuses to close or hide and tells
            // the user to stop it first.
            if (SaaSServicePage.HasWorkspaceConnection)
            {
                e.Cancel = true;
                WFAlert.Info(this, GetLocalizedString("Main_Speed_NeedStopSaaS"));
                return;
            }
            // With CloseOnExit set the tray icon is removed before the whole process is killed, so
            // no stale icon stays in the notification area.
            if (Service.CloseOnExit)
            {
                if (notifyIcon != null)
                {
                    notifyIcon.Dispose();
                    notifyIcon = null;
                }
                Process.GetCurrentProcess().Kill();
                e.Cancel = false;
            }
            else
            {
                // Otherwise the close is cancelled and the window hides to the tray, showing a
                // one-second balloon if the tray icon exists.
                e.Cancel = true; //点击关闭按钮隐藏窗口
                this.Hide(); //隐藏主窗体
                this.ShowInTaskbar = false;
                if (notifyIcon != null)
                {
                    notifyIcon.BalloonTipTitle = GetLocalizedString("AppName");
                    notifyIcon.BalloonTipText = GetLocalizedString("AppRunBack");
                    notifyIcon.ShowBalloonTip(1000); //显示托盘气泡提示
                }
            }
        }
        private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts only from a pressed left button outside text boxes, so text
            // selection still works.
            if (e.ButtonState == MouseButtonState.Pressed && !(e.OriginalSource is System.Windows.Controls.TextBox))
            {
                // DragMove can throw if the button is no longer down by the time it runs; the
                // exception is ignored.
                try { DragMove(); } catch { }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { this.closeWanFlowWindows(); }
        private void Minimize_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }

        /// <summary>
        /// Shared by the close button and the tray menu; mirrors Window_Closing but asks for
        /// confirmation before killing the process and does not show the tray balloon.
        /// </summary>
        private void closeWanFlowWindows()
        {
            if (SaaSServicePage.HasWorkspaceConnection)
            {
                WFAlert.Info(this, GetLocalizedString("Main_Speed_NeedStopSaaS"));
                return;
            }
            if (Service.CloseOnExit)
            {
                // The process is killed only if the user confirms; declining leaves the window as
                // it is.
                if (WFAlert.Confirm(this, GetLocalizedString("Main_Close_Confirm"), WFText.T("确定要退出 WanFlow 吗？"), WFText.T("退出")))
                    Process.GetCurrentProcess().Kill();
            }
            else
            {
                // Hides without going through Window_Closing, keeping the window alive for
                // RestoreFromTray.
                this.Hide();
                this.ShowInTaskbar = false;
            }
        }
        #region 账号与登录/登出

        private void UserCard_Click(object sender, RoutedEventArgs e)
        {
            var displayName = !string.IsNullOrEmpty(Service.user_name) ? Service.user_name : Service.phone;

            var body = new StackPanel();
            if (!string.IsNullOrEmpty(Service.company))
            {
                body.Children.Add(new TextBlock
                {
                    Text = Service.company,
                    FontSize = 12,
                    Foreground = (Brush)FindResource("WF.MutedBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 16),
                });
            }

            body.Children.Add(new WFDetailRow { Title = WFText.T("user.detail.role"), Value = IsAdmin ? WFText.T("组织管理员") : WFText.T("组织成员") });
            body.Children.Add(new WFDetailRow { Title = WFText.T("user.detail.email"), Value = string.IsNullOrEmpty(Service.email) ? "—" : Service.email });
            body.Children.Add(new WFDetailRow { Title = WFText.T("user.detail.phone"), Value = string.IsNullOrEmpty(Service.phone) ? "—" : Service.phone });
            // A device limit of 0 is shown as unlimited; any other value is printed as is.
            body.Children.Add(new WFDetailRow { Title = WFText.T("user.detail.max_devices"), Value = Service.user_max_count == 0 ? WFText.T("user.detail.unlimited") : Service.user_max_count.ToString() });
            body.Children.Add(new WFDetailRow { Title = WFText.T("user.detail.bandwidth"), Value = BandwidthText() });

            // The face-verification row is built by hand as a DockPanel with the label docked left
            // and a green or amber status on the right.
            var faceVerified = Service.FaceVerified;
            var faceDock = new DockPanel { MinHeight = 36 };
            var faceLeft = new TextBlock
            {
                Text = WFText.T("user.detail.face_verify"),
                FontSize = 12,
                Foreground = (Brush)FindResource("WF.MutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(faceLeft, Dock.Left);
            faceDock.Children.Add(faceLeft);
            faceDock.Children.Add(new TextBlock
            {
                Text = faceVerified ? WFText.T("user.detail.verified") : WFText.T("user.detail.not_verified"),
                FontSize = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(faceVerified
                    ? System.Windows.Media.Color.FromRgb(0x36, 0x90, 0x78)
                    : System.Windows.Media.Color.FromRgb(0x97, 0x72, 0x2F)),
            });
            body.Children.Add(faceDock);

            // A modal dialog owned by this window; its footer buttons close it first and then
            // start the switch or logout flow.
            var dialog = new WFDialog
            {
                DialogTitle = string.IsNullOrEmpty(displayName) ? WFText.T("user.detail.title") : displayName,
                DialogWidth = 460,
                Body = body,
                Owner = this,
            };

            var changeBtn = WFDialog.MakeButton(WFText.T("切换账号"), "WF.ButtonGhost", (s, a) =>
            {
                dialog.Close();
                this.SwitchAccount();
            });
            var logoutBtn = new System.Windows.Controls.Button { Content = IconText("logout", WFText.T("退出登录")) };
            // Uses a resource reference so the danger style follows theme changes.
            logoutBtn.SetResourceReference(FrameworkElement.StyleProperty, "WF.ButtonDanger");
            logoutBtn.Click += (s, a) =>
            {
                dialog.Close();
                this.Logout();
            };
            dialog.Footer = WFDialog.FooterBar(changeBtn, logoutBtn);

            dialog.ShowDialog();
        }

        private static string BandwidthText()
        {
            // Account-level limits override the plan limits when set; e.g. accountUploadMbps null
            // and upload_limit 0 gives up = 0.
            var up = Service.accountUploadMbps ?? Service.upload_limit;
            var down = Service.accountDownloadMbps ?? Service.download_limit;
            // With up 0 and down 100 only the download part is added; with both at or below zero
            // the unlimited text is returned.
            if (up <= 0 && down <= 0) return WFText.T("user.detail.bandwidth_unlimited");
            var parts = new System.Collections.Generic.List<string>();
            if (up > 0) parts.Add(WFText.F("user.detail.bandwidth_up", up));
            if (down > 0) parts.Add(WFText.F("user.detail.bandwidth_down", down));
            return string.Join(" / ", parts);
        }

        /// <summary>带图标的按钮内容：图标 + 文本。</summary>
        private static StackPanel IconText(string icon, string text)
        {
            // Horizontal panel with a 14-pixel icon and a 6-pixel gap before the text, both
            // vertically centred.
            var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            p.Children.Add(new WFIcon { Icon = icon, Size = 14, VerticalAlignment = VerticalAlignment.Center });
            p.Children.Add(new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            return p;
        }

        /// <summary>切换账号：退出当前账号，关闭本窗口回到登录页。</summary>
        private void SwitchAccount()
        {
            // Refuses to switch accounts while the workspace connection is active.
            if (SaaSServicePage.HasWorkspaceConnection)
            {
                WFAlert.Info(this, WFText.T("alert.message.logout_while_connected"));
                return;
            }

            if (!WFAlert.Confirm(this, WFText.T("切换账号？"), WFText.T("将退出当前账号并返回登录页。"), null, null, false))
                return;

            // Set before any async work so the Close at the end passes straight through
            // Window_Closing.
            isSwitchOrLogout = true;
            try
            {
                // AutoLogin is turned off on the saved credential; any failure loading or saving
                // it is ignored and the switch continues.
                var credential = Functions.CredentialStore.LoadUserCredential(Service.username);
                credential.AutoLogin = false;
                Functions.CredentialStore.SaveUserCredential(credential);
            }
            catch
            {
            }

            // Only the device logout is sent here; its callback runs on the dispatcher whatever
            // the result.
            Service.UserAppDeviceLogout(msgLogout =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Local session state is cleared even if the server call failed; a failure
                    // message, when present, is shown before leaving.
                    Service.SelectVPN = new VPNClass();
                    Service.lc_select_server_id = "";
                    Service.VpnList.Clear();
                    Service.username = "";
                    Service.user_token = "";
                    Service.user_token_type = "";
                    if (msgLogout.State != MsgState.Susuccess && !string.IsNullOrEmpty(msgLogout.Message))
                        WFAlert.Info(this, msgLogout.Message);
                    // SessionEnded is raised before the tray icon is disposed and the window
                    // closed.
                    this.SessionEnded?.Invoke("Switch");
                    if (notifyIcon != null)
                    {
                        notifyIcon.Dispose();
                        notifyIcon = null;
                    }
                    this.Close();
                });
            }, Service.device_uuid);
        }

        /// <summary>退出登录：退出后关闭本窗口回到登录页。</summary>
        private void Logout()
        {
            // Same guard as SwitchAccount: no logout while the workspace connection is active.
            if (SaaSServicePage.HasWorkspaceConnection)
            {
                WFAlert.Info(this, WFText.T("alert.message.logout_while_connected"));
                return;
            }

            if (!WFAlert.Confirm(this, WFText.T("退出登录？"), WFText.T("alert.message.confirm_logout"), WFText.T("退出登录"), null, true))
                return;

            // As in SwitchAccount, the flag lets Window_Closing close for real, and AutoLogin is
            // cleared on a best-effort basis.
            isSwitchOrLogout = true;
            try
            {
                var credential = Functions.CredentialStore.LoadUserCredential(Service.username);
                credential.AutoLogin = false;
                Functions.CredentialStore.SaveUserCredential(credential);
            }
            catch
            {
            }

            // Logout chains two calls: device logout first, then, from its callback on the UI
            // thread, the user logout.
            Service.UserAppDeviceLogout(msgLogout =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    Service.UserLogout(msgUserLogout =>
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            // Only an Error state triggers the alert; the session is cleared and
                            // the window closed in every case.
                            if (msgUserLogout.State == MsgState.Error)
                                WFAlert.Info(this, "退出登录失败: " + msgUserLogout.Message);
                            Service.SelectVPN = new VPNClass();
                            Service.lc_select_server_id = "";
                            Service.VpnList.Clear();
                            Service.username = "";
                            Service.user_token = "";
                            Service.user_token_type = "";
                            this.SessionEnded?.Invoke("Logout");
                            if (notifyIcon != null)
                            {
                                notifyIcon.Dispose();
                                notifyIcon = null;
                            }
                            this.Close();
                        });
                    });
                });
            }, Service.device_uuid);
        }
        #endregion
        
        private void SettingsPage_LanguageChanged(string languageCode)
        {
            // Stores the new code first because LoadLanguageResource reads Service.applang.
            Service.applang = languageCode;
            LoadLanguageResource();
            
            // 通知工作区页和设置页面更新语言
            if (_saasServicePage != null)
            {
                _saasServicePage.RefreshLocalizedText();
            }
            
            if (_settingsPage != null)
            {
                _settingsPage.RefreshLocalizedText();
            }
            
            // 刷新组织信息页的图片
            if (_dashboardPage != null && _currentPage is DashboardPage)
            {
                // Image sources are saved and restored around re-navigation so the organization
                // page keeps its images after the language reload.
                _dashboardPage.SaveImageSources();
                NavigateToPage(_dashboardPage);
                _dashboardPage.RestoreImageSources();
            }
            
            // 更新当前标题
            UpdatePageTitle();
        }
        
        // 获取本地化字符串的辅助方法
        private string GetLocalizedString(string key)
        {
            // Lookup order is merged dictionaries, then this window's own resources, then
            // application resources; empty strings are skipped, and the key itself is returned if
            // nothing matches.
            try
            {
                // 首先尝试从当前窗口的资源合并词中查找
                foreach (ResourceDictionary dict in this.Resources.MergedDictionaries)
                {
                    // The first merged dictionary with a non-empty string for the key wins, so the
                    // language dictionary can be shadowed by one earlier in the list.
                    if (dict.Contains(key))
                    {
                        if (dict[key] is string value && !string.IsNullOrEmpty(value))
                            return value;
                    }
                }
                // 尝试从当前窗口的资源中查找
                if (this.Resources.Contains(key))
                {
                    if (this.Resources[key] is string value && !string.IsNullOrEmpty(value))
                        return value;
                }
                // 尝试从应用程序资源中查找
                try
                {
                    // FindResource throws for a missing key; the inner catch turns that into
                    // falling through to return the key.
                    var message = System.Windows.Application.Current.FindResource(key) as string;
                    if (!string.IsNullOrEmpty(message))
                        return message;
                }
                catch { }
                // 如果未找到，返回key本身
                return key;
            }
            catch (Exception)
            {
                return key;
            }
        }
        
        // 从托盘恢复窗口的方法
        public void RestoreFromTray()
        {
            // 恢复窗口显示
            if (!this.ShowInTaskbar)
            {
                // Undoes the hide done by the close paths, which always set ShowInTaskbar false
                // alongside hiding.
                this.ShowInTaskbar = true;
                this.Visibility = System.Windows.Visibility.Visible;
            }
            
            // 如果窗口被最小化，恢复正常状态
            if (this.WindowState == WindowState.Minimized)
            {
                // A minimised window is restored to normal before activation so it actually comes
                // to the front.
                this.WindowState = WindowState.Normal;
            }
            
            // 激活窗口到前台
            this.Activate();
        }
        
        // 初始化托盘图标
        private void InitializeTrayIcon()
        {
            try
            {
                // 防止重复初始化
                if (notifyIcon != null)
                    return;
                    
                // 创建托盘图标
                notifyIcon = new NotifyIcon();
                // The tray tooltip is the application name taken from Service.appname.
                notifyIcon.Text = Service.appname;
                
                // 尝试从不同路径设置图标
                var iconPaths = new[]
                {
                    "logo.ico",
                    "Res/logo.ico",
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.ico"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Res", "logo.ico")
                };
                
                // The first existing file wins: two paths relative to the working directory, then
                // the same two under the application base directory.
                string iconPath = iconPaths.FirstOrDefault(File.Exists);
                
                if (iconPath != null)
                {
                    notifyIcon.Icon = new System.Drawing.Icon(iconPath);
                }
                else
                {
                    // 从内嵌资源加载图标
                    try
                    {
                        // Fallback to the embedded resource; if that also fails the icon is shown
                        // without an image.
                        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CyleNor.logo.ico");
                        if (stream != null)
                        {
                            notifyIcon.Icon = new System.Drawing.Icon(stream);
                        }
                    }
                    catch (Exception)
                    {
                        // 如果都失败了，托盘图标可能无法显示，但不影响程序运行
                    }
                }
                
                // Made visible before the menu is attached, so the icon appears even if building
                // the menu throws.
                notifyIcon.Visible = true;
                
                // 创建右键菜单
                notifyIcon.ContextMenuStrip = new ContextMenuStrip();
                // Menu labels are looked up once here from the window resources, which
                // LoadLanguageResource has loaded earlier in Window_Loaded.
                notifyIcon.ContextMenuStrip.Items.Add(GetLocalizedString("Show_App"), null, ShowWindow);
                notifyIcon.ContextMenuStrip.Items.Add(GetLocalizedString("Clode_App"), null, CloseWindow);
                
                // 绑定双击事件
                notifyIcon.MouseDoubleClick += OnNotifyIconDoubleClick;
            }
            catch (Exception)
            {
                // 托盘图标初始化失败不影响程序运行
            }
        }
        
        // 托盘菜单：显示窗口
        private void ShowWindow(object sender, EventArgs e)
        {
            RestoreFromTray();
        }
        
        // 托盘菜单：关闭窗口
        private void CloseWindow(object sender, EventArgs e)
        {
            // CloseOnExit is forced to true so the shared close routine takes the exit path rather
            // than hiding; if the user declines, the saved value is put back.
            bool closeOnExit = Service.CloseOnExit;
            Service.CloseOnExit = true;
            // When the user confirms, the process is killed inside this call, so the restore on
            // the next line only runs when exit was refused or blocked.
            closeWanFlowWindows();
            Service.CloseOnExit = closeOnExit;
        }
        
        // 托盘图标双击事件处理
        private void OnNotifyIconDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Double-clicking the tray icon behaves like the Show menu item.
            RestoreFromTray();
        }
    }
}
