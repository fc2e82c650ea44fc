/*
 * Shows a two-pane picker in which the left column lists edge services filtered by a name search
 * and the right column lists the chosen service's exits filtered by a multi-field search. Three
 * fields hold the state: the selected service id, a remembered exit per service, and a pinned exit
 * that only affects ordering. The constructor builds the layout, then calls Reconcile to seed that
 * state from the catalog and the current connection, then renders both lists. Every click or
 * keystroke clears and rebuilds the affected rows from EdgeCatalog rather than updating them in
 * place. Save passes the chosen exit to the owning page and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CyleNor.UI;

namespace CyleNor.Controls.Gateway {
    /// <summary>
    /// 边缘服务选择弹窗：左侧选服务，右侧选该服务的出口。初始选中项由 Service.SelectVPN.Saas_Id 读出，
    /// 确定后把选中的出口交给页面的 SelectServer。
    /// </summary>
    internal sealed class EdgeServiceDialog : CyleNor.UI.WFDialog {
        /// <summary>
        /// Receives the chosen exit through SelectServer when Save succeeds.
        /// </summary>
        private readonly SaaSServicePage page;
        /// <summary>
        /// Reconcile replaces this with a real catalog id, or leaves it empty when the catalog has
        /// no services.
        /// </summary>
        private string selectedServiceId = "";
        /// <summary>每个服务独立记住最近一次选出口，不能共用一个草稿出口。</summary>
        private readonly Dictionary<string,string> draftExits = new Dictionary<string,string>();
        /// <summary>在出口列表中置顶显示的出口，只影响排序，不改变已选出口。</summary>
        private string pinnedExitId;

        private readonly StackPanel serviceRows = new StackPanel();
        private readonly StackPanel exitRows = new StackPanel();
        /// <summary>
        /// Filled by RenderExits with the count of exits that pass the current search.
        /// </summary>
        private readonly TextBlock exitCount = new TextBlock { FontSize = 10 };
        private readonly TextBox serviceSearch = new TextBox();
        private readonly TextBox exitSearch = new TextBox();
        /// <summary>
        /// Holds the exit column at child index 0 and the empty-state border at index 1.
        /// RenderExits toggles them by those positions, so the order of the Add calls below
        /// matters.
        /// </summary>
        private readonly Grid detailGrid = new Grid();
        /// <summary>
        /// Its Tag points to the border that wraps it, so RenderExits can show or hide that border
        /// without a separate field.
        /// </summary>
        private readonly TextBlock detailEmpty = new TextBlock { FontSize = 12, Margin = new Thickness(0,25,0,0) };
        /// <summary>
        /// RenderExits enables this only when the selected service exists and has a remembered
        /// exit.
        /// </summary>
        private readonly Button useButton;

        /// <summary>
        /// Callers pass six hex digits without '#', for example "F8F9FB". A new brush is built on
        /// every call.
        /// </summary>
        private static Brush Hex(string hex) {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex));
        }
        /// <summary>
        /// Resolves the application resource once, so later theme changes do not reach the value.
        /// SetResourceReference, used elsewhere, tracks them.
        /// </summary>
        private static Brush Res(string key) { return (Brush)Application.Current.FindResource(key); }

        /// <summary>
        /// useButton and the whole layout must exist before Reconcile and the two render calls at
        /// the end, because RenderExits writes to useButton and to detailGrid's children.
        /// </summary>
        public EdgeServiceDialog(SaaSServicePage page) {
            this.page = page;
            DialogTitle = WFText.T("选择边缘加速服务");
            DialogWidth = 640;
            EdgeToEdge = true;

            DockPanel serviceColumn = new DockPanel { Background = Hex("F8F9FB") };
            Border serviceSearchBox = SearchField(serviceSearch, WFText.T("搜索服务名称…"), false);
            serviceSearchBox.Margin = new Thickness(10, 13, 10, 9);
            DockPanel.SetDock(serviceSearchBox, Dock.Top);
            serviceColumn.Children.Add(serviceSearchBox);
            serviceColumn.Children.Add(Scroll(serviceRows, new Thickness(10, 0, 10, 13)));
            // Typing re-renders only the service list. The selection stays the same even if the
            // selected service is filtered out of view.
            serviceSearch.TextChanged += delegate { RenderServices(); };

            DockPanel exitColumn = new DockPanel { Margin = new Thickness(22, 21, 22, 0) };
            TextBlock exitTitle = new TextBlock { Text = WFText.T("选择回源出口"), FontSize = 11, FontWeight = FontWeights.Medium, Foreground = Hex("647188"), Margin = new Thickness(0,0,0,12) };
            DockPanel.SetDock(exitTitle, Dock.Top);
            exitColumn.Children.Add(exitTitle);
            Border exitSearchBox = SearchField(exitSearch, WFText.T("搜索名称、国家／地区、运营商"), true);
            DockPanel.SetDock(exitSearchBox, Dock.Top);
            exitColumn.Children.Add(exitSearchBox);
            DockPanel countLine = new DockPanel { Margin = new Thickness(0,12,0,9) }.TextStyle(Res("WF.MutedBrush"));
            TextBlock hint = new TextBlock { Text = WFText.T("仅当前服务"), FontSize = 10 };
            DockPanel.SetDock(hint, Dock.Right);
            countLine.Children.Add(hint);
            countLine.Children.Add(exitCount);
            DockPanel.SetDock(countLine, Dock.Top);
            exitColumn.Children.Add(countLine);
            Border sep = new Border();
            sep.SetResourceReference(FrameworkElement.StyleProperty, "WF.Divider");
            DockPanel.SetDock(sep, Dock.Top);
            exitColumn.Children.Add(sep);
            exitColumn.Children.Add(Scroll(exitRows, new Thickness(0)));
            // The exit search only filters the list; it never changes which exit is remembered or
            // pinned.
            exitSearch.TextChanged += delegate { RenderExits(); };

            detailEmpty.Foreground = Res("WF.MutedBrush");
            detailGrid.Children.Add(exitColumn);
            Border emptyBorder = new Border {
                Padding = new Thickness(22,21,22,21),
                Child = detailEmpty,
                Visibility = Visibility.Collapsed
            };
            detailGrid.Children.Add(emptyBorder);
            // Index 1 of detailGrid, matching the Tag lookup in RenderExits.
            detailEmpty.Tag = emptyBorder;

            // Fixed layout: a 220-pixel service column, a 1-pixel divider, and an exit column that
            // takes the rest of the 640-pixel width.
            Grid split = new Grid { Height = 440 };
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            split.Children.Add(serviceColumn);
            Border divider = new Border { Background = Res("WF.LineBrush") };
            Grid.SetColumn(divider, 1);
            split.Children.Add(divider);
            Grid.SetColumn(detailGrid, 2);
            split.Children.Add(detailGrid);
            Body = split;
            // 底部栏只有说明 + 按钮；当前状态由列表左侧蓝圈与“当前”标记表示。
            TextBlock footerHint = new TextBlock { Text = WFText.T("下次连接时生效"), FontSize = 10,
                Foreground = Res("WF.MutedBrush"), VerticalAlignment = VerticalAlignment.Center };
            // Cancel closes without calling the page, so any exits clicked in the dialog are
            // discarded.
            Button cancelButton = MakeButton(WFText.T("取消"), "WF.ButtonCompact", delegate { Close(); });
            useButton = MakeButton(WFText.T("使用此服务"), "WF.ButtonPrimaryCompact", delegate { Save(); });
            Footer = FooterBar(footerHint, cancelButton, useButton);
            // Must run before rendering so that selectedServiceId, draftExits and pinnedExitId are
            // filled in.
            Reconcile();
            RenderServices();
            RenderExits();
        }

        private static ScrollViewer Scroll(UIElement content, Thickness margin) {
            ScrollViewer scroll = new ScrollViewer {
                Content = content,
                Margin = margin,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            scroll.SetResourceReference(FrameworkElement.StyleProperty, "WF_ScrollViewerStyle");
            return scroll;
        }

        /// <summary>
        /// The placeholder TextBlock and the box share one Grid cell. The TextChanged handler below
        /// hides the placeholder whenever there is text and shows the clear button only when there
        /// is text. The initial Visible/Collapsed values match an empty box.
        /// </summary>
        private Border SearchField(TextBox box, string placeholder, bool clearable) {
            box.SetResourceReference(FrameworkElement.StyleProperty, "WF.Search");
            box.Foreground = Res("WF.TextBrush");
            TextBlock hint = new TextBlock {
                Text = placeholder, FontSize = 11, Foreground = Res("WF.MutedBrush"),
                IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2,0,0,0)
            };
            Grid stack = new Grid();
            stack.Children.Add(hint);
            stack.Children.Add(box);

            DockPanel row = new DockPanel();
            row.Children.Add(new CyleNor.UI.WFIcon {
                Icon = "search", Size = 13, Foreground = Res("WF.MutedBrush"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,7,0)
            });

            Button clear = null;
            if (clearable) {
                clear = new Button {
                    Content = new CyleNor.UI.WFIcon { Icon = "close", Size = 12 },
                    Foreground = Res("WF.MutedBrush"),
                    Visibility = Visibility.Collapsed,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = WFText.T("清空搜索")
                };
                clear.SetResourceReference(FrameworkElement.StyleProperty, "WF.Plain");
                // Setting Text to "" raises TextChanged. That updates the placeholder here and
                // also runs the caller's re-render handler.
                clear.Click += delegate { box.Text = ""; };
                // Docked right and added before the stack, so the stack, as the DockPanel's last
                // child, fills the space that remains.
                DockPanel.SetDock(clear, Dock.Right);
                row.Children.Add(clear);
            }
            row.Children.Add(stack);

            box.TextChanged += delegate {
                hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (clear != null) clear.Visibility = box.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            };
            return new Border {
                Child = row, Height = 33, Padding = new Thickness(9,0,9,0),
                Background = Brushes.White, CornerRadius = new CornerRadius(6),
                BorderBrush = Hex("E5E9F0"), BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// When no catalog service has the current id, picks the service whose Id equals the
        /// connected VPN's Saas_Id, else the first service, else "", and clears the pin. Then, for
        /// each service, keeps its remembered exit only if that exit is still in ExitIds. Otherwise
        /// it uses the connected VPN's own Id when the service lists it, else the first exit, else
        /// null. Example: ExitIds [a, b], connected Id b, no draft yet gives draft b.
        /// </summary>
        private void Reconcile() {
            List<EdgeService> services = EdgeCatalog.Services;
            VPNClass current = Service.SelectVPN;

            // All returns true on an empty list, so an empty catalog also takes this branch and
            // ends with "".
            if (services.All(delegate(EdgeService s) { return s.Id != selectedServiceId; })) {
                selectedServiceId = (services.FirstOrDefault(delegate(EdgeService s) {
                    return current != null && s.Id == current.Saas_Id; }) ?? services.FirstOrDefault())?.Id ?? "";
                pinnedExitId = null;
            }
            foreach (EdgeService service in services) {
                List<string> ids = service.ExitIds;
                string draft;
                if (!draftExits.TryGetValue(service.Id, out draft) || !ids.Contains(draft)) {
                    draftExits[service.Id] = ids.FirstOrDefault(delegate(string id) {
                        return current != null && id == current.Id; }) ?? ids.FirstOrDefault();
                }
            }
            // Pins the selected service's remembered exit so it is listed first. TryGetValue
            // leaves the pin null when there is no entry.
            if (pinnedExitId == null) draftExits.TryGetValue(selectedServiceId, out pinnedExitId);
        }

        /// <summary>
        /// Matches the trimmed query as a case-insensitive substring of DisplayName using
        /// current-culture rules. An empty query lists every service.
        /// </summary>
        private void RenderServices() {
            serviceRows.Children.Clear();
            string query = serviceSearch.Text.Trim();
            List<EdgeService> matched = EdgeCatalog.Services.Where(delegate(EdgeService s) {
                return query.Length == 0 || s.DisplayName.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }).ToList();
            foreach (EdgeService service in matched) serviceRows.Children.Add(ServiceRow(service));
            if (matched.Count == 0) {
                serviceRows.Children.Add(new TextBlock {
                    Text = WFText.T("没有匹配的服务"), FontSize = 11, Foreground = Res("WF.MutedBrush"),
                    Margin = new Thickness(0,24,0,24), HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });
            }
        }

        /// <summary>
        /// The blue dot and tint follow the dialog's selection. The separate "current" tag follows
        /// Service.SelectVPN, so the two can mark different rows.
        /// </summary>
        private Button ServiceRow(EdgeService service) {
            bool isSelected = service.Id == selectedServiceId;
            Grid dot = new Grid { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
            dot.Children.Add(new Ellipse { Stroke = Hex(isSelected ? "6486CE" : "C8D2E0"), StrokeThickness = 1 });
            if (isSelected) dot.Children.Add(new Ellipse { Fill = Hex("416AC4"), Margin = new Thickness(4) });

            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9,0,0,0) };
            text.Children.Add(new TextBlock {
                Text = service.DisplayName, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = Hex("4D607C"),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });
            // The bandwidth line is shown only when the value is non-empty, with " Mbps" appended,
            // for example "100 Mbps".
            if (!string.IsNullOrEmpty(service.Bandwidth)) {
                TextBlock speed = new TextBlock {
                    Text = service.Bandwidth + " Mbps", FontSize = 10, Foreground = Res("WF.MutedBrush"),
                    Margin = new Thickness(0,4,0,0)
                };
                speed.SetResourceReference(TextBlock.FontFamilyProperty, "WF.Number");
                text.Children.Add(speed);
            }

            DockPanel row = new DockPanel();
            row.Children.Add(dot);
            // Docked right before the text is added, so the text fills the rest of the row.
            if (Service.SelectVPN != null && Service.SelectVPN.Saas_Id == service.Id) {
                TextBlock current = new TextBlock { Text = WFText.T("当前"), FontSize = 9, Foreground = Hex("859C90"), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(current, Dock.Right);
                row.Children.Add(current);
            }
            row.Children.Add(text);
            Border border = new Border {
                Child = row, Height = 54, Padding = new Thickness(9,0,9,0), CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Background = isSelected ? Hex("F1F5FD") : Brushes.Transparent,
                BorderBrush = isSelected ? Hex("CAD7EF") : Brushes.Transparent
            };
            Button button = new Button { Content = border, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0,0,0,3), ToolTip = service.DisplayName };
            button.SetResourceReference(FrameworkElement.StyleProperty, "WF.Plain");
            button.Click += delegate {
                selectedServiceId = service.Id;
                // Re-pins this service's remembered exit before the exit search is cleared.
                // Clearing the search can already trigger RenderExits through TextChanged, and
                // that render must see the new pin.
                draftExits.TryGetValue(service.Id, out pinnedExitId);
                exitSearch.Text = "";
                RenderServices(); RenderExits();
            };
            return button;
        }

        /// <summary>
        /// Decides between the exit column and the empty state by looking up the service in
        /// EdgeCatalog. A query matches an exit if any non-empty field among name, info, location,
        /// country, subtitle or the country names contains it, ignoring case. The pinned exit is
        /// moved to the front and the rest keep catalog order.
        /// </summary>
        private void RenderExits() {
            exitRows.Children.Clear();
            bool hasSelection = EdgeCatalog.Find(selectedServiceId) != null;
            ((Border)detailEmpty.Tag).Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
            detailGrid.Children[0].Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            detailEmpty.Text = WFText.T("未找到可用的服务与出口");
            // draft ends up null when the service has no entry in draftExits or that entry is null
            // because the service has no exits.
            string draft; draftExits.TryGetValue(selectedServiceId, out draft);
            useButton.IsEnabled = hasSelection && draft != null;
            if (!hasSelection) return;

            string query = exitSearch.Text.Trim();
            List<VPNClass> matched = EdgeCatalog.ExitsIn(selectedServiceId).Where(delegate(VPNClass x) {
                return query.Length == 0 || new[] { x.Name, x.Info, x.Location, EdgeCatalog.Country(x), EdgeCatalog.Subtitle(x) }
                    .Concat(EdgeCatalog.CountryNames(x)).Any(delegate(string t) {
                        return !string.IsNullOrEmpty(t) && t.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0; });
            }).ToList();
            // 置顶出口排在最前，其余保持原顺序。
            List<VPNClass> ordered = matched.Where(delegate(VPNClass x) { return x.Id == pinnedExitId; })
                .Concat(matched.Where(delegate(VPNClass x) { return x.Id != pinnedExitId; })).ToList();
            // With an empty query and 7 matches, for example, the count reads "7 个可用出口".
            exitCount.Text = WFText.F(query.Length == 0 ? "%d 个可用出口" : "找到 %d 个出口", ordered.Count);
            if (ordered.Count == 0) {
                StackPanel empty = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0,55,0,55) }.TextStyle(Res("WF.MutedBrush"));
                empty.Children.Add(new TextBlock { Text = WFText.T("没有匹配的出口"), FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                empty.Children.Add(new TextBlock { Text = WFText.T("试试国家／地区、运营商或其他名称"), FontSize = 10, Margin = new Thickness(0,9,0,0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                exitRows.Children.Add(empty);
                return;
            }
            // The "selected" mark follows the remembered exit, not the pin. With pin b, a click on
            // c leaves b at the top while c is marked as chosen.
            foreach (VPNClass exit in ordered) exitRows.Children.Add(ExitRow(exit, exit.Id == draft));
        }

        /// <summary>
        /// The name and subtitle each wrap but are capped by MaxHeight. The tooltip joins them with
        /// " · " so a clipped text can still be read in full.
        /// </summary>
        private Button ExitRow(VPNClass exit, bool selected) {
            string subtitle = EdgeCatalog.Subtitle(exit);
            // 名称与副标题折行显示，MaxHeight 限定约两行。
            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock {
                Text = exit.Name, FontSize = 11, FontWeight = FontWeights.Medium,
                Foreground = Res("WF.TextBrush"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxHeight = 32
            });
            if (subtitle.Length > 0) {
                text.Children.Add(new TextBlock {
                    Text = subtitle, FontSize = 10, Foreground = Hex("7E8DA3"), Margin = new Thickness(0,4,0,0),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    MaxHeight = 30
                });
            }
            DockPanel row = new DockPanel();
            if (selected) {
                StackPanel chosen = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12,0,0,0) }.TextStyle(Hex("587BBC"));
                chosen.Children.Add(new TextBlock { Text = WFText.T("已选"), FontSize = 10 });
                chosen.Children.Add(new CyleNor.UI.WFIcon { Icon = "check", Size = 12, Margin = new Thickness(5,0,0,0), Foreground = Hex("587BBC") });
                DockPanel.SetDock(chosen, Dock.Right);
                row.Children.Add(chosen);
            }
            row.Children.Add(text);
            Border row_box = new Border {
                Child = row, Padding = new Thickness(10), MinHeight = 57,
                Background = selected ? Hex("F0F4FC") : Brushes.White,
                BorderBrush = Hex("EDF0F5"),
                BorderThickness = new Thickness(0,0,0,1)
            };
            Button button = new Button {
                Content = row_box,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                ToolTip = exit.Name + (subtitle.Length > 0 ? " · " + subtitle : "")
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "WF.Plain");
            // Records the exit for the selected service only and re-renders just the exit list.
            // The pin is left unchanged, so the row order stays the same after the click.
            button.Click += delegate { draftExits[selectedServiceId] = exit.Id; RenderExits(); };
            return button;
        }

        /// <summary>
        /// While a workspace connection exists, closes and shows an info message without changing
        /// anything. Otherwise it looks up the remembered exit among the service's current exits.
        /// If there is no draft or the exit is no longer listed, it returns and the dialog stays
        /// open.
        /// </summary>
        private void Save() {
            string draft;
            if (SaaSServicePage.HasWorkspaceConnection) {
                Close();
                WFAlert.Info(Owner, WFText.T("gateway.locked_hint"));
                return;
            }
            if (!draftExits.TryGetValue(selectedServiceId, out draft) || draft == null) return;
            VPNClass exit = EdgeCatalog.ExitsIn(selectedServiceId).FirstOrDefault(delegate(VPNClass x) { return x.Id == draft; });
            if (exit == null) return;
            // Hands the exit to the page before closing. The footer text says the change applies
            // on the next connection.
            page.SelectServer(exit);
            Close();
        }
    }
}
