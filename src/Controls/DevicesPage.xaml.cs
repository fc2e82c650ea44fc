/*
 * Shows the account's logged-in devices as a list and lets the user log out other online devices.
 * LoadDevices asks Service for the list, copies it when the callback reports success, and switches
 * to the UI thread before passing it to ShowDevices. ShowDevices turns each entry into a DeviceRow
 * and calls Render, which swaps between the list and the empty message, sets the refresh button,
 * and has UpdateTexts fill the localized labels. The isLoading flag stops a second request from
 * starting while one is pending. Logout sets Service.SelectDevices, calls the logout service, and
 * then reloads the list whatever the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyleNor.UI;

namespace CyleNor.Controls
{
    public partial class DevicesPage : UserControl
    {
        /// <summary>
        /// Row bound by the list template; the flags the template needs are worked out from
        /// IsCurrent and IsOnline.
        /// </summary>
        public sealed class DeviceRow
        {
            public DevicesClass Source { get; set; }
            public string Name { get; set; }
            public string OS   { get; set; }
            public string IP   { get; set; }
            public bool IsCurrent { get; set; }
            public bool IsOnline  { get; set; }
            public bool IsOffline { get { return !IsOnline; } }

            // 注销规则：当前设备 / 离线设备都不允许注销
            public bool CanLogout { get { return !IsCurrent && IsOnline; } }
            /// <summary>
            /// True only for offline rows that are not the current device, so a non-current row
            /// shows either the logout button or the dash, never both; the current row shows
            /// neither.
            /// </summary>
            public bool ShowDash  { get { return !IsCurrent && !IsOnline; } }

            public string IconName
            {
                get
                {
                    // "mac" is checked first: "macOS" gives "laptop", "iOS 17" gives "phone", and
                    // "Windows" or a null OS gives "monitor".
                    string os = (OS ?? "").ToLowerInvariant();
                    if (os.Contains("mac")) return "laptop";
                    if (os.Contains("ios") || os.Contains("android")) return "phone";
                    return "monitor";
                }
            }
        }

        /// <summary>
        /// Set when a request starts and cleared on the UI thread when its callback is handled; it
        /// also disables the refresh button.
        /// </summary>
        private bool isLoading;
        /// <summary>
        /// Stays null until the first successful load; only its null state changes the label text.
        /// </summary>
        private DateTime? updatedAt;
        /// <summary>
        /// Replaced as a whole by ShowDevices, never edited in place.
        /// </summary>
        private List<DeviceRow> devices = new List<DeviceRow>();

        /// <summary>
        /// 是否在控件首次渲染后自动加载设备（默认开）。
        /// </summary>
        public bool AutoLoad { get; set; }

        public DevicesPage()
        {
            AutoLoad = true;
            InitializeComponent();
            // Refreshes every label when the UI language changes.
            WFText.Instance.PropertyChanged += (s, e) => UpdateTexts();
            Loaded += DevicesPage_Loaded;
            // Shows the empty state before any data arrives.
            Render();
        }

        private void DevicesPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is put back into the visual tree; the
            // isLoading guard keeps those reloads from overlapping.
            if (AutoLoad)
                LoadDevices();
        }

        // 根据本机设备 UUID 判断是否为本机（服务端 IsSelf 可能不准）
        static bool IsSelf(DevicesClass d)
        {
            if (d.IsSelf) return true;
            // With uid 42 and device_uuid "abc", UUID "abc" or "42_abc" counts as this machine; an
            // empty device_uuid leaves only the server flag.
            string host = Service.device_uuid ?? "";
            return host != "" && (d.UUID == host || d.UUID == (Service.uid + "_" + host));
        }

        // ---------- 外部接口 ----------
        public void ShowDevices(IEnumerable<DevicesClass> list)
        {
            // A null list gives no rows, null entries are dropped and null strings become "". A
            // device counts as online only when Status is exactly "active".
            devices = (list ?? Enumerable.Empty<DevicesClass>())
                .Where(d => d != null)
                .Select(d => new DeviceRow
                {
                    Source = d,
                    Name = d.Name ?? "",
                    OS = d.OS ?? "",
                    IP = d.IP ?? "",
                    IsCurrent = IsSelf(d),
                    IsOnline = d.Status == "active"
                })
                .ToList();

            updatedAt = DateTime.Now;
            Render();
        }

        private void Devices_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // When the vertical scrollbar shows, the header gets a 12-unit gutter so its columns
            // line up with the rows.
            HeadGutter.Width = new GridLength(
                sv_devices.ComputedVerticalScrollBarVisibility == Visibility.Visible ? 12 : 0);
        }

        // ---------- 渲染 ----------
        private void Render()
        {
            list_devices.ItemsSource = devices;

            bool empty = devices.Count == 0;
            sv_devices.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            tb_empty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;

            btn_refresh.IsEnabled = !isLoading;
            UpdateTexts();
        }

        private void UpdateTexts()
        {
            // Arguments are the total number of rows and the number of rows marked current.
            tb_summary.Text = WFText.F("win.devices.summary", devices.Count,
                devices.Count(d => d.IsCurrent));
            tb_count.Text = WFText.F("win.devices.count", devices.Count);
            tb_refresh.Text = isLoading ? WFText.T("正在刷新") : WFText.T("刷新");
            tb_empty.Text = isLoading ? WFText.T("正在获取设备…") : WFText.T("暂无登录设备");
            tb_updated.Text = updatedAt == null
                ? WFText.T("等待更新")
                : WFText.T("已更新设备会话");
        }

        // ---------- 加载 ----------
        public void LoadDevices()
        {
            // A call made while a request is pending is ignored.
            if (isLoading) return;
            // Without a token, no request is sent and isLoading stays false.
            if (string.IsNullOrEmpty(Service.user_token))
            {
                WFAlert.Info(Window.GetWindow(this), WFText.T("devices.error.login_required"),
                             WFText.T("alert.title.info"));
                return;
            }

            isLoading = true;
            Render();

            Service.GetDevicesList(msg =>
            {
                // Service 可能在任意线程派发回调，块内访问 Service.DevicesList / 改静态字段
                // 之前先切回 UI 线程，避免并发读写拿到半更新的列表。
                MsgState state = msg.State;
                // Any other state, or a null list, gives null, which shows the network alert and
                // keeps the previous rows.
                List<DevicesClass> snapshot =
                    (state == MsgState.Susuccess && Service.DevicesList != null)
                        ? Service.DevicesList.ToList()
                        : null;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Cleared before ShowDevices or Render runs, so the refresh button is enabled
                    // again.
                    isLoading = false;

                    if (snapshot != null)
                    {
                        ShowDevices(snapshot);
                        return;
                    }

                    Render();
                    WFAlert.Info(Window.GetWindow(this), WFText.T("devices.error.network"),
                                 WFText.T("alert.title.info"));
                }));
            });
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadDevices();
        }

        // 悬浮操作按钮，当前设备 / 离线设备都不允许注销
        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            var row = sender as FrameworkElement;
            if (row == null) return;
            // The DataContext of the clicked button is the row from the item template.
            var dr = row.DataContext as DeviceRow;
            if (dr == null || dr.Source == null) return;

            Window owner = Window.GetWindow(this);
            if (!WFAlert.Confirm(owner, WFText.T("devices.logout_confirm_title"),
                    WFText.F("devices.logout_confirm_message", dr.Name), null, null, false))
                return;

            // The device is stored on Service, and its UUID is also passed to the call.
            Service.SelectDevices = dr.Source;
            Service.UserAppDeviceLogout(msg =>
            {
                // 回调可能在任意线程派发，先切回 UI 线程再读写静态字段/弹窗
                MsgState state = msg.State;
                string message = msg.Message;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Reloads for every outcome; the reload is skipped if a request is already
                    // pending.
                    LoadDevices();

                    if (state == MsgState.Susuccess)
                    {
                        WFAlert.Info(owner, WFText.T("devices.logout_success"),
                                     WFText.T("common.success"));
                    }
                    else if (state == MsgState.Error)
                    {
                        // For an Error state the server message is shown as it is; other failures
                        // wrap it in the logout_failed template.
                        WFAlert.Info(owner, message, WFText.T("alert.title.info"));
                    }
                    else
                    {
                        WFAlert.Info(owner,
                            WFText.F("devices.logout_failed", message),
                            WFText.T("alert.title.info"));
                    }
                }));
            }, dr.Source.UUID);
        }
    }
}
