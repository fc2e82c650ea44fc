/*
 * Draws one labelled detail line: a title on the left, a right-aligned value that trims with an
 * ellipsis, and a trailing chevron or lock icon, above a one-pixel divider. The value and icon sit
 * inside a plain-styled button whose clicks are re-raised as the row's Click event, with the row
 * as sender. Update copies the dependency properties, Locked and whether Click has handlers into
 * the child controls. It runs on construction, on Loaded and whenever Title, Value or ValueBrush
 * change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyleNor.UI
{
    public sealed class WFDetailRow : StackPanel
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(WFDetailRow),
            new PropertyMetadata(string.Empty, (d, e) => ((WFDetailRow)d).Update()));
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(string), typeof(WFDetailRow),
            new PropertyMetadata(string.Empty, (d, e) => ((WFDetailRow)d).Update()));
        public static readonly DependencyProperty ValueBrushProperty = DependencyProperty.Register(
            nameof(ValueBrush), typeof(Brush), typeof(WFDetailRow), new PropertyMetadata(null, (d, e) => ((WFDetailRow)d).Update()));

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public Brush ValueBrush { get => (Brush)GetValue(ValueBrushProperty); set => SetValue(ValueBrushProperty, value); }
        /// <summary>
        /// Click handlers and Locked are only read inside Update, so adding a handler or changing
        /// Locked shows no effect until the next Loaded or property change.
        /// </summary>
        public event RoutedEventHandler Click;
        public bool Locked { get; set; }

        private readonly TextBlock title = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0x7B, 0x85, 0x93)), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock value = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        private readonly WFIcon chevron = new WFIcon { Icon = "chevron", Size = 12, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(0x92, 0x9F, 0xAF)) };
        private readonly Button button;

        public WFDetailRow()
        {
            var row = new DockPanel { MinHeight = 36 };
            DockPanel.SetDock(title, Dock.Left);
            row.Children.Add(title);
            var content = new DockPanel { Margin = new Thickness(16, 0, 0, 0) };
            DockPanel.SetDock(chevron, Dock.Right);
            content.Children.Add(chevron);
            // Added after the right-docked chevron, so as the last DockPanel child the value fills
            // the remaining width.
            content.Children.Add(value);
            value.TextAlignment = TextAlignment.Right;
            // Hit testing starts off, so the button ignores the mouse until Update finds a Click
            // handler.
            button = new Button { Content = content, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            // The style is set as a resource reference, so it is resolved at runtime and follows
            // changes to the resource.
            button.SetResourceReference(StyleProperty, "WF.Plain");
            button.Click += (s, e) => { var handler = Click; if (handler != null) handler(this, e); };
            row.Children.Add(button);
            Children.Add(row);
            Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF1, 0xF3)), SnapsToDevicePixels = true });
            // Running Update again on Loaded picks up Click handlers and Locked set after
            // construction, for example from markup.
            Loaded += (s, e) => Update();
            Update();
        }

        private void Update()
        {
            bool clickable = Click != null;
            title.Text = Title; value.Text = Value;
            chevron.Visibility = clickable || Locked ? Visibility.Visible : Visibility.Collapsed;
            // A locked row shows a lock icon instead of the chevron, even without a handler, and
            // stays clickable while a handler exists.
            chevron.Icon = Locked ? "lock" : "chevron";
            button.IsHitTestVisible = clickable; button.Cursor = clickable ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            // An explicit ValueBrush wins; otherwise the value takes one color for clickable,
            // unlocked rows and another for all other rows.
            value.Foreground = ValueBrush ?? new SolidColorBrush(clickable && !Locked ? Color.FromRgb(0x31, 0x5C, 0xCE) : Color.FromRgb(0x52, 0x62, 0x7A));
        }
    }
}
