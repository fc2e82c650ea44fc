/*
 * Shows connection statistics from Service as a TCP/UDP split and a top-ten list of targets,
 * ranked by connection count or by traffic, and lets the user pause recording or clear the counts.
 * Refresh is the single render path: Loaded, a one-second timer, Service.LogStatisticsUpdated,
 * language changes, the sort switch, the record switch and clearing all end in it. It shows either
 * an empty view or the data view. UpdateTargetRows rebuilds the list only when a signature of the
 * rows changes, so every path that must force a rebuild first clears rowsSignature. The recording
 * flag is persisted per user in the credential store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNor.Config;
using CyleNor.Functions;
using CyleNor.UI;

namespace CyleNor.Controls
{
    public partial class LogsPage : UserControl
    {
        /// <summary>
        /// Number of targets requested from the statistics in either sort mode.
        /// </summary>
        private const int TopCount = 10;

        /// <summary>
        /// Frozen brushes are immutable and can be shared by every row this page builds.
        /// </summary>
        private static readonly Brush TextBrush = Frozen(82, 98, 122);
        private static readonly Brush MutedBrush = Frozen(146, 159, 175);
        private static readonly Brush GreenBrush = Frozen(118, 148, 134);
        private static readonly Brush LineBrush = Frozen(228, 233, 240);
        private static readonly Brush BarTrackBrush = Frozen(237, 241, 246);
        private static readonly Brush BarFillBrush = Frozen(161, 180, 207);

        private static Brush Frozen(byte r, byte g, byte b)
        {
            // Builds an opaque brush from RGB bytes and freezes it.
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private readonly DispatcherTimer refreshTimer;
        private bool initialized;
        private bool suppressToggle;
        /// <summary>
        /// Mirrors Service's enabled flag for this page; it starts true and is replaced on the
        /// first load.
        /// </summary>
        private bool recording = true;

        public LogsPage()
        {
            InitializeComponent();

            // The timer runs only between Loaded and Unloaded, so a page that is not shown polls
            // nothing.
            refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            refreshTimer.Tick += (s, e) => Refresh();

            Loaded += LogsPage_Loaded;
            Unloaded += LogsPage_Unloaded;
        }

        private void LogsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first keeps exactly one handler attached when Loaded fires again after
            // the page is re-shown.
            Service.LogStatisticsUpdated -= OnLogStatisticsUpdated;
            Service.LogStatisticsUpdated += OnLogStatisticsUpdated;
            WFText.Instance.PropertyChanged -= OnLanguageChanged;
            WFText.Instance.PropertyChanged += OnLanguageChanged;

            // On the first load the persisted choice is pushed into Service; later loads adopt
            // whatever Service currently holds.
            if (!initialized)
            {
                recording = LoadStatisticsEnabledState();
                Service.SetLogStatisticsEnabled(recording);
                initialized = true;
            }
            else
            {
                recording = Service.LogStatisticsEnabled;
            }

            // While suppressToggle is set, RecordSwitch_Changed returns early, so syncing the
            // switch here does not save the state or push it back to Service.
            suppressToggle = true;
            RecordSwitch.IsChecked = recording;
            suppressToggle = false;

            // Clearing the signature forces the target rows to be rebuilt even if the data is
            // unchanged.
            rowsSignature = "";
            Refresh();
            refreshTimer.Start();
        }

        private void LogsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            Service.LogStatisticsUpdated -= OnLogStatisticsUpdated;
            WFText.Instance.PropertyChanged -= OnLanguageChanged;
            refreshTimer.Stop();
        }

        private void OnLogStatisticsUpdated(object sender, EventArgs e)
        {
            // Queues Refresh on this control's dispatcher so it touches UI elements on the UI
            // thread, whatever thread raised the event.
            Dispatcher.BeginInvoke(new Action(Refresh), DispatcherPriority.Normal);
        }

        private void OnLanguageChanged(object sender, PropertyChangedEventArgs e)
        {
            rowsSignature = "";
            Refresh();
        }

        private void Refresh()
        {
            try
            {
                LogStatistics stats = Service.GetLogStatistics();
                bool connected = Service.ifConnect;
                int tcp = stats.TcpCount;
                int udp = stats.UdpCount;
                int total = tcp + udp;
                var targets = TopTargets(stats);
                // Data counts as present if either protocol has connections or any target is
                // listed.
                bool hasData = total > 0 || targets.Count > 0;

                RecordStatus.Text = recording
                    ? WFText.T(connected ? "● 正在记录" : "等待连接")
                    : WFText.T("已暂停");
                RecordStatus.Foreground = recording ? GreenBrush : MutedBrush;
                ClearButton.IsEnabled = hasData;

                DataView.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;
                EmptyView.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;

                if (!hasData)
                {
                    EmptyTitle.Text = WFText.T(!recording ? "了解每一次连接的去向"
                        : connected ? "等待新的连接记录" : "连接后开始采集");
                    EmptyMessage.Text = WFText.T(!recording ? "开启分析后，查看协议占比和目标流量分布。"
                        : connected ? "当前暂无记录，新的访问产生后将自动显示。"
                        : "分析已开启，连接云网关后会显示本次流量统计。");
                    EnableButton.Visibility = !recording ? Visibility.Visible : Visibility.Collapsed;
                    GatewayButton.Visibility = (recording && !connected) ? Visibility.Visible : Visibility.Collapsed;
                    // Resetting here makes the rows rebuild once data comes back, even if it
                    // matches the last list shown.
                    rowsSignature = "";
                    return;
                }

                TotalText.Text = total.ToString(System.Globalization.CultureInfo.InvariantCulture);

                double tcpShare = total > 0 ? (double)tcp / total : 0;
                double udpShare = total > 0 ? (double)udp / total : 0;
                TcpColumn.Width = new GridLength(tcpShare, GridUnitType.Star);
                // When total is 0 the TCP column gets weight 0 and the UDP column gets weight 1.
                UdpColumn.Width = new GridLength(total > 0 ? udpShare : 1, GridUnitType.Star);
                // F0 rounds each share separately, e.g. tcp 2 and udp 1 show "67%" and "33%".
                TcpPercentText.Text = (tcpShare * 100).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "%";
                UdpPercentText.Text = (udpShare * 100).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "%";
                TcpCountText.Text = tcp.ToString(System.Globalization.CultureInfo.InvariantCulture);
                UdpCountText.Text = udp.ToString(System.Globalization.CultureInfo.InvariantCulture);

                TargetCountText.Text = WFText.F("%d 项", targets.Count);
                ValueHeader.Text = WFText.T(sortByBytes ? "流量" : "连接数");
                TargetEmpty.Visibility = targets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateTargetRows(targets);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns up to TopCount name/value pairs, where the value is bytes in traffic mode and
        /// connections otherwise.
        /// </summary>
        private List<KeyValuePair<string, long>> TopTargets(LogStatistics stats)
        {
            if (sortByBytes)
            {
                return stats.GetTopTargetsByBytes(TopCount);
            }
            // Copies count entries into string/long pairs so both modes feed one list type to
            // UpdateTargetRows.
            var counts = new List<KeyValuePair<string, long>>();
            foreach (var t in stats.GetTopTargets(TopCount))
            {
                counts.Add(new KeyValuePair<string, long>(t.Key, t.Value));
            }
            return counts;
        }

        private string rowsSignature = "";

        private void UpdateTargetRows(List<KeyValuePair<string, long>> targets)
        {
            // The "b|" or "c|" prefix makes a mode switch rebuild the rows even when the values
            // match, e.g. "c|a=5|b=2|".
            var signatureBuilder = new System.Text.StringBuilder(sortByBytes ? "b|" : "c|");
            foreach (var item in targets)
            {
                signatureBuilder.Append(item.Key).Append('=').Append(item.Value).Append('|');
            }
            string signature = signatureBuilder.ToString();
            if (signature == rowsSignature)
            {
                return;
            }
            rowsSignature = signature;

            TargetRows.Children.Clear();
            // Each share is relative to the sum of the listed values, the top ten only, e.g.
            // values 6, 3 and 1 give 60%, 30% and 10%.
            double sum = 0;
            // Two passes are needed because each share depends on the full sum.
            foreach (var item in targets) sum += item.Value;
            foreach (var item in targets)
            {
                // An all-zero list gives share 0 instead of a division by zero.
                double share = sum > 0 ? item.Value / sum : 0;
                TargetRows.Children.Add(TargetRow(item.Key, item.Value, share));
            }
        }

        /// <summary>
        /// Builds one row: a 1px divider on top, then a 46px grid whose star widths 4.2:2.4:3.4
        /// split it 42%, 24% and 34% between name, value and bar.
        /// </summary>
        private FrameworkElement TargetRow(string name, long value, double share)
        {
            var root = new StackPanel();
            root.Children.Add(new Border { Height = 1, Background = LineBrush, SnapsToDevicePixels = true });

            var grid = new Grid { Height = 46 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4.2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.4, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3.4, GridUnitType.Star) });

            // Long names are trimmed with an ellipsis; the tooltip still shows the full name.
            var nameText = new TextBlock
            {
                Text = name,
                ToolTip = name,
                FontSize = 12,
                Foreground = TextBrush,
                Margin = new Thickness(17, 0, 17, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.SetResourceReference(TextBlock.FontFamilyProperty, "WF.Mono");
            grid.Children.Add(nameText);

            var valueText = new TextBlock
            {
                Text = sortByBytes ? FormatTraffic(value) : value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 12,
                Foreground = TextBrush,
                Margin = new Thickness(17, 0, 17, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            valueText.SetResourceReference(TextBlock.FontFamilyProperty, "WF.Number");
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(valueText);

            var barCell = new DockPanel { Margin = new Thickness(17, 0, 17, 0), VerticalAlignment = VerticalAlignment.Center };
            // Docked right before the track is added, so the track fills the remaining width.
            var percent = new TextBlock
            {
                Text = (share * 100).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "%",
                FontSize = 11,
                Foreground = MutedBrush,
                Width = 40,
                Margin = new Thickness(14, 0, 0, 0),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            percent.SetResourceReference(TextBlock.FontFamilyProperty, "WF.Number");
            DockPanel.SetDock(percent, Dock.Right);
            barCell.Children.Add(percent);

            // Tag holds the corner radius that RoundClip_SizeChanged reads; the two star columns
            // size the fill to share, e.g. 0.3 against 0.7.
            var track = new Grid { Height = 3, Background = BarTrackBrush, VerticalAlignment = VerticalAlignment.Center, Tag = 2.0 };
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(share, GridUnitType.Star) });
            // Math.Max keeps the weight from going negative if rounding pushes share slightly
            // above 1.
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 1 - share), GridUnitType.Star) });
            track.Children.Add(new Border { Background = BarFillBrush });
            track.SizeChanged += RoundClip_SizeChanged;
            barCell.Children.Add(track);
            Grid.SetColumn(barCell, 2);
            grid.Children.Add(barCell);

            root.Children.Add(grid);
            return root;
        }

        /// <summary>
        /// Rebuilds the rounded clip on each resize because the clip rectangle must match the new
        /// size.
        /// </summary>
        private void RoundClip_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var box = sender as FrameworkElement;
            if (box == null) return;
            double radius = 3;
            if (box.Tag != null)
            {
                // A Tag that does not parse leaves radius at 0, since TryParse writes 0 on
                // failure; a null Tag keeps the default of 3.
                double.TryParse(Convert.ToString(box.Tag, System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out radius);
            }
            box.Clip = new RectangleGeometry(new Rect(e.NewSize), radius, radius);
        }

        /// <summary>
        /// Uses binary units, e.g. 1023 gives "1023 B", 1536 gives "1.5 KB" and 5242880 gives "5.00
        /// MB".
        /// </summary>
        private static string FormatTraffic(long bytes)
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("F1", culture) + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024.0)).ToString("F2", culture) + " MB";
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("F2", culture) + " GB";
        }

        /// <summary>
        /// False means rank by connection count, the mode shown before any selection.
        /// </summary>
        private bool sortByBytes;

        private void SortSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips calls that arrive before SortSegments is assigned or while nothing is
            // selected.
            if (SortSegments == null || SortSegments.SelectedIndex < 0) return;
            // Index 1 selects traffic; any other index selects connection count.
            bool byBytes = SortSegments.SelectedIndex == 1;
            if (byBytes == sortByBytes) return;
            sortByBytes = byBytes;
            rowsSignature = "";
            // When the page is not loaded, the next Loaded renders with the new mode.
            if (IsLoaded) Refresh();
        }

        private void RecordSwitch_Changed(object sender, RoutedEventArgs e)
        {
            if (suppressToggle) return;
            SetRecording(RecordSwitch.IsChecked == true);
        }

        private void EnableButton_Click(object sender, RoutedEventArgs e)
        {
            // Only sets the switch, relying on its change handler to call SetRecording.
            RecordSwitch.IsChecked = true;
        }

        private void GatewayButton_Click(object sender, RoutedEventArgs e)
        {
            // Copying the event to a local first means a subscriber removed between the check and
            // the call cannot cause a null invocation.
            Action goFn = GoToGateway;
            if (goFn != null) goFn();
        }

        /// <summary>
        /// Updates the local flag before Refresh so the status text matches, then tells Service and
        /// persists the choice.
        /// </summary>
        private void SetRecording(bool enabled)
        {
            recording = enabled;
            Service.SetLogStatisticsEnabled(enabled);
            SaveStatisticsEnabledState(enabled);
            Refresh();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is reset unless the user confirms.
            if (!WFAlert.Confirm(Window.GetWindow(this), WFText.T("清空连接记录？"),
                WFText.T("将清空当前统计，新的连接仍会继续记录。"), null, null, false))
            {
                return;
            }
            try
            {
                Service.ResetLogStatistics();
                // Forces a row rebuild after the counts are reset.
                rowsSignature = "";
                Refresh();
            }
            catch (Exception)
            {
            }
        }

        public event Action GoToGateway;

        private static bool LoadStatisticsEnabledState()
        {
            try
            {
                // Without a username there is no stored record, so Service's current flag is kept.
                if (string.IsNullOrEmpty(Service.username))
                    return Service.LogStatisticsEnabled;
                var credential = CredentialStore.LoadUserCredential(Service.username);
                var enabled = credential.LogStatisticsEnabled;
                // A missing or empty stored value counts as enabled, so only a stored value other
                // than "true" disables recording.
                return string.IsNullOrEmpty(enabled) || enabled == "true";
            }
            catch (Exception)
            {
                // Any failure while reading falls back to recording enabled.
                return true;
            }
        }

        private static void SaveStatisticsEnabledState(bool enabled)
        {
            try
            {
                // Without a username the choice is not persisted and lasts only for this session.
                if (string.IsNullOrEmpty(Service.username))
                    return;
                // Loads the whole credential, changes this one field, and saves it back.
                var credential = CredentialStore.LoadUserCredential(Service.username);
                credential.LogStatisticsEnabled = enabled ? "true" : "false";
                CredentialStore.SaveUserCredential(credential);
            }
            catch (Exception)
            {
            }
        }
    }
}
