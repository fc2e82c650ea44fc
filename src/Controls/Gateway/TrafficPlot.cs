using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyleNor.Controls.Gateway
{
    /// <summary>
    /// Real-time scrolling chart of download/upload throughput: Bezier-smoothed filled ribbons
    /// (blue downstream / teal upstream), anchored to a shared baseline and fading out at both
    /// edges. Uses a monotonic time base (<see cref="Clock"/>), receives one sample per second,
    /// and scrolls continuously between samples via the render pass at ~30fps.
    /// </summary>
    public sealed class TrafficPlot : FrameworkElement
    {
        public event EventHandler CeilingChanged;

        /// <summary>True once at least one throughput sample has been observed.</summary>
        public bool HasSamples => samples.Count > 0;

        public double Ceiling { get; private set; } = 32;

        public TrafficPlot()
        {
            IsHitTestVisible = false;
            frame.Tick += (s, e) => InvalidateVisual();
            IsVisibleChanged += (s, e) => UpdateTimer();
            // The timer is restarted by Loaded, which keeps a detached control from ticking.
            Unloaded += (s, e) => frame.Stop();
            Loaded += (s, e) => UpdateTimer();
        }

        private const double Window = 30;

        // Samples are drawn this many seconds behind real time so the newest point has
        // already arrived when the right edge reaches it.
        private const double DisplayDelay = 2;

        // Width of the leading/trailing fade as a fraction of the plot's width.
        private const double FadeFraction = 0.07;

        private static readonly Color DownColor = Color.FromRgb(0x5C, 0x8E, 0xCB);
        private static readonly Color UpColor = Color.FromRgb(0x49, 0x9D, 0x91);

        // Monotonic time base. DateTime.UtcNow can jump backwards on clock changes, which would
        // scramble sample ordering and break the age filter. Stopwatch never jumps.
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        private struct Sample { public double Time, Down, Up; }
        private readonly List<Sample> samples = new List<Sample>();

        // Animate only while there is something to scroll; otherwise stay idle.
        private readonly DispatcherTimer frame = new DispatcherTimer(DispatcherPriority.Render)
        { Interval = TimeSpan.FromMilliseconds(33) };   // ~30fps
        private bool animate = true;

        public bool Animate
        {
            get { return animate; }
            set { animate = value; UpdateTimer(); InvalidateVisual(); }
        }

        void UpdateTimer()
        {
            // A scroll needs at least two points. Timing also stops when the control is hidden or
            // the system turns off client-area animation. New samples still trigger a single
            // redraw through Add.
            if (animate && IsVisible && samples.Count > 1 && SystemParameters.ClientAreaAnimation)
                frame.Start();
            else
                frame.Stop();
        }

        /// <summary>
        /// Adds one one-second throughput sample (download/upload in KB/s) and raises a frame.
        /// </summary>
        public void Add(double downKBps, double upKBps)
        {
            // NaN and infinity would poison the Bezier points and the log in the ceiling
            // calculation, so they are treated as zero. Negative rates are clamped to zero.
            double down = double.IsNaN(downKBps) || double.IsInfinity(downKBps) ? 0 : Math.Max(0, downKBps);
            double up = double.IsNaN(upKBps) || double.IsInfinity(upKBps) ? 0 : Math.Max(0, upKBps);
            double now = Clock.Elapsed.TotalSeconds;
            samples.Add(new Sample { Time = now, Down = down, Up = up });

            // Drop samples that have scrolled past the left edge of the delayed view.
            samples.RemoveAll(s => s.Time < now - Window - DisplayDelay - 2);

            // Grow-only ceiling, rounded up to a power of two and never below 32 KB/s.
            const double FloorKBps = 32;
            double recent = Math.Max(FloorKBps, Math.Max(down, up));
            // Rounds up to the next power of two and never shrinks. Example: a reading of 70 KB/s
            // gives log2 ≈ 6.13, which rounds to 2^7 = 128. A later reading of 20 KB/s still
            // leaves the ceiling at 128.
            double needed = Math.Max(Ceiling, Math.Pow(2, Math.Ceiling(Math.Log(recent, 2))));
            // The event is raised only when the scale actually changes. Every result here is a
            // power of two of at least 32, so comparing for exact equality is reliable.
            if (needed != Ceiling)
            {
                Ceiling = needed;
                CeilingChanged?.Invoke(this, EventArgs.Empty);
            }

            UpdateTimer();
            InvalidateVisual();
        }

        /// <summary>Clears all plotted data and restores the idle scale.</summary>
        public void Reset()
        {
            samples.Clear();
            Ceiling = 32;
            CeilingChanged?.Invoke(this, EventArgs.Empty);
            UpdateTimer();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth;
            double height = ActualHeight;
            if (width <= 0 || height <= 0) return;

            // Faint 3-level reference grid behind the ribbons.
            var grid = new Pen(new SolidColorBrush(Color.FromRgb(0xDB, 0xE5, 0xEF)), 0.5);
            grid.Freeze();
            foreach (double pos in new[] { 0.0, 0.5, 1.0 })
            {
                // The half-pixel offset puts the 0.5-wide lines on a pixel row so they stay crisp.
                // The bottom line is nudged upward so it stays inside the clip.
                double y = Math.Round(height * pos) + (pos == 1.0 ? -0.25 : 0.25);
                dc.DrawLine(grid, new Point(0, y), new Point(width, y));
            }

            // A curve needs two points. With fewer, only the grid is drawn.
            if (samples.Count < 2) return;
            double now = Clock.Elapsed.TotalSeconds;
            // Maps a timestamp to an x position so that a sample taken DisplayDelay seconds ago
            // sits on the right edge. Each second of age then moves it Window/width to the left.
            // Example: width 300, Window 30, so a sample 12 s old lands at x = 300 - 10*10 = 200.
            Func<double, double> xOf = t => width + (t + DisplayDelay - now) * width / Window;

            // Fully transparent at both edges, solid across a centre band.
            var fade = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
            fade.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            fade.GradientStops.Add(new GradientStop(Colors.White, FadeFraction));
            fade.GradientStops.Add(new GradientStop(Colors.White, 0.93));
            fade.GradientStops.Add(new GradientStop(Colors.Transparent, 1));

            dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
            dc.PushOpacityMask(fade);
            {
                // Download is drawn first so the upload ribbon stays legible on top.
                for (int series = 0; series < 2; series++)
                {
                    var pts = samples.Select(s => new Point(
                        xOf(s.Time),
                        height * (1 - Math.Min((series == 0 ? s.Down : s.Up) / Ceiling, 1))))
                        .ToList();

                    var line = new StreamGeometry();
                    using (var ctx = line.Open())
                    {
                        ctx.BeginFigure(pts[0], false, false);
                        for (int i = 1; i < pts.Count; i++)
                        {
                            Point prev = pts[i - 1], curr = pts[i];
                            // Both control points share the horizontal midpoint, which gives flat
                            // tangents at each sample. The curve never overshoots above or below
                            // its neighbouring values.
                            double cx = (prev.X + curr.X) / 2;
                            ctx.BezierTo(new Point(cx, prev.Y), new Point(cx, curr.Y), curr, true, true);
                        }
                    }
                    line.Freeze();

                    var area = new StreamGeometry();
                    using (var ctx = area.Open())
                    {
                        // The figure is closed down to the baseline at both ends so the fill sits
                        // under the curve. Its edges are unstroked, and the outline is drawn
                        // separately from line.
                        ctx.BeginFigure(new Point(pts[0].X, height), true, true);
                        ctx.LineTo(pts[0], false, false);
                        for (int i = 1; i < pts.Count; i++)
                        {
                            Point prev = pts[i - 1], curr = pts[i];
                            double cx = (prev.X + curr.X) / 2;
                            ctx.BezierTo(new Point(cx, prev.Y), new Point(cx, curr.Y), curr, false, true);
                        }
                        ctx.LineTo(new Point(pts[pts.Count - 1].X, height), false, false);
                    }
                    area.Freeze();

                    var c = series == 0 ? DownColor : UpColor;
                    // The angle of 90 runs the gradient top to bottom. It starts at about 28%
                    // alpha and fades to transparent at the baseline.
                    var fill = new LinearGradientBrush(Color.FromArgb(71, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B), 90);
                    fill.Freeze();
                    dc.DrawGeometry(fill, null, area);

                    var stroke = new Pen(new SolidColorBrush(c), 1.5)
                    { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                    stroke.Freeze();
                    dc.DrawGeometry(null, stroke, line);
                }
            }
            // The pops mirror the pushes, opacity mask first and then clip, and must stay paired
            // with them.
            dc.Pop();
            dc.Pop();
        }
    }
}
