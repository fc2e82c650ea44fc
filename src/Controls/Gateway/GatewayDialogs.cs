/*
 * Builds the gateway page's modal dialogs in code. They cover choosing a mesh network, choosing an
 * internet exit, viewing enterprise site routes, running network diagnostics, choosing an origin
 * rule and showing support contacts. Each public method builds a WFDialog body from shared
 * helpers: Choice for clickable cards, Fitting for a height-capped scroll area and Done for a
 * close-only footer. It then blocks in ShowDialog and reads back whatever its click closures
 * stored in captured locals before closing. So the order is always build, show, then read the
 * result. The routes dialog composes SiteGroup and SubnetRows, which label every subnet from the
 * conflict list and one shared route-state string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CyleNor.Mesh;
using CyleNor.UI;

namespace CyleNor.Controls.Gateway
{
    /// <summary>
    /// Stateless static class: every dialog keeps its state in locals and closures of a single
    /// call, so concurrent or repeated calls share nothing.
    /// </summary>
    internal static class GatewayDialogs
    {
        /// <summary>
        /// Prepends '#' and parses through ColorConverter, so a malformed hex string throws at
        /// creation time; each call returns a new brush instance.
        /// </summary>
        static Brush Hex(string hex)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex));
        /// <summary>
        /// FindResource throws if the key is absent, and the brush is looked up once, so it does
        /// not follow later resource changes the way SetResourceReference does.
        /// </summary>
        static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

        /// <summary>内容需要自己的滚动区域 —— 不然一份很长的出口或规则列表
        /// 就会把「完成」推到窗口外。</summary>
        static ScrollViewer Fitting(UIElement content, double maximumHeight)
        {
            // Horizontal scrolling is disabled so content is measured against the dialog width,
            // which lets the CharacterEllipsis trimming in rows take effect instead of widening
            // the list.
            var viewer = new ScrollViewer
            {
                Content = content,
                MaxHeight = maximumHeight,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            // Applied as a resource reference so the scroll viewer keeps tracking the style key if
            // the resource is replaced.
            viewer.SetResourceReference(FrameworkElement.StyleProperty,
                "WF_ScrollViewerStyle");
            return viewer;
        }

        // ---------------- mesh network chooser ----------------

        static Button Choice(string text, string subtitle, bool selected,
            bool enabled, Action pick)
        {
            // Builds one selectable card wrapped in a plain-styled button: a title, an optional
            // subtitle, and a check mark when selected; the caller's pick action runs on click.
            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = Res("WF.InkBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // A null or empty subtitle adds no second line, so single-line cards keep no empty 5px
            // gap.
            if (!string.IsNullOrEmpty(subtitle))
            {
                labels.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 10,
                    Foreground = Res("WF.MutedBrush"),
                    Margin = new Thickness(0, 5, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }
            var row = new DockPanel();
            // The check mark is docked right and added before the labels because DockPanel lets
            // its last child fill the remaining space; adding it afterwards would make it the
            // filler.
            if (selected)
            {
                var check = new WFIcon
                {
                    Icon = "check",
                    Size = 15,
                    Foreground = Res("WF.BlueBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0),
                };
                DockPanel.SetDock(check, Dock.Right);
                row.Children.Add(check);
            }
            row.Children.Add(labels);
            var card = new Border
            {
                Child = row,
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(7),
                Background = Hex(selected ? "EEF2FC" : "FAFBFC"),
            };
            // When enabled is false, the button greys out and never raises Click, so pick cannot
            // run (ChooseExit uses this for offline exits).
            var pickButton = new Button
            {
                Content = card,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 8),
                IsEnabled = enabled,
            };
            pickButton.SetResourceReference(FrameworkElement.StyleProperty, "WF.Plain");
            // Callers pass a pick that records the choice in their captured locals and closes the
            // dialog.
            pickButton.Click += (s, e) => pick();
            return pickButton;
        }

        /// <summary>
        /// Footer with one primary button that only closes the dialog; closing this way never
        /// touches a caller's captured result, so it reads as "nothing chosen".
        /// </summary>
        static void Done(WFDialog dialog)
        {
            var done = WFDialog.MakeButton(WFText.T("完成"), "WF.ButtonPrimary",
                (s, e) => dialog.Close());
            dialog.Footer = WFDialog.FooterBar(null, done);
        }

        /// <summary>null selection accepted: the caller decides what cancel means.</summary>
        public static MeshNetwork ChooseMesh(Window owner,
            List<MeshNetwork> meshes, MeshNetwork current)
        {
            // Stays null unless a card is clicked, which is how ChooseMesh reports a dismissal.
            MeshNetwork picked = null;
            var dialog = new WFDialog { DialogTitle = WFText.T("选择组网服务"), Owner = owner };
            var list = new StackPanel();
            foreach (var item in meshes)
            {
                // Each closure captures its own mesh, so clicking a card records that card's
                // network.
                var m = item;
                // Selection is matched by OrderId rather than by reference; a null current marks
                // no card, and every mesh card is enabled.
                list.Children.Add(Choice(m.DisplayServiceName,
                    m.DisplayOrganizationName,
                    current != null && current.OrderId == m.OrderId, true,
                    () => { picked = m; dialog.Close(); }));
            }
            // Capped at 300 so a long mesh list scrolls and the footer stays on screen.
            dialog.Body = Fitting(list, 300);
            Done(dialog);
            // ShowDialog blocks until a card or the footer closes the window; only then is picked
            // read.
            dialog.ShowDialog();
            return picked;
        }

        /// <summary>Internet exit chooser. Returns false when nothing was
        /// chosen; a chosen null exit means local routing.</summary>
        public static bool ChooseExit(Window owner, MeshNetwork mesh,
            MeshExit current, out MeshExit picked)
        {
            // Two locals are needed because a null exit is a valid choice (local routing); chosen
            // alone tells that choice apart from a plain close.
            MeshExit result = null;
            bool chosen = false;
            var dialog = new WFDialog { DialogTitle = WFText.T("互联网出口"), Owner = owner };
            var list = new StackPanel();
            list.Children.Add(new WFNote
            {
                Text = WFText.T("使用组网出口后，互联网流量将通过该节点访问，边缘加速会停用。"),
                Margin = new Thickness(0, 0, 0, 16),
            });
            // The local-network card is the selected one when current is null; picking it sets
            // result to null but chosen to true.
            list.Children.Add(Choice(WFText.T("本地网络"), null,
                current == null, true,
                () => { result = null; chosen = true; dialog.Close(); }));
            // A null Exits list is treated as empty, leaving only the local-network card.
            foreach (var e in mesh.Exits ?? new List<MeshExit>())
            {
                var exit = e;
                // Offline exits get a suffix and are disabled through exit.Online, so they show
                // but cannot be picked; the current exit is matched by IP.
                list.Children.Add(Choice(exit.Name
                    + (exit.Online ? "" : WFText.T(" · 离线")), null,
                    current != null && current.IP == exit.IP, exit.Online,
                    () => { result = exit; chosen = true; dialog.Close(); }));
            }
            dialog.Body = Fitting(list, 300);
            Done(dialog);
            dialog.ShowDialog();
            // The out value is assigned only after the dialog has closed; it is null both for
            // local routing and when nothing was chosen.
            picked = result;
            return chosen;
        }

        // ---------------- 企业站点（站点入口 → 子网 → 可达路径）----------------

        public static void ShowRoutes(Window owner, MeshNetwork mesh,
            List<string> conflicts, string routeState)
        {
            var dialog = new WFDialog { DialogTitle = WFText.T("企业站点"), DialogWidth = 550, Owner = owner };
            var body = new StackPanel();
            // Falls back to the service name when the organisation name is null.
            body.Children.Add(new TextBlock
            {
                Text = mesh.DisplayOrganizationName ?? mesh.DisplayServiceName,
                FontSize = 11,
                Foreground = Res("WF.MutedBrush"),
                Margin = new Thickness(0, 0, 0, 18),
            });
            // SiteGroups, conflicts and UngroupedRoutes are read with .Count directly, so all
            // three must be non-null lists.
            var sites = mesh.SiteGroups;
            var summary = new DockPanel { Margin = new Thickness(0, 0, 0, 13) }
                .TextStyle(Hex("8190A6"), 11);
            // The right-hand label says whether the routes below are grouped by site; with zero
            // sites it names plain site subnets instead.
            var scopeNote = new TextBlock { Text = WFText.T(sites.Count == 0 ? "站点网段" : "按站点分组"), FontSize = 10 };
            DockPanel.SetDock(scopeNote, Dock.Right);
            summary.Children.Add(scopeNote);
            // Added after the right-docked note, so the scope text from MeshScopeText takes the
            // remaining width.
            summary.Children.Add(new TextBlock { Text = SaaSServicePage.MeshScopeText(mesh) });
            body.Children.Add(summary);
            // The warning banner appears only when at least one local overlap was passed in.
            if (conflicts.Count > 0)
            {
                var conflict = new Border
                {
                    Background = Hex("FFFBF3"),
                    CornerRadius = new CornerRadius(7),
                    BorderBrush = Hex("EEE2C9"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(10, 8, 10, 8),
                    MinHeight = 32,
                    Margin = new Thickness(0, 0, 0, 15),
                };
                var row = new DockPanel().TextStyle(Hex("A17B3C"));
                row.Children.Add(new WFIcon
                {
                    Icon = "alert",
                    Size = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                // WFText.F fills %d with the count: for three conflicting subnets the banner
                // starts with "3".
                row.Children.Add(new TextBlock
                {
                    Text = WFText.F("%d 个网段与本地网络重叠 · 仅标记受影响的网段", conflicts.Count),
                    FontSize = 10,
                    Margin = new Thickness(8, 0, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                conflict.Child = row;
                body.Children.Add(conflict);
            }
            var content = new StackPanel { Margin = new Thickness(1) };
            foreach (var site in sites)
            {
                // One collapsible card per named site, in SiteGroups order.
                content.Children.Add(SiteGroup(site, conflicts, routeState));
            }
            var ungrouped = mesh.UngroupedRoutes;
            // Routes without a site go into one more card after the site cards.
            if (ungrouped.Count > 0)
            {
                var other = new StackPanel();
                // Only label the card when it actually follows named sites.
                if (sites.Count > 0)
                {
                    other.Children.Add(new TextBlock
                    {
                        Text = WFText.T("其他网段"),
                        FontSize = 12,
                        FontWeight = FontWeights.Medium,
                        Margin = new Thickness(12),
                    });
                }
                other.Children.Add(SubnetRows(ungrouped, conflicts, routeState));
                content.Children.Add(new Border
                {
                    Child = other,
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(8),
                    BorderBrush = Hex("E7EBF1"),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 0, 12),
                });
            }
            // An empty list must read as configuration (the org assigns
            // routes), not as a blank card implying failure.
            if ((mesh.Routes ?? new string[0]).Length == 0)
            {
                // This check uses the Routes array, with null counted as empty, rather than the
                // grouped lists built above.
                content.Children.Add(new WFNote
                {
                    Text = WFText.T("暂无站点网段，站点路由由组织管理员配置。"),
                    Margin = new Thickness(0, 12, 0, 12),
                });
            }
            // Cap the card list against a growing site count.
            body.Children.Add(Fitting(content, 310));
            // Footnote below the scroll area, so it stays visible however many cards there are.
            var note = new DockPanel { Margin = new Thickness(0, 15, 0, 0) }
                .TextStyle(Hex("95A1B2"));
            note.Children.Add(new WFIcon { Icon = "info", Size = 12, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 7, 0) });
            note.Children.Add(new TextBlock
            {
                Text = WFText.T("路由已配置不代表站点一定可达；同一站点的各个网段分别显示状态。"),
                FontSize = 10,
                LineHeight = 16,
                TextWrapping = TextWrapping.Wrap,
            });
            body.Children.Add(note);
            dialog.Body = body;
            Done(dialog);
            dialog.ShowDialog();
        }

        // The boundary is the tenant's site, not an abstract route. Routes
        // without site metadata keep a flat list rather than inventing one.
        static Border SiteGroup(MeshSite site,
            List<string> conflicts, string routeState)
        {
            // The rows and the divider are built before the header so the toggle closure can hide
            // and show them.
            var rows = SubnetRows(site.Routes, conflicts, routeState);
            var rule = new Border
            {
                Height = 1,
                Background = Hex("EDF0F4"),
            };
            var chevron = new WFIcon
            {
                Icon = "down",
                Size = 12,
                Foreground = Hex("A7B1BF"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            var header = new DockPanel { Background = Hex("FAFBFD") };
            // The count uses the site's Routes list, so a site with two routes shows "2" in its
            // header.
            var count = new TextBlock
            {
                Text = WFText.F("%d 个网段", site.Routes.Count),
                FontSize = 10,
                Foreground = Hex("94A1B3"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Both items dock right; the chevron is added first so it sits at the far right with
            // the count to its left, and the icon and name fill the rest.
            DockPanel.SetDock(chevron, Dock.Right);
            DockPanel.SetDock(count, Dock.Right);
            header.Children.Add(chevron);
            header.Children.Add(count);
            header.Children.Add(new WFIcon
            {
                Icon = "building",
                Size = 15,
                Foreground = Hex("92A3B9"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            header.Children.Add(new TextBlock
            {
                Text = site.Name,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = Hex("4B5E7A"),
                Margin = new Thickness(9, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Plain styling rather than the push-button template, same as
            // the dialog's mesh choice.
            var toggle = new Button
            {
                Content = new Border
                {
                    Child = header,
                    Padding = new Thickness(13, 11, 13, 11),
                    Background = Hex("FAFBFD"),
                },
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            toggle.SetResourceReference(FrameworkElement.StyleProperty, "WF.Plain");
            // The expanded state lives only in rows.Visibility. Starting Visible, the first click
            // collapses the rows and divider and switches the icon to "chevron"; a second click
            // restores them and "down".
            toggle.Click += (s, e) =>
            {
                var collapsed = rows.Visibility == Visibility.Visible;
                rows.Visibility = rule.Visibility = collapsed
                    ? Visibility.Collapsed : Visibility.Visible;
                chevron.Icon = collapsed ? "chevron" : "down";
            };
            var card = new StackPanel();
            card.Children.Add(toggle);
            card.Children.Add(rule);
            card.Children.Add(rows);
            // ClipToBounds keeps the header's square background inside the rounded 8px corners.
            return new Border
            {
                Child = card,
                CornerRadius = new CornerRadius(8),
                BorderBrush = Hex("E7EBF1"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 12),
                ClipToBounds = true,
            };
        }

        static StackPanel SubnetRows(List<string> routes,
            List<string> conflicts, string routeState)
        {
            // Builds one row per subnet, each with a right-docked status label, for both site
            // cards and the ungrouped card.
            var content = new StackPanel { Margin = new Thickness(37, 2, 13, 4) };
            for (int i = 0; i < routes.Count; i++)
            {
                // Dividers go only between rows, so three routes get two dividers.
                if (i > 0)
                {
                    content.Children.Add(new Border
                    {
                        Height = 1,
                        Background = Hex("F1F3F7"),
                    });
                }
                var route = routes[i];
                // Conflicts are matched by exact, case-sensitive string equality against the route
                // text.
                bool conflict = conflicts.Contains(route);
                var row = new DockPanel { MinHeight = 34 };
                // A conflict overrides the shared state. Otherwise "failed", "configured" and
                // "standby" map to their own labels, and any other value, including null, gets the
                // default label.
                var label = conflict ? "网段冲突" : routeState == "failed" ? "未生效"
                    : routeState == "configured" ? "路由已配置"
                    : routeState == "standby" ? "待连接" : "未启用";
                // The colour chain has no standby branch, so standby rows share the grey used for
                // unknown states while keeping their own label.
                Brush labelBrush = conflict ? Hex("AC874C")
                    : routeState == "failed" ? Res("WF.RedBrush") : routeState == "configured" ? Hex("779286") : Hex("98A4B4");
                var state = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center }.TextStyle(labelBrush);
                // Conflicting rows show an alert icon; all other rows show a 4px dot in the same
                // colour.
                if (conflict) state.Children.Add(new WFIcon { Icon = "alert", Size = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = labelBrush });
                else state.Children.Add(new System.Windows.Shapes.Ellipse { Width = 4, Height = 4, Fill = labelBrush, VerticalAlignment = VerticalAlignment.Center });
                state.Children.Add(new TextBlock { Text = WFText.T(label), FontSize = 10, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                DockPanel.SetDock(state, Dock.Right);
                row.Children.Add(state);
                var text = new TextBlock
                {
                    Text = route,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Hex(conflict ? "A17F48" : "62738C"),
                };
                // Subnet text uses the monospace resource so addresses line up from row to row.
                text.SetResourceReference(TextBlock.FontFamilyProperty, "WF.Mono");
                row.Children.Add(text);
                content.Children.Add(row);
            }
            return content;
        }

        // ---------------- network diagnostics ----------------

        public static void ShowDiagnostics(Window owner, SaaSServicePage page)
        {
            var dialog = new WFDialog { DialogTitle = WFText.T("网络检测"), DialogWidth = 460, Owner = owner };
            var ip = new WFDetailRow { Title = WFText.T("回源 IP") };
            var dns = new WFDetailRow { Title = WFText.T("DNS 解析") };
            var web = new WFDetailRow { Title = WFText.T("互联网访问") };
            // Values are re-read whenever detection reports in, so the dialog
            // reflects the page's cache instead of staying blank until
            // reopened.
            Action refresh = () =>
            {
                ip.Value = page.CurrentIPText;
                dns.Value = page.DnsText;
                web.Value = page.WebText;
            };
            // Filled once before showing, so cached values appear at once.
            refresh();
            // BeginInvoke queues refresh on the dialog's dispatcher, so DetectionChanged can be
            // raised from any thread without touching the rows directly.
            Action handler = () => dialog.Dispatcher.BeginInvoke(refresh);
            page.DetectionChanged += handler;
            // Unsubscribing on Closed keeps the page from holding and updating a dialog that is
            // gone.
            dialog.Closed += (s, e) => page.DetectionChanged -= handler;
            var body = new StackPanel();
            body.Children.Add(ip);
            body.Children.Add(dns);
            body.Children.Add(web);
            body.Children.Add(new WFNote
            {
                Text = WFText.T("检测结果仅反映互联网可达性，不代表所有企业站点均可访问。"),
                Margin = new Thickness(0, 15, 0, 0),
            });
            dialog.Body = body;
            // Re-detect only starts detection on the page; new values arrive later through
            // DetectionChanged and the handler above.
            var refreshButton = WFDialog.MakeButton(WFText.T("重新检测"), "WF.Button",
                (s, e) => page.StartConnectionInfoDetection());
            var done = WFDialog.MakeButton(WFText.T("完成"), "WF.ButtonPrimary",
                (s, e) => dialog.Close());
            dialog.Footer = WFDialog.FooterBar(null, refreshButton, done);
            dialog.ShowDialog();
        }

        /// <summary>The chosen rule, or null on cancel.</summary>
        public static RuleClass ChooseTemplate(Window owner,
            List<RuleClass> rules, RuleClass current)
        {
            // Working copy, so Cancel leaves the configuration untouched.
            var draft = current != null
                ? rules.FirstOrDefault(r => r.Id == current.Id) : null;
            // Only Save assigns result. Because draft is looked up in rules by Id, a current rule
            // whose Id is absent from rules starts with nothing selected.
            RuleClass result = null;
            var dialog = new WFDialog
            {
                DialogTitle = WFText.T("回源规则"),
                DialogWidth = 610,
                Owner = owner,
            };
            var search = new TextBox(); search.SetResourceReference(FrameworkElement.StyleProperty, "WF.Search"); search.FontSize = 12;
            // The placeholder sits under the TextBox in the same grid cell and ignores hit
            // testing, so clicks reach the box.
            var hint = new TextBlock
            {
                Text = WFText.T("搜索名称…"),
                FontSize = 12,
                Foreground = Res("WF.MutedBrush"),
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0),
            };
            var entryContent = new Grid();
            entryContent.Children.Add(hint);
            entryContent.Children.Add(search);
            var entryStack = new DockPanel();
            entryStack.Children.Add(new WFIcon
            {
                Icon = "search",
                Size = 15,
                Foreground = Res("WF.MutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            entryStack.Children.Add(entryContent);
            var entry = new Border
            {
                Child = entryStack,
                Height = 34,
                Padding = new Thickness(11, 0, 11, 0),
                Background = Res("WF.WellBrush"),
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(0, 14, 0, 14),
            };
            var list = new StackPanel();
            // Declared as null first so the lambda can refer to itself; the card click handlers
            // call render again.
            Action render = null;
            render = () =>
            {
                // Every render rebuilds the list from scratch, so old cards and their mouse
                // handlers are discarded each time.
                list.Children.Clear();
                var query = search.Text.Trim();
                // Case-insensitive substring match in the current culture. A null name counts as
                // empty and only shows when the query is empty; for example "web" matches "Web
                // Origin".
                var visible = rules.Where(r => query.Length == 0
                    || (r.Name ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    .ToList();
                for (int i = 0; i < visible.Count; i++)
                {
                    var rule = visible[i];
                    // Selection follows the draft's Id, so it survives filtering and re-rendering.
                    bool selected = draft != null && draft.Id == rule.Id;
                    var indicator = new Grid
                    {
                        Width = 14,
                        Height = 14,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    indicator.Children.Add(new Ellipse
                    {
                        Stroke = selected ? Res("WF.BlueBrush") : Hex("CBD3DF"),
                        StrokeThickness = 1,
                    });
                    if (selected)
                    {
                        indicator.Children.Add(new Ellipse
                        {
                            Width = 6,
                            Height = 6,
                            Fill = Res("WF.BlueBrush"),
                        });
                    }
                    var row = new DockPanel();
                    row.Children.Add(indicator);
                    row.Children.Add(new TextBlock
                    {
                        Text = rule.Name,
                        FontSize = 12,
                        FontWeight = FontWeights.Medium,
                        Foreground = Res("WF.InkBrush"),
                        Margin = new Thickness(12, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                    var card = new Border
                    {
                        Child = row,
                        MinHeight = 47,
                        Padding = new Thickness(11, 0, 11, 0),
                        CornerRadius = new CornerRadius(7),
                        Background = selected ? Hex("F0F4FC") : Brushes.White,
                    };
                    // Only unselected cards get hover handlers, so the selected tint is never
                    // overwritten by a mouse leave.
                    if (!selected)
                    {
                        card.MouseEnter += (s, e) => card.Background = Hex("F6F8FC");
                        card.MouseLeave += (s, e) => card.Background = Brushes.White;
                    }
                    var choice = new Button
                    {
                        Content = card,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        ToolTip = rule.Name,
                    };
                    choice.SetResourceReference(FrameworkElement.StyleProperty, "WF.Plain");
                    // A click changes only the draft and redraws; nothing reaches the caller until
                    // Save.
                    choice.Click += (s, e) => { draft = rule; render(); };
                    list.Children.Add(choice);
                    if (i < visible.Count - 1)
                    {
                        list.Children.Add(new Border
                        {
                            Height = 1,
                            Background = Hex("EDF0F4"),
                        });
                    }
                }
                // With no matches, the message replaces the list, so the area is never blank.
                if (visible.Count == 0)
                {
                    list.Children.Add(new TextBlock
                    {
                        Text = WFText.T("未找到匹配的规则"),
                        FontSize = 12,
                        Foreground = Res("WF.MutedBrush"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 40, 0, 40),
                    });
                }
            };
            // The hint checks the raw text length while render trims, so a query of spaces hides
            // the hint but still lists every rule.
            search.TextChanged += (s, e) =>
            {
                hint.Visibility = search.Text.Length == 0
                    ? Visibility.Visible : Visibility.Collapsed;
                render();
            };
            // The first render runs before the dialog shows, so the list starts full with the
            // current rule marked.
            render();
            var body = new StackPanel();
            body.Children.Add(new TextBlock
            {
                Text = WFText.T("选择当前边缘加速服务的回源规则"),
                FontSize = 11,
                Foreground = Hex("8C94A1"),
                TextWrapping = TextWrapping.Wrap,
            });
            body.Children.Add(entry);
            body.Children.Add(Fitting(list, 336));
            dialog.Body = body;
            var caption = new TextBlock
            {
                Text = WFText.T("选择回源规则"),
                FontSize = 11,
                Foreground = Res("WF.MutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var cancel = WFDialog.MakeButton(WFText.T("取消"), "WF.Button",
                (s, e) => dialog.Close());
            // Save returns the draft even when it is unchanged. Cancel or closing the window
            // leaves result null, which callers treat as cancel.
            var save = WFDialog.MakeButton(WFText.T("保存选择"), "WF.ButtonPrimary",
                (s, e) => { result = draft; dialog.Close(); });
            dialog.Footer = WFDialog.FooterBar(caption, cancel, save);
            dialog.ShowDialog();
            return result;
        }

        // ---------------- support ----------------

        public static void ShowSupport(Window owner)
        {
            // The sales contact is shown to admins only; other accounts get
            // a neutral message.
            var generic = WFText.T("请联系你的组织管理员开通服务或获取帮助。");
            // The role is compared case-insensitively; a null or other role gets the generic
            // message.
            if (!string.Equals(Service.user_role, "admin",
                StringComparison.OrdinalIgnoreCase))
            {
                WFAlert.Info(owner, generic, WFText.T("联系管理员"));
                return;
            }
            // Joins only the non-empty contact fields, one per line, so missing fields leave no
            // blank lines.
            var lines = string.Join("\n", new[]
            {
                Service.sales_nickname,
                Service.sales_profile_phone,
                Service.sales_profile_email,
            }.Where(v => !string.IsNullOrEmpty(v)));
            // When all three fields are empty, admins also get the generic message.
            WFAlert.Info(owner, lines.Length == 0 ? generic : lines, WFText.T("联系管理员"));
        }
    }
}
