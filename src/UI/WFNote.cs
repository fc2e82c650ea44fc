/*
 * Shows a short wrapping message with a leading icon, in an info style or, when Warning is true,
 * an alert style. Update sets the icon and gives the icon and the text one shared brush; it runs
 * in the constructor and on every Text or Warning change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyleNor.UI
{
    public sealed class WFNote : DockPanel
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(WFNote),
            new PropertyMetadata(string.Empty, (d, e) => ((WFNote)d).Update()));
        public static readonly DependencyProperty WarningProperty = DependencyProperty.Register(
            nameof(Warning), typeof(bool), typeof(WFNote),
            new PropertyMetadata(false, (d, e) => ((WFNote)d).Update()));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public bool Warning { get => (bool)GetValue(WarningProperty); set => SetValue(WarningProperty, value); }

        /// <summary>
        /// Top alignment keeps the icon beside the first line when the text wraps.
        /// </summary>
        private readonly WFIcon icon = new WFIcon { Size = 12, Margin = new Thickness(0, 3, 7, 0), VerticalAlignment = VerticalAlignment.Top };
        private readonly TextBlock label = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, LineHeight = 17 };

        public WFNote()
        {
            DockPanel.SetDock(icon, Dock.Left);
            Children.Add(icon);
            // Added last, so the label fills the space to the right of the left-docked icon.
            Children.Add(label);
            Update();
        }

        private void Update()
        {
            icon.Icon = Warning ? "alert" : "info";
            var color = new SolidColorBrush(Warning ? Color.FromRgb(0x97, 0x72, 0x2F) : Color.FromRgb(0x92, 0x9F, 0xAF));
            icon.Foreground = color;
            label.Foreground = color;
            label.Text = Text;
        }
    }
}
