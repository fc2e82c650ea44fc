/*
 * Renders an organization dashboard page from values held in static Service fields, and for admin
 * users also refetches those values through Service.GetDashboardInfo. ApplyData is the single
 * render routine: it rewrites the header, overview cards, info rows and support texts from Service
 * plus two local values, _isLoading and _updatedAt. The first Loaded after construction or after
 * ResetInitialization triggers LoadDashboardInfo; later Loaded events only re-render. Text changes
 * from WFText.Instance also re-render, marshalled to the UI thread, and that subscription exists
 * only between Loaded and Unloaded.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using CyleNor.UI;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;
using Visibility = System.Windows.Visibility;

namespace CyleNor.Controls
{
    // Controls/DashboardPage.xaml.cs — embeds the dashboard page.
    //
    // Load strategy:
    //   Always render first from the globally-populated Service.dashboard_* static fields.
    //   If admin, additionally request fresh data via GetDashboardInfo and re-render.
    public partial class DashboardPage : UserControl
    {
        /// <summary>
        /// Raised by the devices button; the page does no navigation of its own.
        /// </summary>
        public event Action GoToDevices;

        /// <summary>
        /// Green colours the verification tag when the verified level is above 0, and Muted is used
        /// otherwise.
        /// </summary>
        private static readonly Color Green = Color.FromRgb(118, 148, 134);
        private static readonly Color Muted = Color.FromRgb(146, 159, 175);
        /// <summary>
        /// Separates the first visit, which fetches, from later visits, which only re-render cached
        /// values.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// True while a GetDashboardInfo request is outstanding. It blocks a second request and
        /// makes ApplyData show placeholders and disable the refresh button.
        /// </summary>
        private bool _isLoading;

        public DashboardPage()
        {
            InitializeComponent();
            Loaded += DashboardPage_Loaded;
            Unloaded += DashboardPage_Unloaded;
            // Rendering here fills the page from current Service values before it is ever shown.
            // InitializeComponent must run first so the named elements exist.
            ApplyData();
        }

        // Called by MainWindow when switching users to force re-load on next visit.
        public void ResetInitialization()
        {
            _isInitialized = false;
            // If the page is loaded now, it reloads at once and marks itself initialized so the
            // next Loaded only re-renders. Otherwise the next Loaded takes the first-visit path.
            if (IsLoaded) { _isInitialized = true; LoadDashboardInfo(); }
        }

        // Save & restore image sources — called by MainWindow around user switch.
        public void SaveImageSources()
        {
            // Captures the dialog's current images into the fields below for RestoreImageSources.
            // Calling Restore without a prior Save passes nulls, the fields' default.
            _savedAvatarSource = OrgSupportDialog.AvatarImage;
            _savedQrcodeSource = OrgSupportDialog.QrImage;
        }

        public void RestoreImageSources()
        {
            OrgSupportDialog.RestoreImages(_savedAvatarSource, _savedQrcodeSource);
        }

        private System.Windows.Media.ImageSource _savedAvatarSource;
        private System.Windows.Media.ImageSource _savedQrcodeSource;

        // ---- Lifecycle ----------------------------------------------------

        private void DashboardPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Re-subscribe so a second visit with a fresh PropertyChanged handler picks
            // up async label updates the same way the first visit does.
            WFText.Instance.PropertyChanged -= Text_PropertyChanged;
            // Removing before adding keeps the handler attached at most once, even if Loaded fires
            // twice without an Unloaded in between.
            WFText.Instance.PropertyChanged += Text_PropertyChanged;

            if (!_isInitialized)
            {
                // First visit after construction: load fresh data
                _isInitialized = true;
                LoadDashboardInfo();
                return;
            }

            // Navigating BACK from another page: just re-render from cache.
            ApplyData();
        }

        private void DashboardPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching stops the long-lived WFText.Instance from keeping a reference to an
            // unloaded page and re-rendering it.
            WFText.Instance.PropertyChanged -= Text_PropertyChanged;
        }

        private void Text_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The event may arrive off the UI thread. In that case BeginInvoke queues ApplyData
            // there asynchronously; on the UI thread it runs immediately.
            if (!Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke((Action)ApplyData);
            else
                ApplyData();
        }

        // ---- Helpers ------------------------------------------------------

        private static bool IsAdmin
        {
            // The comparison ignores case, so "Admin" or "ADMIN" also count, and a null role is
            // not admin.
            get { return string.Equals(Service.user_role, "admin", StringComparison.OrdinalIgnoreCase); }
        }

        private static bool HasSalesProfile
        {
            get
            {
                // True when any one of the four sales contact fields is non-empty. This decides
                // whether an admin sees the contact button.
                return !string.IsNullOrEmpty(Service.sales_nickname) ||
                       !string.IsNullOrEmpty(Service.sales_profile_phone) ||
                       !string.IsNullOrEmpty(Service.sales_profile_email) ||
                       !string.IsNullOrEmpty(Service.sales_qrcode);
            }
        }

        // ---- Load ---------------------------------------------------------

        private void LoadDashboardInfo()
        {
            // 1. Render immediately from global Service.dashboard_*.
            ApplyData();

            // 2. For admins, always do a fresh GetDashboardInfo().
            if (string.IsNullOrEmpty(Service.user_token) || !IsAdmin) return;
            // A refresh click during an outstanding request is ignored rather than starting a
            // second one.
            if (_isLoading) return;

            _isLoading = true;
            // This second render, now with _isLoading true, swaps the counts for "—" and disables
            // refresh until the callback runs.
            ApplyData(); // show "—"

            Service.GetDashboardInfo(msg =>
            {
                // Only MsgState.Susuccess counts as success. ok is computed before the switch to
                // the UI thread.
                bool ok = msg.State == MsgState.Susuccess;

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    _isLoading = false;
                    // _updatedAt is set only on success, and it is what makes the bandwidth text
                    // appear in ApplyData. A failed fetch still clears _isLoading and re-renders
                    // the cached counts.
                    if (ok) _updatedAt = DateTime.Now;
                    ApplyData();
                    // The alert is skipped when the page is no longer visible, for example after
                    // navigating away during the request.
                    if (!ok && IsVisible)
                        WFAlert.Info(Window.GetWindow(this),
                            WFText.T("无法获取仪表板数据，请检查网络后重试"),
                            WFText.T("alert.title.info"));
                }));
            });
        }

        // ---- Render -------------------------------------------------------

        private DateTime? _updatedAt;

        /// <summary>
        /// Normalizes a numeric string: "42" stays "42", " 7" becomes "7", and null, empty or
        /// non-integer text such as "1.5" becomes "0".
        /// </summary>
        private static string Count(string value)
        {
            int parsed;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                return "0";
            return parsed.ToString(CultureInfo.InvariantCulture);
        }

        private void ApplyData()
        {
            // Every element is recomputed from current state, so repeated calls give the same
            // result. Any exception is caught and dropped, and elements not yet reached keep their
            // previous content.
            try
            {
                string company = Service.company ?? "";
                int verified = Service.organization_is_verified;
                bool isAdmin = IsAdmin;

                // ---- Header ----
                tb_company_title.Text = company.Length == 0 ? WFText.T("企业工作空间") : company;
                // Level 2 gives the organization text, level 1 the user text, and any other value
                // the unverified text.
                tag_verified.Text = verified == 2 ? WFText.T("组织已认证")
                                  : verified == 1 ? WFText.T("用户已认证")
                                  : WFText.T("未认证");
                tag_verified.Color = verified > 0 ? Green : Muted;

                // ---- Refresh button ----
                tb_refresh.Text  = _isLoading ? WFText.T("刷新中") : WFText.T("刷新");
                btn_refresh.IsEnabled = !_isLoading;

                // ---- Panels ----
                panel_overview.Visibility     = isAdmin ? Visibility.Visible : Visibility.Collapsed;
                panel_member_note.Visibility  = isAdmin ? Visibility.Collapsed : Visibility.Visible;

                // ---- Overview cards ----
                tb_device_count.Text    = _isLoading ? "—" : Count(Service.dashboard_cpe_count);
                // While loading, all three counts show "—" rather than stale cached numbers.
                tb_staff_count.Text     = _isLoading ? "—" : Count(Service.dashboard_user_count);
                tb_service_count.Text   = _isLoading ? "—" : Count(Service.dashboard_order_count);
                // The bandwidth stays blank until a fetch has succeeded in this page instance.
                // After that, an empty value shows "0 Mbps" and "500" shows "500 Mbps".
                string bw = _updatedAt.HasValue
                    ? (string.IsNullOrEmpty(Service.dashboard_bandwidth_count) ? "0" : Service.dashboard_bandwidth_count) + " Mbps"
                    : "";
                tb_bandwidth.Text = WFText.T("总服务带宽 ") + bw;

                // ---- Info rows ----
                row_org_name.Value     = company;
                row_org_verified.Value = verified == 2 ? WFText.T("组织认证")
                                       : verified == 1 ? WFText.T("用户认证")
                                       : WFText.T("未认证");
                row_org_role.Value      = isAdmin ? WFText.T("管理员") : WFText.T("普通成员");

                // ---- Support ----
                bool hasSupport = HasSalesProfile;
                // The contact button appears only for admins who have at least one sales contact
                // field.
                btn_contact.Visibility = isAdmin && hasSupport ? Visibility.Visible : Visibility.Collapsed;
                icon_support.Icon      = isAdmin ? "user" : "building";

                if (isAdmin)
                {
                    string name = Service.sales_nickname ?? "";
                    tb_support_name.Text   = name.Length == 0 ? WFText.T("服务支持") : name;
                    tb_support_sub.Text    = hasSupport ? WFText.T("服务开通、账号与网络使用帮助")
                                                        : WFText.T("暂未配置支持人员联系方式");
                    // The line break in the translated text is replaced with a space so the hint
                    // reads as one line.
                    tb_support_hint.Text   = WFText.T("服务不可用或需要新增资源时，\n可以联系组织管理员或你的服务支持人员。")
                                                       .Replace("\n", " ");
                    tb_support_hint.Visibility = Visibility.Visible;
                }
                else
                {
                    // Members get fixed texts pointing to their organization admin, and the hint
                    // row is hidden.
                    tb_support_name.Text       = WFText.T("请联系组织管理员");
                    tb_support_sub.Text        = WFText.T("服务开通、账号或网络使用问题，请联系组织管理员。");
                    tb_support_hint.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception) { }
        }

        // ---- Events -------------------------------------------------------

        private void btn_refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadDashboardInfo();
        }

        private void btn_contact_Click(object sender, RoutedEventArgs e)
        {
            // A new dialog is built on each click, and ShowDialog blocks until it closes.
            var dlg = new OrgSupportDialog();
            var owner = Window.GetWindow(this);
            // Owner is set only when the host window exists and is visible; otherwise the dialog
            // opens without an owner.
            if (owner != null && owner.IsVisible) dlg.Owner = owner;
            dlg.ShowDialog();
        }

        private void btn_devices_Click(object sender, RoutedEventArgs e)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            var handler = GoToDevices;
            if (handler != null) handler();
        }
    }

}
