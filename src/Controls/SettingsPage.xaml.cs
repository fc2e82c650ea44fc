/*
 * Shows and edits the user's proxy, mesh, routing and language settings. On first load it copies
 * values from Service and MeshConfiguration into the controls. After that, each change is written
 * back and persisted through CredentialStore.SaveCurrentUserCredential. The ifloaded flag keeps
 * handlers that fire while the controls are being filled from saving anything. The exit DNS and
 * LAN port text fields are checked and committed on Enter, focus loss, tab switch, hide and
 * unload. Network cards are locked while a workspace connection exists, and a one-second timer
 * re-checks this while the page is visible. A background thread probes gateways to fill Service's
 * local network fields.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNor.Functions;
using CyleNor.Mesh;
using CyleNor.UI;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Application = System.Windows.Application;
using Window = System.Windows.Window;

namespace CyleNor.Controls
{
    public partial class SettingsPage : UserControl
    {
        /// <summary>
        /// Each entry is {culture code, native display name}. The code goes into Service.applang
        /// and the item button's Tag. The order here is the order of rows in the language popup.
        /// </summary>
        private static readonly string[][] Languages =
        {
            new[] { "zh-CN", "简体中文" },
            new[] { "en-US", "English" },
            new[] { "ja-JP", "日本語" },
            new[] { "ko-KR", "한국어" },
            new[] { "fr-FR", "Français" },
            new[] { "de-DE", "Deutsch" }
        };

        /// <summary>
        /// Raised with the new code after Service.applang and WFText.Instance.Language have been
        /// updated and before the settings are saved.
        /// </summary>
        public event LanguageChangedHandler LanguageChanged;

        /// <summary>
        /// Set only at the end of the first Loaded pass. Every change handler and commit returns
        /// early while it is false, so IsChecked/Text assignments in InitializeSettings do not save
        /// back.
        /// </summary>
        private bool ifloaded = false;
        /// <summary>
        /// Later Loaded events, such as the page being re-added to the tree, only refresh dynamic
        /// state instead of reloading values from Service.
        /// </summary>
        private bool _isInitialized;
        private bool _checkingUpdate;
        /// <summary>
        /// Set by a failed CommitLanPort and cleared by a valid one; UpdatePortState turns it into
        /// red styling.
        /// </summary>
        private bool _portError;
        /// <summary>
        /// Same role as _portError for the exit DNS field, driven by CommitExitDns.
        /// </summary>
        private bool _exitError;
        /// <summary>
        /// While true, the UUID row shows a "copied" message and a check icon until _copiedTimer
        /// fires.
        /// </summary>
        private bool _uuidCopied;
        /// <summary>
        /// Starts at MinValue so the first click on the language button is never ignored by the 250
        /// ms window.
        /// </summary>
        private DateTime _popupClosedAt = DateTime.MinValue;
        /// <summary>
        /// Ticks once per second only while the page is visible, re-applying the
        /// workspace-connection lock.
        /// </summary>
        private readonly DispatcherTimer _stateTimer;
        /// <summary>
        /// Two-second one-shot timer that ends the "copied" state of the UUID row.
        /// </summary>
        private readonly DispatcherTimer _copiedTimer;

        // Fixed-width popup below the button, aligned to the button's centre.
        private static CustomPopupPlacement[] PlaceBelowCentered(
            Size popupSize, Size targetSize, Point offset)
        {
            // One placement only: horizontally centred under the target with a 2-pixel gap.
            // Example: a popup 200 wide under a 120×32 button gives offset (-40, 34).
            return new[]
            {
                new CustomPopupPlacement(
                    new Point((targetSize.Width - popupSize.Width) / 2.0, targetSize.Height + 2.0),
                    PopupPrimaryAxis.Horizontal)
            };
        }

        /// <summary>
        /// Network settings are editable only while there is no workspace connection; every network
        /// commit and the lock UI read this.
        /// </summary>
        private static bool IsNetworkSettingsEnabled => !SaaSServicePage.HasWorkspaceConnection;

        public SettingsPage()
        {
            InitializeComponent();
            Loaded += SettingsPage_Loaded;
            // Commits pending text edits when the page leaves the tree without the fields losing
            // focus, so typed values are not lost.
            Unloaded += (s, e) => { CommitExitDns(); CommitLanPort(); };
            IsVisibleChanged += SettingsPage_IsVisibleChanged;
            // WPF calls this callback with the popup and button sizes to position the language
            // list.
            languagePopup.CustomPopupPlacementCallback = PlaceBelowCentered;

            _stateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _stateTimer.Tick += (s, e) => UpdateNetworkLock();
            _copiedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Self-stopping: clears the copied flag and restores the plain UUID display.
            _copiedTimer.Tick += (s, e) => { _copiedTimer.Stop(); _uuidCopied = false; UpdateUUID(); };
            // Notes and tags get their text from WFText.T, so a language switch must re-render
            // them.
            WFText.Instance.PropertyChanged += OnLanguageTextChanged;
        }

        private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Already initialised: only lock state, UUID and link buttons need refreshing.
            if (_isInitialized) { RefreshDynamicState(); return; }
            InitializeSettings();
            // The gateway/DNS probe starts once per page instance, on first load.
            checkDNS();
            // Set after InitializeSettings so the handlers triggered by setting IsChecked there
            // return early.
            ifloaded = true;
            _isInitialized = true;
            RefreshDynamicState();
        }

        private void SettingsPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Showing refreshes the lock state and starts the one-second re-check. Hiding stops
            // it, commits both text fields and closes the language popup.
            if (IsVisible)
            {
                RefreshDynamicState();
                _stateTimer.Start();
            }
            else
            {
                _stateTimer.Stop();
                CommitExitDns();
                CommitLanPort();
                languagePopup.IsOpen = false;
            }
        }

        private void OnLanguageTextChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Re-renders localized notes after the text source changes language.
            UpdateExitDnsState();
            UpdatePortState();
            UpdateUUID();
        }

        private void InitializeSettings()
        {
            if (!Service.TunMode) Service.EnableProxy = true;
            TB_TunMode.IsChecked = Service.TunMode;
            TB_Remote_DNS.IsChecked = Service.RemoteDNS;
            TB_GEOIPCN.IsChecked = Service.GEOIP_CN_DIRECT;
            TB_BypassLan.IsChecked = Service.BypassLan;
            tbExit.IsChecked = Service.CloseOnExit;
            tbEnableLan.IsChecked = Service.EnableProxy;
            // An empty stored port shows as 8019 in the field, but Service.ProxyPort stays
            // unchanged until a commit writes it.
            tbProxyPort.Text = string.IsNullOrWhiteSpace(Service.ProxyPort) ? "8019" : Service.ProxyPort;
            tbExitDns.Text = MeshConfiguration.ExitDns ?? "";
            TB_AcceptMeshDns.IsChecked = MeshConfiguration.AcceptDns;
            UpdateLanguageButton();
            tbOS.Text = OSDisplayName();
            // Version shown is the executing assembly's, the same value CheckUpdate_Click compares
            // against.
            tbVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            UpdateUUID();
            UpdateExitDnsState();
            UpdatePortState();
        }

        private void RefreshDynamicState()
        {
            UpdateNetworkLock();
            UpdateUUID();
            // Link buttons are enabled only when URLs are present. This is re-evaluated after each
            // update check, which calls RefreshDynamicState.
            btnTos.IsEnabled = !string.IsNullOrEmpty(Service.tos_url);
            btnPrivacy.IsEnabled = !string.IsNullOrEmpty(Service.privacy_url);
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent is still building the tree, before the
            // named sections exist.
            if (sectionGeneral == null) return;
            // Commits edits before their section may be hidden.
            CommitExitDns();
            CommitLanPort();
            sectionGeneral.Visibility = tabGeneral.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            sectionMesh.Visibility = tabMesh.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            sectionAcceleration.Visibility = tabAcceleration.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            sectionAbout.Visibility = tabAbout.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            UpdateNetworkLock();
        }

        private void UpdateNetworkLock()
        {
            bool enabled = IsNetworkSettingsEnabled;
            // The lock notice is hidden on the About tab, which holds no network settings.
            lockNotice.Visibility = tabAbout.IsChecked != true && !enabled ? Visibility.Visible : Visibility.Collapsed;
            cardGeneralTraffic.IsEnabled = enabled;
            cardMeshDns.IsEnabled = enabled;
            cardAccelDns.IsEnabled = enabled;
            cardAccelTraffic.IsEnabled = enabled;
            // The LAN toggle needs both an unlocked page and TUN mode.
            tbEnableLan.IsEnabled = enabled && Service.TunMode;
        }

        private void UpdateLanguageButton()
        {
            // An empty applang counts as zh-CN, matching the hard-coded default name below.
            string current = string.IsNullOrEmpty(Service.applang) ? "zh-CN" : Service.applang;
            string currentName = "简体中文";
            foreach (string[] l in Languages)
            {
                if (l[0] == current) currentName = l[1];
            }
            tbLanguage.Text = currentName;

            // The list is rebuilt on every call so the check mark follows the current language and
            // names stay in sync.
            languageList.Children.Clear();
            foreach (string[] l in Languages)
            {
                var row = new DockPanel();
                if (l[0] == current)
                {
                    var check = new WFIcon { Icon = "check", Size = 14, VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(check, Dock.Right);
                    row.Children.Add(check);
                }
                row.Children.Add(new TextBlock { Text = l[1], VerticalAlignment = VerticalAlignment.Center });
                var item = new Button { Content = row, Tag = l[0] };
                // A resource reference rather than a fixed style, so a replaced LanguageItem
                // resource still applies.
                item.SetResourceReference(StyleProperty, "LanguageItem");
                item.Click += LanguageItem_Click;
                languageList.Children.Add(item);
            }
        }

        private void Language_Click(object sender, RoutedEventArgs e)
        {
            // No backdrop for a Popup: clicking the button while the popup is
            // open must close it, not reopen it.
            if ((DateTime.Now - _popupClosedAt).TotalMilliseconds < 250) return;
            // Example: if Closed fired 30 ms before this click, the click is dropped and the popup
            // stays closed; after 250 ms it toggles normally.
            languagePopup.IsOpen = !languagePopup.IsOpen;
        }

        private void LanguagePopup_Closed(object sender, EventArgs e)
        {
            // Recorded so Language_Click can tell a dismiss-then-click from a fresh click.
            _popupClosedAt = DateTime.Now;
        }

        private void LanguageItem_Click(object sender, RoutedEventArgs e)
        {
            // Closed first so any choice, even an invalid or unchanged one, dismisses the list.
            languagePopup.IsOpen = false;
            string code = (sender as Button)?.Tag as string;
            if (string.IsNullOrEmpty(code) || !ifloaded) return;
            string current = string.IsNullOrEmpty(Service.applang) ? "zh-CN" : Service.applang;
            // Choosing the active language does nothing more: no event and no save.
            if (code == current) return;

            Service.applang = code;
            // Order: store the code, switch the text source, notify listeners, persist, then
            // rebuild the list with the new check mark.
            WFText.Instance.Language = code;
            LanguageChanged?.Invoke(code);
            CredentialStore.SaveCurrentUserCredential();
            UpdateLanguageButton();
        }

        private void Exit_Changed(object sender, RoutedEventArgs e)
        {
            if (!ifloaded) return;
            // Each toggle handler writes one Service field and saves right away; unlike the text
            // fields there is no deferred commit.
            Service.CloseOnExit = tbExit.IsChecked == true;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void BypassLan_Changed(object sender, RoutedEventArgs e)
        {
            if (!ifloaded) return;
            Service.BypassLan = TB_BypassLan.IsChecked == true;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void AcceptMeshDns_Changed(object sender, RoutedEventArgs e)
        {
            if (!ifloaded) return;
            MeshConfiguration.AcceptDns = TB_AcceptMeshDns.IsChecked == true;
            CredentialStore.SaveCurrentUserCredential();
        }

        // ---- Exit DNS: live field, commits on Enter / focus loss / page exit ----

        private void ExitDns_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only updates placeholder and tag while typing; the value is stored on commit.
            UpdateExitDnsState();
        }

        private void ExitDns_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CommitExitDns();
        }

        private void ExitDns_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) CommitExitDns();
        }

        private void CommitExitDns()
        {
            // While locked the field is not committed, and the typed text stays as it is.
            if (!ifloaded || !IsNetworkSettingsEnabled) return;
            // Empty input clears the custom exit DNS. Otherwise NormalizeDnsAddress returns the
            // canonical form, or null for invalid input.
            string raw = (tbExitDns.Text ?? "").Trim();
            string value;
            if (raw.Length == 0)
            {
                value = "";
            }
            else
            {
                value = MeshConfiguration.NormalizeDnsAddress(raw);
                if (value == null)
                {
                    // On invalid input the field keeps the typed text and
                    // MeshConfiguration.ExitDns keeps its old value.
                    _exitError = true;
                    UpdateExitDnsState();
                    return;
                }
            }
            _exitError = false;
            // Writes the normalized form back; the guard avoids a redundant TextChanged.
            if (tbExitDns.Text != value) tbExitDns.Text = value;
            // Saves only on a real change, so repeated commits from focus loss, hide and unload do
            // not rewrite the credential store.
            if ((MeshConfiguration.ExitDns ?? "") != value)
            {
                MeshConfiguration.ExitDns = value;
                CredentialStore.SaveCurrentUserCredential();
            }
            UpdateExitDnsState();
        }

        private void UpdateExitDnsState()
        {
            // Uses the field's current text, not the committed value, so the tag changes as the
            // user types.
            bool empty = string.IsNullOrEmpty(tbExitDns.Text);
            phExitDns.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            tbExitTag.Text = WFText.T(empty ? "默认" : "自定义");
            // The border's Tag carries the error state as "invalid" or null.
            bdExitDns.Tag = _exitError ? "invalid" : null;
            tbExitNote.Text = WFText.T(_exitError ? "请输入有效的 IPv4 或 IPv6 地址" : "留空使用默认地址");
            tbExitNote.Foreground = (Brush)FindResource(_exitError ? "WF.RedBrush" : "WF.MutedBrush");
        }

        private void RemoteDns_Changed(object sender, RoutedEventArgs e)
        {
            if (!ifloaded) return;
            Service.RemoteDNS = TB_Remote_DNS.IsChecked == true;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void DnsConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!ifloaded || !IsNetworkSettingsEnabled) return;
            // Modal and owned by the page's window; returns once the dialog closes.
            WF_DNSConfigWindow window = new WF_DNSConfigWindow { Owner = Window.GetWindow(this) };
            window.ShowDialog();
        }

        private void SmartRouting_Changed(object sender, RoutedEventArgs e)
        {
            if (!ifloaded) return;
            Service.GEOIP_CN_DIRECT = TB_GEOIPCN.IsChecked == true;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void EnableLan_Changed(object sender, RoutedEventArgs e)
        {
            if (!ifloaded) return;
            // A pending typed port is committed before the proxy flag changes, so both go out in
            // this save.
            CommitLanPort();
            Service.EnableProxy = tbEnableLan.IsChecked == true;
            CredentialStore.SaveCurrentUserCredential();
        }

        private void TunMode_Changed(object sender, RoutedEventArgs e)
        {
            if (!ifloaded) return;
            bool wantsTun = TB_TunMode.IsChecked == true;
            Service.TunMode = wantsTun;
            // Checks the stored value after assignment. Leaving TUN mode forces the LAN proxy on
            // and ticks its toggle, as InitializeSettings does.
            if (!Service.TunMode)
            {
                CommitLanPort();
                Service.EnableProxy = true;
                tbEnableLan.IsChecked = true;
            }
            // TUN mode changes whether the LAN toggle is enabled.
            UpdateNetworkLock();
            CredentialStore.SaveCurrentUserCredential();
        }

        // ---- LAN port: live field, commits on Enter / focus loss / page exit ----

        private void ProxyPort_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CommitLanPort();
        }

        private void ProxyPort_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) CommitLanPort();
        }

        private void CommitLanPort()
        {
            if (!ifloaded || !IsNetworkSettingsEnabled) return;
            string raw = (tbProxyPort.Text ?? "").Trim();
            int port;
            // Accepts 1024–65535 inclusive after trimming. Examples: " 08080 " parses to 8080 and
            // is written back as "8080"; "80" and "abc" set the error.
            if (!int.TryParse(raw, out port) || port < 1024 || port > 65535)
            {
                _portError = true;
                UpdatePortState();
                return;
            }
            _portError = false;
            string value = port.ToString();
            // Canonical digits go back into the field, and a save happens only when the stored
            // port differs.
            if (tbProxyPort.Text != value) tbProxyPort.Text = value;
            if (Service.ProxyPort != value)
            {
                Service.ProxyPort = value;
                CredentialStore.SaveCurrentUserCredential();
            }
            UpdatePortState();
        }

        private void UpdatePortState()
        {
            bdProxyPort.Tag = _portError ? "invalid" : null;
            // Only the error message is localized; the plain range text is shown as is.
            tbPortNote.Text = _portError ? WFText.T("请输入 1024–65535 的端口") : "1024–65535";
            tbPortNote.Foreground = (Brush)FindResource(_portError ? "WF.RedBrush" : "WF.MutedBrush");
        }

        private void UpdateUUID()
        {
            // A null UUID shows as empty and removes the tooltip.
            string uuid = Service.device_uuid ?? "";
            tbUUID.Text = _uuidCopied ? WFText.T("已复制设备标识") : uuid;
            tbUUID.FontFamily = (FontFamily)FindResource(_uuidCopied ? "WF.Font" : "WF.Mono");
            iconUUID.Icon = _uuidCopied ? "check" : "copy";
            btnUUID.ToolTip = string.IsNullOrEmpty(uuid) ? null : uuid;
        }

        private void UUID_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard; that case
                // shows an alert instead.
                Clipboard.SetText(Service.device_uuid ?? "");
                _uuidCopied = true;
                UpdateUUID();
                // Stop then Start restarts the two-second countdown, so repeated clicks extend the
                // copied state.
                _copiedTimer.Stop();
                _copiedTimer.Start();
            }
            catch (Exception)
            {
                WFAlert.Info(Window.GetWindow(this), WFText.T("复制失败，请稍后重试"));
            }
        }

        // ---- About card (tos / privacy / system) ----

        private void Tos_Click(object sender, RoutedEventArgs e)
        {
            OpenURL(Service.tos_url);
        }

        private void Privacy_Click(object sender, RoutedEventArgs e)
        {
            OpenURL(Service.privacy_url);
        }

        private static void OpenURL(string url)
        {
            // Empty URLs are ignored. UseShellExecute lets the shell open the URL in the default
            // handler, and failures are swallowed.
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        private static string OSDisplayName()
        {
            try
            {
                // Uses the first WMI row. Caption drops a leading 10-character "Microsoft "
                // prefix, so "Microsoft Windows 11 Pro" plus version "10.0.22631" becomes "Windows
                // 11 Pro 10.0.22631".
                using (var searcher = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in searcher.Get())
                    {
                        string caption = (os["Caption"] ?? "").ToString().Trim();
                        if (caption.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase))
                            caption = caption.Substring(10);
                        string version = (os["Version"] ?? "").ToString().Trim();
                        return (caption + " " + version).Trim();
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached when WMI throws or returns no rows.
            return "Windows " + Environment.OSVersion.Version;
        }

        public static string GetOSVersion()
        {
            try
            {
                // Keeps the Name of the last row and returns its characters 10–19. For "Microsoft
                // Windows 10 Pro|…" that is "Windows 10". Any exception, including a shorter name,
                // returns empty.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                string osname = "";
                foreach (var os in searcher.Get())
                {
                    osname = os["Name"].ToString().Trim();
                }
                return osname.Substring(10, 10);
            }
            catch
            {
                return string.Empty;
            }
        }

        private void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The flag and the disabled button prevent overlapping requests. The callback is
            // marshalled through the Dispatcher before touching controls.
            if (_checkingUpdate) return;
            _checkingUpdate = true;
            btnCheckUpdate.IsEnabled = false;
            Service.GetAppInfo(msg =>
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    _checkingUpdate = false;
                    btnCheckUpdate.IsEnabled = true;
                    RefreshDynamicState();
                    Window owner = Window.GetWindow(this);
                    if (msg.State != MsgState.Susuccess)
                    {
                        WFAlert.Info(owner, WFText.T("settings.system.update_fetch_failed"), WFText.T("settings.system.check_update"), WFText.T("settings.system.ok"));
                        return;
                    }
                    Version localVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    Version remoteVersion;
                    // A remote version that cannot be parsed is reported the same way as a failed
                    // fetch.
                    if (!Version.TryParse((Service.remote_version ?? "").Trim(), out remoteVersion))
                    {
                        WFAlert.Info(owner, WFText.T("settings.system.update_fetch_failed"), WFText.T("settings.system.check_update"), WFText.T("settings.system.ok"));
                        return;
                    }
                    if (localVersion >= remoteVersion)
                    {
                        WFAlert.Info(owner, WFText.F("settings.system.already_latest", localVersion.ToString()), WFText.T("settings.system.check_update"), WFText.T("settings.system.ok"));
                        return;
                    }
                    // A newer version is announced but not installed while a workspace connection
                    // is active.
                    if (SaaSServicePage.HasWorkspaceConnection)
                    {
                        WFAlert.Info(owner, WFText.T("请先断开连接后再更新。"), WFText.T("settings.system.new_version_available"), WFText.T("settings.system.ok"));
                        return;
                    }
                    if (!WFAlert.Confirm(owner, WFText.T("settings.system.new_version_available"),
                            WFText.F("settings.system.new_version_message", Service.remote_version, localVersion.ToString()),
                            WFText.T("settings.system.go_download"), WFText.T("settings.system.later"), false))
                        return;
                    // Without an owner window there is nothing to hide, so the update window is
                    // not shown.
                    if (owner == null) return;
                    var updateWindow = new CyleNor.WF_Update { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                    // The main window is hidden during the modal update and shown again only while
                    // Application.Current is non-null.
                    owner.Hide();
                    updateWindow.ShowDialog();
                    if (System.Windows.Application.Current != null)
                        owner.Show();
                }));
            });
        }

        /// <summary>
        ///  Refreshes the localized subtexts and the language name.
        /// </summary>
        public void RefreshLocalizedText()
        {
            UpdateLanguageButton();
            // Passes null event args; the handler does not read them.
            OnLanguageTextChanged(this, null);
        }

        private void checkDNS()
        {
            // Runs on a background thread so ping waits of up to one second per gateway don't
            // block the UI. IsBackground lets the process exit mid-scan.
            new System.Threading.Thread(new System.Threading.ThreadStart(() => {
                System.Threading.Thread.Sleep(500);
                try
                {
                    foreach (NetworkInterface netAdapter in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        IPInterfaceProperties properties = netAdapter.GetIPProperties();
                        // Every reachable, valid IPv4 gateway overwrites the Service fields, so
                        // the last one found across all adapters wins.
                        if (properties.GatewayAddresses.Count > 0)
                        {
                            foreach (GatewayIPAddressInformation gip in properties.GatewayAddresses)
                            {
                                bool IsReachable;
                                try
                                {
                                    IsReachable = IsPingIP(gip.Address.ToString());
                                }
                                catch
                                {
                                    IsReachable = false;
                                }

                                if (IsReachable && Service.IsRightIPv4(gip.Address.ToString()))
                                {
                                    Service.localGateway = gip.Address.ToString();
                                    Service.localAdapterGUID = netAdapter.Id;
                                    // The interface index comes from the adapter's IPv4
                                    // properties.
                                    Service.localAdapterID = netAdapter.GetIPProperties().GetIPv4Properties().Index.ToString();
                                    // localIP ends up as the adapter's last IPv4 unicast address.
                                    foreach (var unip in properties.UnicastAddresses)
                                    {
                                        if (unip.Address.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            Service.localIP = unip.Address.ToString();
                                            // Only ever clears the DHCP flag here; a DHCP adapter
                                            // leaves it as it was.
                                            if (!properties.GetIPv4Properties().IsDhcpEnabled) Service.IsDhcpEnabled = false;
                                        }
                                    }
                                    // DNS is taken only when the first server is IPv4. The second
                                    // is empty when only one exists, and both are cleared
                                    // otherwise.
                                    if (properties.DnsAddresses.Count > 0 && properties.DnsAddresses[0].AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        try
                                        {
                                            try
                                            {
                                                Service.localDNS1 = properties.DnsAddresses[0].ToString();
                                            }
                                            catch
                                            {
                                                Service.localDNS1 = Service.localGateway;
                                            }
                                            try
                                            {
                                                Service.localDNS2 = properties.DnsAddresses.Count > 1 ? properties.DnsAddresses[1].ToString() : "";
                                            }
                                            catch (Exception)
                                            {
                                                Service.localDNS2 = "";
                                            }
                                        }
                                        catch
                                        {
                                            Service.localDNS1 = "";
                                            Service.localDNS2 = "";
                                        }
                                    }
                                    else
                                    {
                                        Service.localDNS1 = "";
                                        Service.localDNS2 = "";
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            })) { IsBackground = true }.Start();
        }

        private bool IsPingIP(string v)
        {
            try
            {
                // One-second timeout per ping.
                using (Ping pingSender = new Ping())
                {
                    // Only a successful reply counts as reachable; a timed-out or failed reply
                    // and an exception count as unreachable.
                    PingReply pingReply = pingSender.Send(v, 1000);
                    return pingReply.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
