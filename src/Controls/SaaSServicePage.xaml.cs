/*
 * Drives a workspace page where the user enables edge acceleration, a mesh network or both, then
 * connects, cancels or disconnects them together. UpdateWorkspaceState is the central refresh: it
 * reads one display phase from static service flags, records how the last attempt ended, rewrites
 * every label, button and card, and then refits the layout with animated transitions. A connect
 * runs the mesh and edge steps in parallel under one cancellation source, and any exception tears
 * both down. Catalogue, rule and mesh loads each end by calling UpdateWorkspaceState, while a
 * separate probe pass checks public IP, DNS and web access and raises DetectionChanged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CyleNor.Config;
using CyleNor.Functions;
using CyleNor.Controls.Gateway;
using CyleNor.Mesh;
using CyleNor.UI;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;


namespace CyleNor.Controls
{
   public partial class SaaSServicePage : UserControl
    {
        /// <summary>
        /// Static, so every instance and HasWorkspaceConnection see it; it is set for the whole of
        /// a connect attempt and of a disconnect, and cleared in their finally blocks.
        /// </summary>
        public static bool ConnectionBusy { get; private set; }
        /// <summary>
        /// True while busy or while any edge or mesh piece is connected or still has a running
        /// process; Locked is this value, so it is what blocks every service change.
        /// </summary>
        public static bool HasWorkspaceConnection => ConnectionBusy ||
            Service.ifConnect || Service.SocksProcessRun || MeshClient.Shared.HasProcess;
        /// <summary>
        /// Acceleration counts as available once the edge catalogue holds at least one service; an
        /// empty or unloaded catalogue leaves the edge card in its unavailable state.
        /// </summary>
        private bool AccelAvailable => EdgeCatalog.Services.Count > 0;
        private bool MeshAvailable => meshes.Count > 0;
        /// <summary>
        /// A mesh exit carries the internet traffic, so while the mesh is wanted with an exit
        /// selected, acceleration is blocked even if the user still wants it.
        /// </summary>
        private bool AccelBlockedByExit => meshWanted && selectedExit != null;
        /// <summary>
        /// What a connect actually uses: the user's wish gated by availability and the exit block.
        /// Example: accelWanted true, meshWanted true, selectedExit set gives false here.
        /// </summary>
        private bool EffectiveAccelWanted => accelWanted && AccelAvailable && !AccelBlockedByExit;
        /// <summary>
        /// The mesh side also needs a selected network, not only a wish and a non-empty catalogue.
        /// </summary>
        private bool EffectiveMeshWanted => meshWanted && MeshAvailable && selectedMesh != null;
        private bool Locked => HasWorkspaceConnection;

        /// <summary>
        /// Token source of the running connect attempt, null otherwise; cancelling it is how the
        /// button cancels, and UpdateWorkspaceState reads IsCancellationRequested to show the
        /// cancelling label.
        /// </summary>
        private CancellationTokenSource workspaceAttempt;
        /// <summary>
        /// The current mesh catalogue load; a newer load cancels and replaces it, and the older
        /// load then leaves shared state alone, detected by reference comparison.
        /// </summary>
        private CancellationTokenSource meshLoad;
        /// <summary>
        /// True while services are torn down after a failed attempt or on disconnect; DisplayPhase
        /// reports "stopping" ahead of every other phase while it is set.
        /// </summary>
        private bool workspaceStopping;
        /// <summary>
        /// The uid the mesh catalogue belongs to; compared with Service.uid to detect an account
        /// switch both on load and when a connect or load finishes.
        /// </summary>
        private string workspaceAccount;
        private Storyboard pulse;
        /// <summary>
        /// Acceleration starts wanted and is reset to wanted on every account switch; the mesh
        /// starts unwanted.
        /// </summary>
        private bool accelWanted = true;
        private bool meshWanted;
        private List<MeshNetwork> meshes = new List<MeshNetwork>();
        private MeshNetwork selectedMesh;
        private MeshExit selectedExit;
        /// <summary>
        /// One of "", "cancelled", "failed" or "disconnected"; written by TrackPhase and the
        /// connect path and read only to word the idle status and subtitle.
        /// </summary>
        private string connectionResult = "";
        /// <summary>
        /// Set once a mesh list has arrived for the current account, empty or not; until then the
        /// mesh card shows a checking message instead of "not provisioned".
        /// </summary>
        private bool meshCatalogLoaded;
        private bool meshCatalogLoading;
        /// <summary>
        /// Message of the last failed mesh load or connect, shown on the mesh card; edgeFailure
        /// plays the same role for the edge card.
        /// </summary>
        private string meshFailure;
        private string edgeFailure;

        /// <summary>
        /// Set while FitToViewport changes density, because each UpdateLayout can raise
        /// SizeChanged, which would otherwise queue another fit inside this one.
        /// </summary>
        private bool fitting;
        /// <summary>
        /// Joined snapshot of everything that changes content height; a fit with an unchanged
        /// signature is skipped, and null forces the next fit.
        /// </summary>
        private string fitSignature;
        /// <summary>
        /// Viewport size after the last fit; PageScroll_SizeChanged ignores changes under 2 pixels
        /// against it, including the ones the fit itself causes.
        /// </summary>
        private Size fittedSize;
        private static readonly Duration MoveDuration = new Duration(TimeSpan.FromMilliseconds(320));
        private static readonly Duration FadeDuration = new Duration(TimeSpan.FromMilliseconds(220));
        private static readonly IEasingFunction MoveEase = new CubicEase { EasingMode = EasingMode.EaseOut };
        /// <summary>
        /// Created lazily by EnsureTransforms; being non-null is the flag that every transform
        /// below has been installed.
        /// </summary>
        private ScaleTransform artScale;
        /// <summary>
        /// True while the conflict notice fades out; other code must not reset its opacity then, or
        /// the fade would jump.
        /// </summary>
        private bool noticeHiding;
        /// <summary>
        /// Translate transform installed on each moving block, so an element can start at its old
        /// position and slide to its new one.
        /// </summary>
        private readonly Dictionary<FrameworkElement, TranslateTransform> moves = new Dictionary<FrameworkElement, TranslateTransform>();
        /// <summary>
        /// Background cards get a scale as well as a translate so they can stretch vertically while
        /// sliding.
        /// </summary>
        private readonly Dictionary<FrameworkElement, Tuple<ScaleTransform, TranslateTransform>> backgrounds =
            new Dictionary<FrameworkElement, Tuple<ScaleTransform, TranslateTransform>>();
        /// <summary>
        /// Phase seen by the previous TrackPhase call, so a transition such as connecting to idle
        /// can be recognised.
        /// </summary>
        private string previousPhase = "idle";

        /// <summary>
        /// Volatile because NetworkAddressChanged fires on a thread-pool thread; setting it
        /// invalidates the conflict cache on the next MeshConflicts call.
        /// </summary>
        private static volatile bool localNetworkDirty = true;
        /// <summary>
        /// Key and result of the last conflict computation, static so every page instance shares
        /// one cache for one route set.
        /// </summary>
        private static string conflictKey;
        private static List<string> conflictCache;

        /// <summary>
        /// Set only after the first Loaded pass completes without throwing; later loads then take
        /// the short refresh path.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Results of the three connectivity probes; each starts as Checking and is updated on the
        /// UI thread.
        /// </summary>
        private Probe ipProbe;
        private Probe dnsProbe;
        private Probe webProbe;
        /// <summary>
        /// Token source of the running probe pass; replaced on every restart and cancelled on
        /// unload.
        /// </summary>
        private CancellationTokenSource detection;
        private string currentIP = "";
        /// <summary>
        /// True between ReloadNodeList and OnNodeListLoaded; blocks a second reload and disables
        /// connecting with acceleration.
        /// </summary>
        private bool nodeListLoading;
        /// <summary>
        /// Set when the rule list failed to load; in rule-only mode it makes the rule row clickable
        /// for a retry and keeps connecting disabled.
        /// </summary>
        private bool ruleError;

        /// <summary>
        /// Raised when a probe result changes or the language changes; handlers read CurrentIPText,
        /// DnsText and WebText.
        /// </summary>
        public event Action DetectionChanged;

        /// <summary>
        /// Subscribes once per process, not per page, since it only marks the shared conflict cache
        /// stale.
        /// </summary>
        static SaaSServicePage()
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (s, e) => localNetworkDirty = true;
        }

        public SaaSServicePage()
        {
            // InitializeComponent must run first: InitializeWorkspace looks up the pulse
            // storyboard resource and every handler touches named elements.
            InitializeComponent();
            InitializeWorkspace();
            // NameChanged may be raised off the UI thread, so the refresh is marshalled through
            // the dispatcher.
            Service.NameChanged += (s, e) => Dispatcher.BeginInvoke(new Action(UpdateWorkspaceState));
            Service.TrafficUpdated += Service_TrafficUpdated;
            Plot.CeilingChanged += (s, e) =>
            {
                // The ceiling is in KB/s; from 1024 upward it is shown in MB/s with no decimals,
                // e.g. 3072 becomes "3 MB/s" and 800 stays "800 KB/s".
                CeilingLabel.Text = Plot.Ceiling >= 1024
                    ? (Plot.Ceiling / 1024).ToString("0", CultureInfo.InvariantCulture) + " MB/s"
                    : Plot.Ceiling.ToString("0", CultureInfo.InvariantCulture) + " KB/s";
            };
            // Any change on the localisation source re-renders all text and tells probe listeners
            // to re-read their strings.
            WFText.Instance.PropertyChanged += (s, e) => RefreshLocalizedText();
            Loaded += SaaSServicePage_Loaded;
            // Cancelling on unload makes probes still in flight drop their results instead of
            // writing into an unloaded page.
            Unloaded += (s, e) => CancelDetection();
        }

        /// <summary>
        /// Runs on every Loaded; the edge catalogue is ensured each time, while the full rule load
        /// and probe pass happen only once.
        /// </summary>
        private void SaaSServicePage_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureCatalog();
            // A later Loaded only re-renders; rules and probes already loaded are kept.
            if (_isInitialized)
            {
                RefreshNodeDisplay();
                UpdateWorkspaceState();
                return;
            }
            // An exception here is swallowed and leaves _isInitialized false, so the next Loaded
            // runs the full path again.
            try
            {
                RefreshNodeDisplay();
                LoadRuleList();
                UpdateWorkspaceState();
                StartConnectionInfoDetection();
                _isInitialized = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Installs the per-second refresh timer, the event hooks for mesh and network changes, and
        /// the account check that resets the mesh catalogue.
        /// </summary>
        private void InitializeWorkspace()
        {
            pulse = (Storyboard)FindResource("PulseStoryboard");

            // Polls once per second so changes to static Service flags show up on screen even when
            // no event is raised for them.
            var observer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            observer.Tick += (s, e) => UpdateWorkspaceState();
            Loaded += (s, e) => observer.Start();
            // Stopping the timer and pulse on unload keeps a hidden page from refreshing and
            // animating.
            Unloaded += (s, e) =>
            {
                observer.Stop();
                SetConnectingAnimation(false);
            };

            // The mesh client's Changed event may fire on any thread, hence BeginInvoke.
            MeshClient.Shared.Changed += () => Dispatcher.BeginInvoke(new Action(UpdateWorkspaceState));
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged +=
                (s, e) => Dispatcher.BeginInvoke(new Action(UpdateWorkspaceState));
            // Registered before the constructor's SaaSServicePage_Loaded, so it runs first on each
            // Loaded until its first await, then the synchronous load handler runs.
            Loaded += async (s, e) =>
            {
                // On the first load workspaceAccount is null, so a catalogue load happens unless
                // Service.uid is null as well.
                if (workspaceAccount != Service.uid)
                {
                    // The mesh catalogue belongs to the signed-in account, so clear it first. Otherwise a
                    // slow or failed load keeps the previous user's organisations on screen.
                    workspaceAccount = Service.uid;
                    meshes = new List<MeshNetwork>();
                    selectedMesh = null;
                    selectedExit = null;
                    meshWanted = false;
                    accelWanted = true;
                    meshCatalogLoaded = false;
                    connectionResult = "";
                    // Awaited so the final UpdateWorkspaceState sees the new catalogue; returns
                    // without loading while any connection exists.
                    await RefreshMeshAsync();
                }
                UpdateWorkspaceState();
            };
        }

        /// <summary>
        /// Loads the mesh networks for the current account, keeping the previous network and exit
        /// where they still exist, and ignoring results from superseded loads.
        /// </summary>
        private async Task RefreshMeshAsync()
        {
            // The catalogue backs the live connection's selection, so it is never replaced while
            // connected.
            if (HasWorkspaceConnection) return;
            // Cancelling the older load makes its finally see a different meshLoad, so it leaves
            // the loading flag and state to this one.
            meshLoad?.Cancel();
            var load = new CancellationTokenSource();
            meshLoad = load;
            meshCatalogLoading = true;
            // Refresh before awaiting so the recheck button disables and the loading text shows.
            UpdateWorkspaceState();
            try
            {
                var loaded = await MeshClient.Shared.ListAsync(load.Token);
                // Results arriving after cancellation or after an account switch are discarded, so
                // one user's networks never appear for another.
                if (load.IsCancellationRequested || workspaceAccount != Service.uid) return;
                meshes = loaded ?? new List<MeshNetwork>();
                // Keeps the previously selected network by OrderId, otherwise falls back to the
                // first; with an empty list the selection becomes null.
                selectedMesh = meshes.FirstOrDefault(n => selectedMesh != null && n.OrderId == selectedMesh.OrderId)
                             ?? meshes.FirstOrDefault();
                // The exit survives only if the selected network still lists an exit with the same
                // IP; a null Exits list counts as empty, so the exit is dropped.
                if (selectedMesh == null || selectedExit == null
                    || (selectedMesh.Exits ?? new List<MeshExit>()).All(x => x.IP != selectedExit.IP))
                    selectedExit = null;
                // With no networks left the mesh cannot be wanted, which also unblocks
                // acceleration.
                if (meshes.Count == 0) meshWanted = false;
                meshCatalogLoaded = true;
                meshFailure = null;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Only the current load records a failure; a superseded load that throws is
                // ignored.
                if (ReferenceEquals(meshLoad, load))
                {
                    meshFailure = ex.Message;
                    meshWanted = false;
                }
            }
            finally
            {
                // Only the current load clears the loading flag and refreshes; every load disposes
                // its own source.
                if (ReferenceEquals(meshLoad, load))
                {
                    meshLoad = null;
                    meshCatalogLoading = false;
                    UpdateWorkspaceState();
                }
                load.Dispose();
            }
        }

        private void SpeedButton_Click(object sender, RoutedEventArgs e)
        {
            WorkspaceConnect_Click();
        }

        /// <summary>
        /// Ignores size changes caused by its own fit and jitter under 2 pixels; otherwise it
        /// forces a refit at Loaded priority so layout has settled first, with no animation.
        /// </summary>
        private void PageScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (fitting) return;
            if (Math.Abs(e.NewSize.Height - fittedSize.Height) < 2 && Math.Abs(e.NewSize.Width - fittedSize.Width) < 2) return;
            fitSignature = null;
            Dispatcher.BeginInvoke(new Action(() => FitToViewport(null)), DispatcherPriority.Loaded);
        }

        // Picks the roomiest density that still fits the viewport without scrolling.
        private void FitToViewport(LayoutSnapshot before)
        {
            // Nothing to measure before loading or while the viewport has no height.
            if (!IsLoaded || PageScroll.ViewportHeight <= 0) return;
            // Every item here changes the content height; when none changed the fit is skipped, so
            // the per-second refresh usually costs nothing here.
            string signature = string.Join("|", new object[]
            {
                ConflictNotice.Visibility, WorkspaceNotice.Visibility, WorkspaceNotice.Text,
                MeshFailure.Visibility, MeshFailure.Text, EdgeFailure.Visibility, EdgeFailure.Text,
                MeshDetailPanel.Visibility, EdgeDetailPanel.Visibility, MeshUnavailable.Visibility, EdgeUnavailable.Visibility,
                NoServiceNote.Visibility, WorkspaceSubtitle.Text, Grid.GetColumn(MeshCardHost),
                Math.Round(PageScroll.ViewportHeight), Math.Round(PageScroll.ActualWidth)
            });
            if (signature == fitSignature) return;
            fitSignature = signature;
            // Transforms and running animations are reset first so measurement sees elements at
            // rest.
            StopTransitions();
            fitting = true;
            try
            {
                // Tries roomy (0), compact (1) and tight (2) in turn and stops at the first that
                // fits within 1 pixel; if none fits, tight stays and the page scrolls.
                for (int level = 0; level <= 2; level++)
                {
                    ApplyDensity(level);
                    PageScroll.UpdateLayout();
                    if (PageScroll.ExtentHeight <= PageScroll.ViewportHeight + 1) break;
                }
            }
            finally
            {
                fitting = false;
                // Recorded so the SizeChanged raised by this fit falls within the 2-pixel check
                // and is ignored.
                fittedSize = new Size(PageScroll.ActualWidth, PageScroll.ActualHeight);
            }
            // Animates from the layout captured before the state change; a null snapshot means no
            // animation.
            if (before != null) PlayTransition(before);
        }

        /// <summary>
        /// Elements that slide and fade during transitions; EnsureTransforms replaces each one's
        /// RenderTransform with its own translate.
        /// </summary>
        private FrameworkElement[] MovingBlocks()
        {
            return new FrameworkElement[]
            {
                HeroInfo, HeroArt, ConflictNotice, ServicesHeader,
                MeshHeader, MeshInfo, MeshShortcuts, MeshFailure, MeshUnavailable, MeshFooterBar,
                EdgeHeader, EdgeInfo, RuleButton, EdgeFailure, EdgeUnavailable, EdgeFooterBar,
                NoServiceNote
            };
        }

        /// <summary>
        /// Card backgrounds that slide and stretch rather than fade.
        /// </summary>
        private FrameworkElement[] Backgrounds()
        {
            return new FrameworkElement[] { HeroBg, MeshCardBg, EdgeCardBg };
        }

        /// <summary>
        /// One-time setup of the art scale and every translate and scale transform; later calls
        /// return at once.
        /// </summary>
        private void EnsureTransforms()
        {
            if (artScale != null) return;
            artScale = new ScaleTransform(1, 1);
            // The art scales around its centre, so shrinking at tight density keeps it centred.
            Artwork.RenderTransformOrigin = new Point(0.5, 0.5);
            Artwork.RenderTransform = artScale;
            foreach (var element in MovingBlocks())
            {
                var move = new TranslateTransform();
                element.RenderTransform = move;
                moves[element] = move;
            }
            foreach (var element in Backgrounds())
            {
                var scale = new ScaleTransform(1, 1);
                var move = new TranslateTransform();
                var group = new TransformGroup();
                group.Children.Add(scale);
                group.Children.Add(move);
                element.RenderTransform = group;
                backgrounds[element] = Tuple.Create(scale, move);
            }
        }

        // One element's position in PageRoot's local coordinates, summed up the visual tree.
        private Point? LayoutPosition(FrameworkElement element)
        {
            // Hidden elements report null, as does an element not under PageRoot, because the walk
            // then runs off the root of the tree.
            if (!element.IsVisible) return null;
            Vector offset = default(Vector);
            DependencyObject node = element;
            while (node != null && !ReferenceEquals(node, PageRoot))
            {
                // GetOffset is the layout offset only, so the running translate animations are not
                // part of the result.
                if (node is Visual visual) offset += VisualTreeHelper.GetOffset(visual);
                node = VisualTreeHelper.GetParent(node);
            }
            return node != null ? new Point(offset.X, offset.Y) : (Point?)null;
        }

        /// <summary>
        /// Records each element's visible rectangle including its current translate and scale, so a
        /// transition started mid-animation continues from where the element appears.
        /// </summary>
        private LayoutSnapshot CaptureLayout()
        {
            // Returns null before the page loads, which makes FitToViewport skip the animation.
            if (!IsLoaded) return null;
            EnsureTransforms();
            var result = new LayoutSnapshot { ArtScale = artScale.ScaleY };
            foreach (var item in moves)
            {
                var position = LayoutPosition(item.Key);
                if (position.HasValue)
                    result.Rects[item.Key] = new Rect(position.Value.X + item.Value.X, position.Value.Y + item.Value.Y,
                        item.Key.ActualWidth, item.Key.ActualHeight);
            }
            foreach (var item in backgrounds)
            {
                var position = LayoutPosition(item.Key);
                if (position.HasValue)
                    result.Rects[item.Key] = new Rect(position.Value.X + item.Value.Item2.X, position.Value.Y + item.Value.Item2.Y,
                        item.Key.ActualWidth, item.Key.ActualHeight * item.Value.Item1.ScaleY);
            }
            return result;
        }

        // Returning to rest means dropping animations outright, which otherwise hold the transform
        // at its final value as an animated one rather than a local one.
        private void StopTransitions()
        {
            // Called before every fit so measurement and the next transition start from zero
            // offsets and full scale.
            EnsureTransforms();
            foreach (var m in moves.Values)
            {
                m.BeginAnimation(TranslateTransform.XProperty, null);
                m.BeginAnimation(TranslateTransform.YProperty, null);
                m.X = m.Y = 0;
            }
            foreach (var item in backgrounds)
            {
                item.Value.Item1.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                item.Value.Item1.ScaleY = 1;
                item.Value.Item2.BeginAnimation(TranslateTransform.XProperty, null);
                item.Value.Item2.BeginAnimation(TranslateTransform.YProperty, null);
                item.Value.Item2.X = item.Value.Item2.Y = 0;
            }
            // Clearing the art animations lets ScaleX and ScaleY fall back to the local values
            // ApplyDensity sets.
            artScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            artScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            // Opacity is read before the animation is cleared and written back as a local value,
            // so an element caught mid-fade keeps how it looks.
            foreach (var element in moves.Keys)
            {
                // The notice being hidden keeps its fade-out running, or it would never reach its
                // completion handler.
                if (ReferenceEquals(element, ConflictNotice) && noticeHiding) continue;
                double opacity = element.Opacity;
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = opacity;
            }
        }

        /// <summary>
        /// Eased from-to animation starting after the given delay; both the move and the fade
        /// durations go through it.
        /// </summary>
        private static DoubleAnimation Move(double from, double to, Duration duration, TimeSpan delay)
        {
            return new DoubleAnimation(from, to, duration) { EasingFunction = MoveEase, BeginTime = delay };
        }

        /// <summary>
        /// Each element starts at its old position and animates to its new one: the offset begins
        /// at old minus new and runs to 0. Example: old Y 120, new Y 90 makes Y animate 30 to 0.
        /// </summary>
        private void PlayTransition(LayoutSnapshot before)
        {
            foreach (var item in moves)
            {
                var element = item.Key;
                var transform = item.Value;
                var now = LayoutPosition(element);
                if (!now.HasValue) continue;
                if (before.Rects.TryGetValue(element, out var old))
                {
                    double dx = old.X - now.Value.X;
                    double dy = old.Y - now.Value.Y;
                    // Offsets of half a pixel or less are skipped to avoid starting animations
                    // that would not be seen.
                    if (Math.Abs(dx) > 0.5)
                        transform.BeginAnimation(TranslateTransform.XProperty, Move(dx, 0, MoveDuration, TimeSpan.Zero));
                    if (Math.Abs(dy) > 0.5)
                        transform.BeginAnimation(TranslateTransform.YProperty, Move(dy, 0, MoveDuration, TimeSpan.Zero));
                    // An element that was mid-fade finishes fading in, unless it is the notice
                    // fading out.
                    if (element.Opacity < 1 && !(ReferenceEquals(element, ConflictNotice) && noticeHiding))
                        element.BeginAnimation(UIElement.OpacityProperty, Move(element.Opacity, 1, FadeDuration, TimeSpan.Zero));
                    continue;
                }
                // An element with no old rectangle was hidden before, so it fades in after a short
                // delay; the notice waits longer and also slides down 6 pixels.
                bool notice = ReferenceEquals(element, ConflictNotice);
                var delay = TimeSpan.FromMilliseconds(notice ? 80 : 40);
                element.Opacity = 0;
                element.BeginAnimation(UIElement.OpacityProperty, Move(0, 1, FadeDuration, delay));
                if (notice)
                    transform.BeginAnimation(TranslateTransform.YProperty, Move(-6, 0, MoveDuration, TimeSpan.Zero));
            }

            foreach (var item in backgrounds)
            {
                var element = item.Key;
                var scale = item.Value.Item1;
                var move = item.Value.Item2;
                var now = LayoutPosition(element);
                if (!now.HasValue || !before.Rects.TryGetValue(element, out var old) || element.ActualHeight <= 0) continue;
                double dx = old.X - now.Value.X;
                double dy = old.Y - now.Value.Y;
                // Height ratio for the stretch, e.g. old height 200 and new 250 give a scale from
                // 0.8 to 1, grown from the top edge.
                double from = old.Height / element.ActualHeight;
                if (Math.Abs(dx) > 0.5)
                    move.BeginAnimation(TranslateTransform.XProperty, Move(dx, 0, MoveDuration, TimeSpan.Zero));
                if (Math.Abs(dy) > 0.5)
                    move.BeginAnimation(TranslateTransform.YProperty, Move(dy, 0, MoveDuration, TimeSpan.Zero));
                if (Math.Abs(from - 1) > 0.001)
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, Move(from, 1, MoveDuration, TimeSpan.Zero));
            }

            // ApplyDensity has already set the new scale, so the art animates from the snapshot
            // value to it.
            double scaleTo = artScale.ScaleY;
            if (Math.Abs(before.ArtScale - scaleTo) > 0.001)
            {
                artScale.BeginAnimation(ScaleTransform.ScaleXProperty, Move(before.ArtScale, scaleTo, MoveDuration, TimeSpan.Zero));
                artScale.BeginAnimation(ScaleTransform.ScaleYProperty, Move(before.ArtScale, scaleTo, MoveDuration, TimeSpan.Zero));
            }
        }

        /// <summary>
        /// Shows or hides the conflict notice; hiding fades it out over 150 ms, then collapses it
        /// and refits with animation so the blocks below slide up.
        /// </summary>
        private void SetConflictNotice(bool show)
        {
            EnsureTransforms();
            bool visible = ConflictNotice.Visibility == Visibility.Visible;
            if (show)
            {
                // Showing during a fade-out reverses the fade from the current opacity instead of
                // restarting it.
                if (noticeHiding)
                {
                    double opacity = ConflictNotice.Opacity;
                    noticeHiding = false;
                    ConflictNotice.BeginAnimation(UIElement.OpacityProperty, null);
                    ConflictNotice.Opacity = opacity;
                    ConflictNotice.BeginAnimation(UIElement.OpacityProperty, Move(opacity, 1, FadeDuration, TimeSpan.Zero));
                    return;
                }
                if (visible) return;
                // A newly shown notice starts at opacity 0; it has no old rectangle, so the
                // following FitToViewport fades it in.
                ConflictNotice.Opacity = 0;
                ConflictNotice.Visibility = Visibility.Visible;
                return;
            }
            if (!visible || noticeHiding) return;
            noticeHiding = true;
            var fade = Move(ConflictNotice.Opacity, 0, new Duration(TimeSpan.FromMilliseconds(150)), TimeSpan.Zero);
            fade.Completed += (s, e) =>
            {
                // If the notice was shown again during the fade, the hide is abandoned.
                if (!noticeHiding) return;
                // The layout is captured while the notice still takes space, so the refit animates
                // the other blocks moving up.
                var layoutBefore = CaptureLayout();
                noticeHiding = false;
                ConflictNotice.BeginAnimation(UIElement.OpacityProperty, null);
                ConflictNotice.Opacity = 1;
                ConflictNotice.Visibility = Visibility.Collapsed;
                // Clearing the signature forces the refit even if the rest of the page is
                // unchanged.
                fitSignature = null;
                FitToViewport(layoutBefore);
            };
            ConflictNotice.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Sets margins and sizes for one of three density levels: 0 is roomy, 1 tightens margins,
        /// 2 also shrinks the hero art to 155 high and 0.8 scale.
        /// </summary>
        private void ApplyDensity(int level)
        {
            bool compact = level >= 1;
            bool tight = level >= 2;

            PageRoot.Margin = new Thickness(36, 27, 36, compact ? 20 : 26);
            ServicesHeader.Margin = new Thickness(0, compact ? 14 : 23, 0, compact ? 10 : 12);
            var header = new Thickness(19, compact ? 13 : 17, 19, 0);
            MeshHeader.Margin = header;
            EdgeHeader.Margin = header;
            var info = compact ? new Thickness(21, 13, 21, 11) : new Thickness(21, 21, 21, 17);
            MeshInfo.Margin = info;
            EdgeInfo.Margin = info;
            var shortcuts = new Thickness(20, 0, 20, compact ? 11 : 17);
            MeshShortcuts.Margin = shortcuts;
            RuleButton.Margin = shortcuts;
            HeroInfo.Margin = new Thickness(25, tight ? 13 : 20, 0, tight ? 13 : 20);
            HeroArt.Height = tight ? 155 : 194;
            EnsureTransforms();
            artScale.ScaleX = artScale.ScaleY = tight ? 0.8 : 1;
            ConflictNotice.Margin = new Thickness(0, tight ? 10 : 12, 0, 0);
            var failure = new Thickness(12, 0, 12, tight ? 9 : 12);
            MeshFailure.Margin = failure;
            EdgeFailure.Margin = failure;
        }

        private void EdgeSwitch_Click(object sender, RoutedEventArgs e)
        {
            // A click has already toggled the checkbox; the refresh resets IsChecked from
            // EffectiveAccelWanted, undoing the toggle.
            if (Locked)
            {
                ShowLockedHint();
                UpdateWorkspaceState();
                return;
            }
            // Changing the choice clears the previous edge failure and the page notice.
            this.accelWanted = EdgeEnabled.IsChecked == true;
            edgeFailure = null;
            WorkspaceNotice.Visibility = Visibility.Collapsed;
            UpdateWorkspaceState();
        }

        private void MeshSwitch_Click(object sender, RoutedEventArgs e)
        {
            if (Locked)
            {
                ShowLockedHint();
                UpdateWorkspaceState();
                return;
            }
            bool want = MeshEnabled.IsChecked == true;
            // Enabling the mesh with an exit already chosen would block acceleration, so it is
            // confirmed while acceleration is wanted and available; declining restores the
            // checkbox.
            if (want && selectedExit != null && accelWanted && AccelAvailable && !ConfirmExitTakesOver())
            {
                UpdateWorkspaceState();
                return;
            }
            meshWanted = want;
            meshFailure = null;
            WorkspaceNotice.Visibility = Visibility.Collapsed;
            UpdateWorkspaceState();
        }

        /// <summary>
        /// True only when the user confirms; the last arguments leave the cancel button at its
        /// default label.
        /// </summary>
        private bool ConfirmExitTakesOver()
        {
            return WFAlert.Confirm(Window.GetWindow(this), WFText.T("gateway.exit.confirm_title"),
                WFText.T("gateway.exit.confirm_message"),
                // The confirm button names the action and its consequence. Cancel keeps the default label.
                WFText.T("使用出口并停用加速"), null, false);
        }

        private void ShowLockedHint()
        {
            WFAlert.Info(Window.GetWindow(this), WFText.T("gateway.locked_hint"));
        }

        private void ChooseServer_Click(object sender, RoutedEventArgs e)
        {
            if (Locked)
            {
                ShowLockedHint();
                return;
            }
            // Modal; the dialog receives this page.
            var dialog = new EdgeServiceDialog(this) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }

        private void ChooseRule_Click(object sender, RoutedEventArgs e)
        {
            // Site rules come with the server and cannot be changed here.
            if (Service.SelectVPN != null && Service.SelectVPN.Of_type == "site") return;
            // In rule-only mode a click only retries a failed load.
            if (Service.saas_rule_only == 1)
            {
                // Retries only after a failure and only when no rule load is running.
                if (ruleError && !Service.SaasRulesLoading)
                {
                    ruleError = false;
                    LoadRuleList();
                    UpdateWorkspaceState();
                }
                return;
            }
            if (Locked)
            {
                ShowLockedHint();
                return;
            }
            // A null result means the picker was cancelled.
            var rule = GatewayDialogs.ChooseTemplate(Window.GetWindow(this), Service.RuleList.ToList(), Service.SelectRule);
            if (rule == null) return;
            // The template picker is modal; a connection may have started while it was open.
            if (Locked)
            {
                ShowLockedHint();
                return;
            }
            // The choice is kept for the session and saved into the user's stored credential; a
            // storage failure is ignored, so the in-memory choice still applies.
            Service.SelectRule = rule;
            Service.lc_select_rule_id = rule.Id;
            if (!string.IsNullOrEmpty(Service.username))
            {
                try
                {
                    var cred = CredentialStore.LoadUserCredential(Service.username);
                    cred.Rule_id = rule.Id;
                    CredentialStore.SaveUserCredential(cred);
                }
                catch (Exception) { }
            }
            UpdateWorkspaceState();
        }

        private void ChooseMesh_Click(object sender, RoutedEventArgs e)
        {
            if (Locked)
            {
                ShowLockedHint();
                return;
            }
            // Picking the same network again changes nothing.
            var network = GatewayDialogs.ChooseMesh(Window.GetWindow(this), meshes, selectedMesh);
            if (network == null || ReferenceEquals(network, selectedMesh)) return;
            selectedMesh = network;
            // Exits belong to a network, so changing network clears the exit.
            selectedExit = null;
            meshFailure = null;
            UpdateWorkspaceState();
        }

        private void ChooseExit_Click(object sender, RoutedEventArgs e)
        {
            if (Locked)
            {
                ShowLockedHint();
                return;
            }
            if (selectedMesh == null) return;
            // False means the dialog was cancelled; a true result with a null exit means the local
            // network.
            if (!GatewayDialogs.ChooseExit(Window.GetWindow(this), selectedMesh, selectedExit, out var exit)) return;
            // An offline exit is refused with a hint and the previous exit stays.
            if (exit != null && exit.Online == false)
            {
                WFAlert.Info(Window.GetWindow(this), WFText.F("gateway.mesh.exit_offline_hint", exit.Name));
                return;
            }
            // Choosing an exit while acceleration is wanted takes over from acceleration, so it is
            // confirmed. Switching between exits does not ask again.
            if (exit != null && (selectedExit == null || selectedExit.IP != exit.IP) && accelWanted && AccelAvailable
                && !ConfirmExitTakesOver())
                return;
            selectedExit = exit;
            // Choosing an exit turns the mesh on; choosing the local network leaves meshWanted as
            // it was.
            if (exit != null) meshWanted = true;
            UpdateWorkspaceState();
        }

        private void ShowRoutes_Click(object sender, RoutedEventArgs e)
        {
            if (selectedMesh == null) return;
            // The routes dialog gets the conflict list and one of the states from RouteState.
            GatewayDialogs.ShowRoutes(Window.GetWindow(this), selectedMesh, MeshConflicts(selectedMesh), RouteState());
        }

        private void WorkspaceDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // Restarting the probes first lets the diagnostics dialog show fresh results.
            StartConnectionInfoDetection();
            GatewayDialogs.ShowDiagnostics(Window.GetWindow(this), this);
        }

        private void ContactSupport_Click(object sender, RoutedEventArgs e)
        {
            GatewayDialogs.ShowSupport(Window.GetWindow(this));
        }

        private async void Recheck_Click(object sender, RoutedEventArgs e)
        {
            // Marking the edge catalogue unloaded before reloading makes the cards show the
            // checking state; the mesh reload is skipped while connected.
            EdgeCatalog.Loaded = false;
            ReloadNodeList();
            await RefreshMeshAsync();
        }

        /// <summary>
        /// One phase for the whole page, tested in priority order. Example: a failing attempt
        /// tearing down has both workspaceStopping and ConnectionBusy set and reads "stopping".
        /// </summary>
        private string DisplayPhase
        {
            get
            {
                if (workspaceStopping) return "stopping";
                if (ConnectionBusy) return "connecting";
                if (Service.ifConnect || MeshClient.Shared.Active) return "connected";
                // A process still running without an active connection is shown as interrupted.
                if (Service.SocksProcessRun || MeshClient.Shared.HasProcess) return "interrupted";
                return "idle";
            }
        }

        /// <summary>
        /// Records how the previous attempt ended, so the idle state can say why. An explicit
        /// "cancelled" is kept over "failed", and both are kept through the attempt's cleanup.
        /// </summary>
        private void TrackPhase(string phase)
        {
            if (phase == previousPhase) return;
            if (phase == "idle")
            {
                // Examples: connected, stopping, idle gives "disconnected" because reaching
                // connected cleared the result; a cancel sets "cancelled" first, which connecting,
                // stopping, idle keeps; a failed attempt reaching idle from connecting or stopping
                // keeps "failed".
                if ((previousPhase == "stopping" && connectionResult == "") || previousPhase == "connected")
                    connectionResult = "disconnected";
                else if (previousPhase == "connecting" && connectionResult != "cancelled")
                    connectionResult = "failed";
            }
            else if (phase == "connected")
            {
                connectionResult = "";
            }
            previousPhase = phase;
        }

        /// <summary>
        /// Chooses a card tag and colour: unavailable distinguishes a loaded catalogue from one
        /// still being checked, then not wanted, connecting, stopping, and when connected or
        /// interrupted whether the service is actually active.
        /// </summary>
        private KeyValuePair<string, Color> ServiceStatus(bool available, bool loaded, bool wanted, bool active, string phase)
        {
            if (!available) return Status(loaded ? "未开通" : "待检查", "929FAF");
            if (!wanted) return Status("未启用", "929FAF");
            if (phase == "connecting") return Status("准备中", "93661B");
            if (phase == "stopping") return Status("待连接", "929FAF");
            if (phase == "connected" || phase == "interrupted")
                return active ? Status("已生效", "769486") : Status("未生效", "B76B62");
            return Status("待连接", "929FAF");
        }

        private static KeyValuePair<string, Color> Status(string text, string hex)
        {
            // Text goes through localisation and the colour is parsed from six hex digits as
            // "#RRGGBB".
            return new KeyValuePair<string, Color>(WFText.T(text), (Color)ColorConverter.ConvertFromString("#" + hex));
        }

        /// <summary>
        /// Re-renders the whole page from current state; called each second, from service events
        /// and after every user action, so it must stay idempotent.
        /// </summary>
        private void UpdateWorkspaceState()
        {
            // Returns until the named elements exist.
            if (tb_status == null) return;
            // Captured before any change so the final FitToViewport can animate from this layout.
            var layoutBefore = CaptureLayout();

            // One phase, captured once, so this update cannot mix two phases.
            string phase = DisplayPhase;
            TrackPhase(phase);
            bool busy = phase == "connecting" || phase == "stopping";
            bool connected = phase == "connected";
            bool anyAvailable = AccelAvailable || MeshAvailable;
            bool catalogLoading = nodeListLoading || meshCatalogLoading;
            bool catalogLoaded = EdgeCatalog.Loaded && meshCatalogLoaded;
            bool edgeUp = Service.ifConnect;
            bool meshUp = MeshClient.Shared.Active;
            // Computed once and shared by the status text, the conflict notice and the mesh card.
            var conflicts = selectedMesh == null ? new List<string>() : MeshConflicts(selectedMesh);
            // First match wins: stopping and connecting, then the no-service cases by loading and
            // loaded, then connected with partial readiness or conflicts, interrupted, and finally
            // the last attempt's result.
            tb_status.Text = phase == "stopping" ? WFText.T("正在断开连接")
                : phase == "connecting" ? WFText.T("正在连接")
                : catalogLoading && !anyAvailable ? WFText.T("正在获取你的服务")
                : !catalogLoaded && !anyAvailable ? WFText.T("暂时无法获取服务")
                : !anyAvailable ? WFText.T("当前账号尚未开通服务")
                : connected ? (((EffectiveAccelWanted && !edgeUp) || (EffectiveMeshWanted && !meshUp)) ? WFText.T("已连接，部分服务尚未就绪")
                    : (meshUp && conflicts.Count > 0) ? WFText.T("已连接，部分访问受限")
                    : WFText.T("已连接"))
                : phase == "interrupted" ? WFText.T("连接已中断")
                : WFText.T(connectionResult == "cancelled" ? "已取消连接"
                    : connectionResult == "failed" ? "连接未完成"
                    : "未连接");
            status_dot.Fill = new SolidColorBrush(busy ? Color.FromRgb(180, 154, 112)
                : connected ? Color.FromRgb(78, 158, 116)
                : Color.FromRgb(150, 161, 178));

            // True after a cancel request until the attempt's finally clears workspaceAttempt.
            bool cancelling = workspaceAttempt != null && workspaceAttempt.IsCancellationRequested;
            // The one button cancels while connecting, connects when idle, and disconnects in
            // every other phase.
            string actionState = phase == "connecting" ? "cancel" : phase == "idle" ? "connect" : "disconnect";
            bool nothingSelected = actionState == "connect" && !EffectiveAccelWanted && !EffectiveMeshWanted;
            WorkspaceSubtitle.Text = phase == "stopping" ? WFText.T("正在结束连接，请稍候。")
                : phase == "connecting" ? WFText.T("正在建立所选服务的连接…")
                : connected ? StatusDetail(phase, edgeUp, meshUp)
                : phase == "interrupted" ? WFText.T("组网连接暂不可用，请断开后重新连接。")
                : !anyAvailable ? WFText.T(!catalogLoaded ? "正在核对账号的服务信息，请稍候或重新检查。" : "开通边缘加速或云组网后，即可连接你的工作网络。")
                : nothingSelected ? WFText.T("请至少启用一项服务")
                : connectionResult == "cancelled" ? WFText.T("连接已取消，你可以调整服务或重新连接。")
                : connectionResult == "failed" ? WFText.T("未能建立连接，请检查网络后重试。")
                : WFText.T("启用需要的服务，连接你的工作网络。");
            ActionRow.Visibility = anyAvailable ? Visibility.Visible : Visibility.Collapsed;
            NoServiceRow.Visibility = anyAvailable ? Visibility.Collapsed : Visibility.Visible;
            RecheckButton.IsEnabled = !catalogLoading;
            SpeedIcon.Icon = actionState == "cancel" ? "close" : actionState == "disconnect" ? "power" : "shield";
            SpeedText.Text = actionState == "cancel" ? (cancelling ? WFText.T("正在取消连接") : WFText.T("gateway.button.cancel"))
                : actionState == "disconnect" ? (phase == "stopping" ? WFText.T("正在断开连接") : WFText.T("saas.button.disconnect"))
                : AccelAvailable && MeshAvailable ? WFText.T("连接工作网络")
                : AccelAvailable ? WFText.T("连接加速服务") : WFText.T("连接企业网络");
            SpeedButton.SetResourceReference(Button.StyleProperty, actionState == "disconnect" ? "WF.Button" : "WF.ButtonPrimaryNeutral");
            // Cancel and disconnect stay enabled unless already stopping or cancelling; connect
            // also needs a selection, no pending node list or rules when acceleration is used, and
            // an online exit when the mesh uses one.
            SpeedButton.IsEnabled = !workspaceStopping && !cancelling
                && (actionState != "connect" || (!nothingSelected && (!EffectiveAccelWanted || (!nodeListLoading && !RulesPending))
                    && (selectedExit == null || !meshWanted || selectedExit.Online)));
            DiagnosticsButton.IsEnabled = !busy;

            // When the edge is up, the traffic panel takes the artwork's place.
            Artwork.Visibility = connected && edgeUp ? Visibility.Collapsed : Visibility.Visible;
            TrafficPanel.Visibility = connected && edgeUp ? Visibility.Visible : Visibility.Collapsed;
            Plot.Animate = IsVisible;
            SetConnectingAnimation(IsLoaded && phase == "connecting");
            SetConflictNotice(EffectiveMeshWanted && conflicts.Count > 0);
            ServicesNote.Text = phase == "idle" ? WFText.T("配置将在下次连接时生效")
                : WFText.T("断开连接后可更换服务与出口");

            // When the mesh catalogue is known to be empty and the edge is not known to be empty,
            // the edge card moves to the first column.
            bool onlyMesh = meshCatalogLoaded && !MeshAvailable && (!EdgeCatalog.Loaded || AccelAvailable);
            Grid.SetColumn(EdgeCardHost, onlyMesh ? 0 : 2);
            Grid.SetColumn(MeshCardHost, onlyMesh ? 2 : 0);
            UpdateEdgeCard(phase);
            UpdateMeshCard(phase, conflicts);
            NoServiceNote.Visibility = anyAvailable ? Visibility.Collapsed : Visibility.Visible;
            NoServiceNote.Text = catalogLoading ? WFText.T("正在获取账号服务，请稍候…")
                : !catalogLoaded ? WFText.T("服务信息尚未获取成功，请重新检查。")
                : WFText.T("两项服务可分别开通，无需同时订购。开通后点击“重新检查”获取服务。");

            // Refit last; the signature check makes this cheap when nothing affecting height
            // changed.
            FitToViewport(layoutBefore);
        }

        /// <summary>
        /// Joins one "service · status" entry per effective service, e.g. acceleration active and
        /// mesh not yet active give two entries joined by a wide separator.
        /// </summary>
        private string StatusDetail(string phase, bool edgeActive, bool meshActive)
        {
            var parts = new List<string>();
            if (EffectiveAccelWanted) parts.Add(WFText.T("边缘加速") + " · " + ServiceStatus(true, true, true, edgeActive, phase).Key);
            if (EffectiveMeshWanted) parts.Add(WFText.T("企业网络") + " · " + ServiceStatus(true, true, true, meshActive, phase).Key);
            return string.Join("  ·  ", parts);
        }

        private void SetConnectingAnimation(bool running)
        {
            // Nothing to animate before the storyboard resource is loaded.
            if (pulse == null) return;
            // When the system turns client-area animation off, the pulse is shown as a static ring
            // at 0.6 opacity instead.
            bool reduce = !SystemParameters.ClientAreaAnimation;
            // The static rings and the pulse are shown alternately.
            ringOuter.Visibility = ringInner.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
            if (running && !reduce)
            {
                pulseOuter.Opacity = 0.45;
                pulseInner.Opacity = 0.43;
                pulse.Begin(this, true);
            }
            else
            {
                pulse.Stop(this);
                pulseOuter.Opacity = pulseInner.Opacity = running ? 0.6 : 0;
            }
        }

        /// <summary>
        /// Convenience overload for callers outside UpdateWorkspaceState; it reads the phase itself
        /// and waits for named elements.
        /// </summary>
        private void UpdateEdgeCard()
        {
            if (tb_status != null) UpdateEdgeCard(DisplayPhase);
        }

        /// <summary>
        /// Renders the edge card from the catalogue, the selected server and the rule state for the
        /// given phase.
        /// </summary>
        private void UpdateEdgeCard(string phase)
        {
            bool available = AccelAvailable;
            var status = ServiceStatus(available, EdgeCatalog.Loaded, EffectiveAccelWanted, Service.ifConnect, phase);
            EdgeTag.Text = status.Key;
            EdgeTag.Color = status.Value;
            // No checkbox while unavailable.
            EdgeEnabled.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            EdgeEnabled.IsChecked = EffectiveAccelWanted;
            // The switch only changes while idle and while no mesh exit blocks acceleration.
            EdgeEnabled.IsEnabled = available && !AccelBlockedByExit && phase == "idle";
            EdgeIconBox.Opacity = available ? 1 : 0.6;
            EdgeTitle.Foreground = new SolidColorBrush(available ? Color.FromRgb(62, 76, 96) : Color.FromRgb(152, 162, 177));
            EdgeCardBg.Background = available ? Brushes.White : new SolidColorBrush(Color.FromRgb(252, 253, 254));

            EdgeDetailPanel.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            EdgeUnavailable.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
            EdgeUnavailableTitle.Text = WFText.T(!EdgeCatalog.Loaded ? "正在核对服务信息" : "加速常用应用与云服务");
            EdgeUnavailableText.Text = WFText.T(!EdgeCatalog.Loaded ? "尚未获取到服务信息。请稍候或重新检查。" : "当前账号尚未开通此服务");

            // A server with an empty Id counts as none; RestoreSelection leaves such an empty
            // server when nothing resolves.
            var selected = Service.SelectVPN != null && !string.IsNullOrEmpty(Service.SelectVPN.Id) ? Service.SelectVPN : null;
            var edgeService = selected == null ? null : EdgeCatalog.Find(selected.Saas_Id);
            var speed = selected?.Plan_Bandwidth ?? "";
            // Example: service name plus Plan_Bandwidth "100" shows as "name · 100 Mbps"; an empty
            // bandwidth drops the suffix.
            tb_vpnname.Text = edgeService == null ? WFText.T("gateway.accel.select_placeholder") : edgeService.DisplayName + (speed.Length == 0 ? "" : " · " + speed + " Mbps");
            tb_vpninfo.Text = WFText.T("回源出口：") + (selected == null ? "—" : selected.Name);
            EdgeChevron.Icon = Locked ? "lock" : "chevron";
            bool siteRule = selected != null && selected.Of_type == "site";
            RuleIcon.Visibility = siteRule ? Visibility.Collapsed : Visibility.Visible;
            tb_rulename.Text = RuleDetailText();
            // Only the template picker and the rule-only retry respond to clicks.
            bool ruleInteractive = !siteRule && Service.saas_rule_only != 1;
            // Clickable for the template picker, or in rule-only mode only after a failure, so the
            // click retries.
            RuleButton.IsHitTestVisible = ruleInteractive || (!siteRule && Service.saas_rule_only == 1 && ruleError);
            RuleChevron.Visibility = ruleInteractive ? Visibility.Visible : Visibility.Collapsed;
            RuleChevron.Icon = Locked ? "lock" : "chevron";
            RuleButton.Foreground = new SolidColorBrush(siteRule ? Color.FromRgb(97, 123, 159) : Color.FromRgb(99, 126, 170));

            // An edge failure is shown only while acceleration is still wanted.
            bool failed = !string.IsNullOrEmpty(edgeFailure) && accelWanted;
            EdgeFailure.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
            EdgeFailure.Text = edgeFailure ?? "";
            EdgeFooter.Text = WFText.T(!available ? "联系组织管理员开通" : AccelBlockedByExit ? "组网出口使用中，边缘加速暂停" : "接入企业内网中的边缘加速服务");
            EdgeFooterIcon.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Renders the mesh card; its detail panel follows selectedMesh rather than availability.
        /// </summary>
        private void UpdateMeshCard(string phase, List<string> conflicts)
        {
            bool available = MeshAvailable;
            var status = ServiceStatus(available, meshCatalogLoaded, EffectiveMeshWanted, MeshClient.Shared.Active, phase);
            MeshTag.Text = status.Key;
            MeshTag.Color = status.Value;
            MeshEnabled.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            MeshEnabled.IsChecked = EffectiveMeshWanted;
            MeshEnabled.IsEnabled = available && phase == "idle";
            MeshIconBox.Opacity = available ? 1 : 0.6;
            MeshTitle.Foreground = new SolidColorBrush(available ? Color.FromRgb(62, 76, 96) : Color.FromRgb(152, 162, 177));
            MeshCardBg.Background = available ? Brushes.White : new SolidColorBrush(Color.FromRgb(252, 253, 254));

            MeshDetailPanel.Visibility = selectedMesh != null ? Visibility.Visible : Visibility.Collapsed;
            MeshUnavailable.Visibility = selectedMesh != null ? Visibility.Collapsed : Visibility.Visible;
            MeshUnavailableTitle.Text = WFText.T(!meshCatalogLoaded ? "正在核对服务信息" : "安全访问企业内部资源");
            // Before the first successful load, a load error replaces the generic checking
            // message.
            MeshUnavailableText.Text = !meshCatalogLoaded && !string.IsNullOrEmpty(meshFailure) ? meshFailure
                : WFText.T(!meshCatalogLoaded ? "尚未获取到服务信息。请稍候或重新检查。" : "当前账号尚未开通此服务");

            if (selectedMesh != null)
            {
                MeshName.Text = selectedMesh.DisplayServiceName;
                MeshOrganization.Text = string.IsNullOrEmpty(selectedMesh.DisplayOrganizationName) ? " " : selectedMesh.DisplayOrganizationName;
                MeshScope.Text = MeshScopeText(selectedMesh);
                MeshConflictDot.Visibility = conflicts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                MeshExitText.Text = selectedExit == null ? WFText.T("本地网络") : selectedExit.Name;
                MeshChevron.Icon = Locked ? "lock" : "chevron";
                MeshExitIcon.Icon = Locked ? "lock" : "down";
            }

            // A stored failure goes in the banner only while the mesh is wanted and the catalogue
            // is loaded; otherwise an offline chosen exit is reported.
            string failure = meshWanted && !string.IsNullOrEmpty(meshFailure) && meshCatalogLoaded ? meshFailure : null;
            if (failure == null && meshWanted && selectedExit != null && selectedExit.Online == false)
                failure = WFText.T("gateway.mesh.exit_unavailable");
            MeshFailure.Visibility = failure != null ? Visibility.Visible : Visibility.Collapsed;
            MeshFailure.Text = failure ?? "";

            // When connected with an assigned mesh address, the footer shows that address instead
            // of the description.
            if (selectedMesh == null)
                MeshFooter.Text = WFText.T("联系组织管理员开通");
            else if (phase == "connected" && MeshClient.Shared.Active && !string.IsNullOrEmpty(MeshClient.Shared.MeshIP))
                MeshFooter.Text = WFText.T("组网地址 · ") + MeshClient.Shared.MeshIP;
            else MeshFooter.Text = WFText.T(selectedExit == null ? "私有连接，访问企业资源" : "互联网流量将通过组网出口");
            MeshFooterIcon.Visibility = selectedMesh == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Counts distinct routes as network segments and adds a site count when the network has
        /// site groups. Example: three routes with one repeated and two groups give two sites and
        /// two segments.
        /// </summary>
        internal static string MeshScopeText(MeshNetwork mesh)
        {
            int networks = (mesh.Routes ?? new string[0]).Distinct().Count();
            var sites = mesh.SiteGroups;
            return sites.Count > 0 ? WFText.F("%d 个站点 · %d 个网段", sites.Count, networks) : WFText.F("%d 个网段", networks);
        }

        private string RouteState()
        {
            // A wanted mesh with a recorded failure reports failed even if a connection is active.
            if (meshWanted && !string.IsNullOrEmpty(meshFailure)) return "failed";
            if (MeshClient.Shared.Active) return "configured";
            return EffectiveMeshWanted ? "standby" : "off";
        }

        // Conflicts are cached per route set until the local addresses change.
        internal static List<string> MeshConflicts(MeshNetwork mesh)
        {
            // The key keeps route order, so the same routes in another order count as a new key
            // and are recomputed.
            string key = string.Join(",", mesh.Routes ?? new string[0]);
            // The cache is used only when addresses are unchanged and the route set matches.
            if (!localNetworkDirty && key == conflictKey && conflictCache != null)
                return new List<string>(conflictCache);
            // Cleared before computing, so an address change during the computation marks the
            // cache stale again.
            localNetworkDirty = false;
            var conflicts = ComputeMeshConflicts(mesh);
            conflictKey = key;
            conflictCache = conflicts;
            return new List<string>(conflicts);
        }

        // Routes of the mesh that overlap a subnet of a physical local adapter.
        private static List<string> ComputeMeshConflicts(MeshNetwork mesh)
        {
            var conflicts = new List<string>();
            try
            {
                // Local subnets come only from up Ethernet and Wi-Fi adapters, minus those whose
                // name or description matches the listed markers, and only IPv4 addresses with a
                // mask.
                var locals = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        && !n.Name.StartsWith("WanFlow", StringComparison.OrdinalIgnoreCase)
                        && n.Description.IndexOf("Meta", StringComparison.OrdinalIgnoreCase) < 0
                        && n.Description.IndexOf("Wintun", StringComparison.OrdinalIgnoreCase) < 0
                        && n.Description.IndexOf("TAP-", StringComparison.OrdinalIgnoreCase) < 0)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && a.IPv4Mask != null)
                    .ToList();
                foreach (var route in (mesh.Routes ?? new string[0]).Distinct())
                {
                    var parts = route.Split('/');
                    // Only "address/prefix" IPv4 routes are checked; anything else is skipped and
                    // never reported.
                    if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var network) || !int.TryParse(parts[1], out var prefix)
                        || network.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    foreach (var address in locals)
                    {
                        int maskBits = address.IPv4Mask.GetAddressBytes().Sum(v => Convert.ToString(v, 2).Count(c => c == '1'));
                        int bits = Math.Min(prefix, maskBits);
                        byte[] routeBytes = network.GetAddressBytes();
                        byte[] localBytes = address.Address.GetAddressBytes();
                        bool match = true;
                        for (int i = 0; i < bits && match; i++)
                        {
                            // Bit i counts from the most significant bit of each byte, so i 0 to 7
                            // walk the first byte from high to low.
                            int bit = 1 << (7 - i % 8);
                            match = (routeBytes[i / 8] & bit) == (localBytes[i / 8] & bit);
                        }
                        if (match)
                        {
                            conflicts.Add(route);
                            // One overlapping adapter is enough to report the route.
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            // Ordinal sort keeps the list stable between calls regardless of adapter order.
            conflicts.Sort(StringComparer.Ordinal);
            return conflicts;
        }

        /// <summary>
        /// The one action button: cancels a running attempt, disconnects after confirmation, or
        /// starts a new connect of the effective services.
        /// </summary>
        private async void WorkspaceConnect_Click()
        {
            if (ConnectionBusy)
            {
                if (!workspaceStopping && workspaceAttempt != null)
                {
                    // The result is set before cancelling so TrackPhase keeps "cancelled" rather
                    // than "failed".
                    connectionResult = "cancelled";
                    workspaceAttempt.Cancel();
                    UpdateWorkspaceState();
                }
                return;
            }
            if (Service.ifConnect || Service.SocksProcessRun || MeshClient.Shared.HasProcess)
            {
                if (!WFAlert.Confirm(Window.GetWindow(this), WFText.T("gateway.disconnect.title"), WFText.T("gateway.disconnect.message"), null, null, false))
                    return;
                // Re-checked after the modal confirm, since state may have changed while it was
                // open.
                if (ConnectionBusy || (!Service.ifConnect && !Service.SocksProcessRun && !MeshClient.Shared.HasProcess)) return;
                await DisconnectWorkspaceAsync();
                return;
            }

            // The selection is snapshotted so changes made during the attempt do not affect it;
            // the exit is used only when the mesh is wanted.
            bool edge = EffectiveAccelWanted;
            bool mesh = EffectiveMeshWanted;
            var network = selectedMesh;
            var exit = meshWanted ? selectedExit : null;
            if (!edge && !mesh) return;
            if (edge && (Service.SelectVPN == null || Service.SelectVPN.Id == null))
            {
                ShowWorkspaceError(WFText.T("gateway.accel.select_placeholder"));
                return;
            }
            // Rules still loading or failed in rule-only mode leave the button disabled after the
            // refresh.
            if (edge && RulesPending)
            {
                UpdateWorkspaceState();
                return;
            }
            if (mesh && network == null)
            {
                ShowWorkspaceError(WFText.T("选择组网服务"));
                return;
            }
            if (edge && !Service.FaceVerified)
            {
                // Verification runs first; on success the callback re-enters this method, and on
                // failure nothing happens.
                FaceVerifyHelper.CheckBeforeConnect(Window.GetWindow(this), () => WorkspaceConnect_Click(), () => { });
                return;
            }

            var attempt = new CancellationTokenSource();
            workspaceAttempt = attempt;
            string account = Service.uid;
            connectionResult = "";
            edgeFailure = null;
            meshFailure = null;
            // Set before the refresh so the phase reads "connecting" and the button switches to
            // cancel.
            ConnectionBusy = true;
            WorkspaceNotice.Visibility = Visibility.Collapsed;
            UpdateWorkspaceState();
            try
            {
                try
                {
                    string meshError = null;
                    string edgeError = null;
                    bool meshUp = false;
                    bool edgeUp = false;
                    // Mesh errors other than cancellation are recorded and the half-made mesh is
                    // disconnected; a cancellation propagates to WhenAll. The edge flag tells the
                    // mesh connect that acceleration runs alongside.
                    Func<Task> connectMesh = async () =>
                    {
                        try
                        {
                            await MeshClient.Shared.ConnectAsync(network, exit != null && !string.IsNullOrEmpty(exit.IP) ? exit : null, edge, attempt.Token);
                            meshUp = true;
                        }
                        catch (Exception meshEx) when (!(meshEx is OperationCanceledException))
                        {
                            meshError = string.IsNullOrEmpty(meshEx.Message) ? WFText.T("gateway.mesh.prepare_failed") : meshEx.Message;
                            try
                            {
                                await MeshClient.Shared.DisconnectAsync();
                            }
                            catch (Exception) { }
                        }
                    };
                    // Edge errors other than cancellation are recorded and the edge, system proxy
                    // and DNS are restored; cleanup errors are ignored.
                    Func<Task> connectEdge = async () =>
                    {
                        ResetTraffic();
                        try
                        {
                            await ConnectEdgeAsync(attempt.Token);
                            edgeUp = true;
                        }
                        catch (Exception edgeEx) when (!(edgeEx is OperationCanceledException))
                        {
                            edgeError = string.IsNullOrEmpty(edgeEx.Message) ? WFText.T("gateway.accel.prepare_failed") : edgeEx.Message;
                            try
                            {
                                await Task.Run(() =>
                                {
                                    Service.StopWorkspaceEdge();
                                    if (!Service.TunMode) Service.DisableSystemProxy();
                                    Service.checkDNS();
                                });
                            }
                            catch (Exception) { }
                        }
                    };
                    var tasks = new List<Task>();
                    if (mesh) tasks.Add(connectMesh());
                    if (edge) tasks.Add(connectEdge());
                    // Both steps run in parallel; a cancellation from either one rethrows here and
                    // reaches the catch below.
                    await Task.WhenAll(tasks);
                    // A cancel or account switch after both finished still counts as a
                    // cancellation and goes through cleanup.
                    attempt.Token.ThrowIfCancellationRequested();
                    if (account != Service.uid) throw new OperationCanceledException();
                    meshFailure = meshError;
                    edgeFailure = edgeError;
                    // One service up counts as success; the other's failure shows on its card, and
                    // probes restart after 3 seconds on the UI thread.
                    if (!meshUp && !edgeUp)
                        connectionResult = "failed";
                    else
                        _ = Task.Delay(3000).ContinueWith(t => Dispatcher.BeginInvoke(new Action(StartConnectionInfoDetection)), TaskScheduler.Default);
                }
                catch (Exception ex)
                {
                    // Any exception cancels the other step, shows the stopping phase and tears
                    // down both services; only non-cancellation errors mark the attempt failed
                    // with a message.
                    attempt.Cancel();
                    workspaceStopping = true;
                    UpdateWorkspaceState();
                    try
                    {
                        await StopWorkspaceServicesAsync();
                    }
                    catch (Exception cleanup)
                    {
                        ShowWorkspaceError(WFText.T("连接未完成，清理失败：") + cleanup.Message);
                    }
                    if (!(ex is OperationCanceledException))
                    {
                        connectionResult = "failed";
                        ShowWorkspaceError(ex.Message);
                    }
                }
            }
            finally
            {
                // Always clears the attempt and flags so the button returns to connect or
                // disconnect.
                workspaceAttempt = null;
                attempt.Dispose();
                workspaceStopping = false;
                ConnectionBusy = false;
                UpdateWorkspaceState();
            }
        }

        // Wraps a callback-style service call; the call fails on any state other than success or wait.
        private static async Task InvokeLegacyAsync(Action<Action<MsgBase>> operation, CancellationToken token)
        {
            // The token is checked before the call and again after a result, not during the wait.
            token.ThrowIfCancellationRequested();
            var result = new TaskCompletionSource<bool>();
            // The operation runs on the thread pool; the await ends when it returns, while the
            // result comes from its callback, possibly later.
            await Task.Run(() => operation(msg =>
            {
                // Waiting states are ignored; the first success or other state completes the task,
                // and later callbacks have no effect through TrySet.
                if (msg.State == MsgState.Susuccess)
                {
                    result.TrySetResult(true);
                    return;
                }
                if (msg.State != MsgState.Wait)
                    result.TrySetException(new InvalidOperationException(string.IsNullOrEmpty(msg.Message) ? "连接失败，请稍后重试" : msg.Message));
            }));
            // Example: a callback that never reaches a final state gives a timeout error 65
            // seconds after the operation returned.
            var timeout = Task.Delay(TimeSpan.FromSeconds(65));
            if (await Task.WhenAny(result.Task, timeout) != result.Task)
                throw new TimeoutException("连接请求超时，请重试");
            await result.Task;
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Connects acceleration in order: device check, node info, new session key, wait for any
        /// pending mesh connect, start the local proxy, then wait for its port.
        /// </summary>
        private async Task ConnectEdgeAsync(CancellationToken token)
        {
            await InvokeLegacyAsync(Service.UserAppDeviceCheck, token);
            await InvokeLegacyAsync(callback => Service.GetNodeinfo(callback, token), token);
            Service.app_session = Service.SessionKeyGenerator.GenerateSessionKey();
            await MeshClient.Shared.WaitForPendingConnectAsync(token);
            await InvokeLegacyAsync(callback => Service.DoSockConnection(callback, token), token);

            // Wait until the local proxy port accepts connections and its process is still alive.
            bool ready = false;
            // Up to 30 tries, each a connect limited to 500 ms followed by a 500 ms pause, so
            // about 30 seconds at most.
            for (int i = 0; i < 30; i++)
            {
                token.ThrowIfCancellationRequested();
                using (var socket = new TcpClient())
                {
                    var connect = socket.ConnectAsync("127.0.0.1", int.Parse(Service.ProxyPort));
                    if (await Task.WhenAny(connect, Task.Delay(500, token)) == connect)
                    {
                        try
                        {
                            await connect;
                            // Ready needs an accepted connection and the proxy process still
                            // alive, checked by the engine in use.
                            ready = socket.Connected && Service.SocksProcessRun
                                && (Service.UseSingBox ? SingBoxCore.IsRunning : !Service.SockProcess.HasExited);
                        }
                        catch (SocketException) { }
                    }
                }
                if (ready) break;
                await Task.Delay(500, token);
            }
            if (!ready) throw new InvalidOperationException("边缘加速内核未就绪，请检查网络后重试");
            token.ThrowIfCancellationRequested();
            // The system proxy is set only when neither the alternative engine nor TUN mode is
            // used.
            if (!Service.UseSingBox && !Service.TunMode) Service.EnableSystemProxy();
            // Marked connected only after the port answered, so the refresh does not report it
            // early.
            Service.ifConnect = true;
            Service.OV_Status = "已连接";
            Service.AddManualLog("INFO", "连接成功 - 节点: " + (Service.SelectVPN?.Name ?? "未知") + " (ID: " + (Service.SelectVPN?.Id ?? "未知") + ")");
            ReportStatus("connected");
            await Task.Run(() => Service.StartDebugRealTimeMonitoring());
        }

        /// <summary>
        /// Stops the mesh first and then the edge on the thread pool; the edge flag is read before
        /// stopping so disconnected is reported only if the edge had been up.
        /// </summary>
        private static async Task StopWorkspaceServicesAsync()
        {
            await MeshClient.Shared.DisconnectAsync();
            bool edgeWasUp = Service.ifConnect;
            await Task.Run(() =>
            {
                Service.StopWorkspaceEdge();
                if (!Service.TunMode) Service.DisableSystemProxy();
                Service.checkDNS();
            });
            if (edgeWasUp) ReportStatus("disconnected");
        }

        /// <summary>向门户上报边缘加速的连接状态。</summary>
        private static void ReportStatus(string status)
        {
            // Ids that are missing or not numeric are reported as 0.
            int saasId, proxyId;
            int.TryParse(Service.SelectVPN?.Saas_Id, out saasId);
            int.TryParse(Service.SelectVPN?.Id, out proxyId);
            Service.SubmitStatusLog(Service.uid, Service.device_uuid, Service.app_session, status, null,
                internalIP: Service.localIP, deviceName: Environment.MachineName, saasId: saasId, proxyId: proxyId);
        }

        /// <summary>
        /// Shows the stopping phase for the whole teardown; an error is shown as a notice, and
        /// probes restart afterwards either way.
        /// </summary>
        private async Task DisconnectWorkspaceAsync()
        {
            ConnectionBusy = true;
            workspaceStopping = true;
            WorkspaceNotice.Visibility = Visibility.Collapsed;
            UpdateWorkspaceState();
            try
            {
                await StopWorkspaceServicesAsync();
            }
            catch (Exception ex)
            {
                ShowWorkspaceError(WFText.T("未能完全断开连接：") + ex.Message);
            }
            finally
            {
                ConnectionBusy = false;
                workspaceStopping = false;
                UpdateWorkspaceState();
                StartConnectionInfoDetection();
            }
        }

        private void ShowWorkspaceError(string text)
        {
            WorkspaceNotice.Text = text;
            WorkspaceNotice.Visibility = Visibility.Visible;
        }

        public string CurrentIPText
        {
            get
            {
                // The IP text shows the address only after a successful probe.
                if (ipProbe == Probe.Ok) return currentIP;
                return ipProbe == Probe.Checking ? WFText.T("检测中...") : WFText.T("获取失败");
            }
        }

        public string DnsText => ProbeText(dnsProbe);

        public string WebText => ProbeText(webProbe);

        private static string ProbeText(Probe probe)
        {
            if (probe == Probe.Ok) return WFText.T("正常");
            return probe == Probe.Checking ? WFText.T("测试中...") : WFText.T("失败");
        }

        private void NotifyDetection()
        {
            DetectionChanged?.Invoke();
        }

        private void CancelDetection()
        {
            // The field is cleared first, so results of the old pass see their token cancelled and
            // are dropped.
            var current = detection;
            detection = null;
            if (current == null) return;
            try
            {
                current.Cancel();
                current.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks all three probes as checking, notifies, and runs them in parallel; each writes its
        /// own result on the UI thread, and errors are swallowed.
        /// </summary>
        public async void StartConnectionInfoDetection()
        {
            CancelDetection();
            var current = new CancellationTokenSource();
            detection = current;
            ipProbe = dnsProbe = webProbe = Probe.Checking;
            NotifyDetection();
            try
            {
                await Task.WhenAll(DetectCurrentIP(current.Token), DetectDNS(current.Token), DetectWebAccess(current.Token));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        private static void EnableModernTls()
        {
            try
            {
                // A process-wide setting that allows TLS 1.0, 1.1 and 1.2 for the probe requests;
                // a failure to set it is ignored.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        /// <summary>
        /// When the edge is connected, the public IP comes from a public trace endpoint; otherwise
        /// from the portal's JSON. An empty or missing answer marks the probe failed unless
        /// cancelled.
        /// </summary>
        private async Task DetectCurrentIP(CancellationToken token)
        {
            string ip = null;
            try
            {
                EnableModernTls();
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    if (Service.ifConnect)
                    {
                        using (var response = await client.GetAsync("https://one.one.one.one/cdn-cgi/trace", token))
                        {
                            response.EnsureSuccessStatusCode();
                            var line = (await response.Content.ReadAsStringAsync()).Split('\n').FirstOrDefault(l => l.StartsWith("ip="));
                            if (line != null) ip = line.Substring(3).Trim();
                        }
                    }
                    else
                    {
                        using (var response = await client.GetAsync(Service.portal_offical + "app/ip", token))
                        {
                            response.EnsureSuccessStatusCode();
                            try
                            {
                                var body = await response.Content.ReadAsStringAsync();
                                // The portal answer must hold data.ip; a body that does not parse
                                // leaves the IP null.
                                ip = JObject.Parse(body)["data"]?["ip"]?.ToString();
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception)
            {
                if (token.IsCancellationRequested) return;
            }
            if (token.IsCancellationRequested) return;
            await Dispatcher.InvokeAsync(() =>
            {
                currentIP = ip ?? "";
                ipProbe = string.IsNullOrEmpty(ip) ? Probe.Failed : Probe.Ok;
                NotifyDetection();
            });
        }

        private async Task DetectDNS(CancellationToken token)
        {
            bool ok = false;
            try
            {
                // The token only stops the lookup from starting; success needs at least one
                // address.
                var addresses = await Task.Run(() => Dns.GetHostAddressesAsync("ip.sb"), token);
                ok = addresses != null && addresses.Length > 0;
            }
            catch (Exception)
            {
                if (token.IsCancellationRequested) return;
            }
            if (token.IsCancellationRequested) return;
            await Dispatcher.InvokeAsync(() =>
            {
                dnsProbe = ok ? Probe.Ok : Probe.Failed;
                NotifyDetection();
            });
        }

        /// <summary>
        /// Any success status counts; the target host depends on whether the edge is connected.
        /// </summary>
        private async Task DetectWebAccess(CancellationToken token)
        {
            bool ok = false;
            try
            {
                EnableModernTls();
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                using (var response = await client.GetAsync(Service.ifConnect ? "https://ip.sb" : "http://baidu.com", token))
                {
                    ok = response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                if (token.IsCancellationRequested) return;
            }
            if (token.IsCancellationRequested) return;
            await Dispatcher.InvokeAsync(() =>
            {
                webProbe = ok ? Probe.Ok : Probe.Failed;
                NotifyDetection();
            });
        }

        private void Service_TrafficUpdated(object sender, TrafficUpdatedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Updates arriving after the edge went down are ignored, so old numbers do not
                // return.
                if (!Service.ifConnect) return;
                DownValue.Text = e.DownloadSpeed;
                DownUnit.Text = e.DownloadUnit;
                UpValue.Text = e.UploadSpeed;
                UpUnit.Text = e.UploadUnit;
                Plot.Add(ToKBps(e.DownloadSpeed, e.DownloadUnit), ToKBps(e.UploadSpeed, e.UploadUnit));
            }));
        }

        /// <summary>
        /// Converts a speed and unit to KB/s, parsing invariantly and then with the current
        /// culture. Examples: "1.5" with "MB/s" gives 1536; "512" with "B/s" gives 0.5; unparsable
        /// text gives 0.
        /// </summary>
        private static double ToKBps(string value, string unit)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)
                && !double.TryParse(value, out amount))
                return 0;
            string upper = (unit ?? "").ToUpperInvariant();
            // GB is tested before MB and bytes last, so an unknown unit and KB both pass through
            // unchanged.
            if (upper.Contains("GB")) return amount * 1024 * 1024;
            if (upper.Contains("MB")) return amount * 1024;
            if (upper.StartsWith("B")) return amount / 1024;
            return amount;
        }

        /// <summary>
        /// Clears the plot and shows dashes until the first traffic update of the new connection.
        /// </summary>
        private void ResetTraffic()
        {
            Plot.Reset();
            DownValue.Text = "—";
            UpValue.Text = "—";
            DownUnit.Text = "KB/s";
            UpUnit.Text = "KB/s";
        }

        /// <summary>
        /// Callback for a node list load; on failure the catalogue still counts as loaded if an
        /// earlier list is present.
        /// </summary>
        public void OnNodeListLoaded(bool ok)
        {
            nodeListLoading = false;
            if (!ok)
            {
                EdgeCatalog.Loaded = Service.VpnList != null && Service.VpnList.Count > 0;
                UpdateWorkspaceState();
                return;
            }
            // Rebuild, then restore the saved server, then refresh the card and reload rules for
            // that server.
            EdgeCatalog.Rebuild();
            RestoreSelection();
            RefreshNodeDisplay();
            LoadRuleList();
            UpdateWorkspaceState();
        }

        private void EnsureCatalog()
        {
            // Nothing to do if already loaded or loading; an existing list is rebuilt without a
            // network request.
            if (EdgeCatalog.Loaded || nodeListLoading) return;
            if (Service.VpnList != null && Service.VpnList.Count > 0)
            {
                EdgeCatalog.Rebuild();
                RestoreSelection();
                return;
            }
            ReloadNodeList();
        }

        private void ReloadNodeList()
        {
            if (nodeListLoading) return;
            nodeListLoading = true;
            UpdateWorkspaceState();
            // The callback may arrive on another thread, so the result is marshalled to the UI
            // thread.
            Service.GetNodeList(msg => Dispatcher.BeginInvoke(new Action(() => OnNodeListLoaded(msg.State == MsgState.Susuccess))));
        }

        private void RestoreSelection()
        {
            // Prefers the current server's Id and falls back to the saved server id.
            string serverId = Service.SelectVPN != null && !string.IsNullOrEmpty(Service.SelectVPN.Id)
                ? Service.SelectVPN.Id : Service.lc_select_server_id;
            // The current service id is used only when the saved one is not in the catalogue;
            // otherwise the saved service wins.
            string serviceId = Service.SelectVPN != null && !string.IsNullOrEmpty(Service.SelectVPN.Saas_Id)
                && EdgeCatalog.Find(EdgeCatalog.SavedServiceId) == null
                ? Service.SelectVPN.Saas_Id : EdgeCatalog.SavedServiceId;
            var server = EdgeCatalog.Resolve(serviceId, serverId);
            if (server == null)
            {
                // No match leaves an empty server, which the edge card treats as nothing selected.
                Service.SelectVPN = new VPNClass();
                return;
            }
            // A different server goes through EdgeCatalog.Select; the same one is swapped for the
            // catalogue's instance.
            if (Service.SelectVPN == null || Service.SelectVPN.Id != server.Id || Service.SelectVPN.Saas_Id != server.Saas_Id)
            {
                EdgeCatalog.Select(server);
                return;
            }
            Service.SelectVPN = server;
        }

        internal void SelectServer(VPNClass server)
        {
            EdgeCatalog.Select(server);
            // Site servers bring their own rules, so the package list is cleared.
            if (server.Of_type == "site" && Service.SaaSRulePackageList != null)
                Service.SaaSRulePackageList.Clear();
            RefreshNodeDisplay();
            LoadRuleList();
            UpdateWorkspaceState();
        }

        private void RefreshNodeDisplay()
        {
            UpdateEdgeCard();
        }

        private void LoadRuleList()
        {
            // With no server selected there are no rules to load; the card is still refreshed.
            if (Service.SelectVPN == null || string.IsNullOrEmpty(Service.SelectVPN.Id))
            {
                UpdateEdgeCard();
                return;
            }
            if (Service.SelectVPN.Of_type == "site")
            {
                ruleError = false;
                UpdateEdgeCard();
                return;
            }
            try
            {
                // Without a bearer token, the stored credential's token is used if present;
                // failures are ignored and the request goes ahead.
                if (string.IsNullOrEmpty(Service.user_token) || Service.user_token_type != "Bearer")
                {
                    var cred = CredentialStore.LoadUserCredential(Service.username);
                    if (!string.IsNullOrEmpty(cred.Token))
                    {
                        Service.user_token = cred.Token;
                        Service.user_token_type = "Bearer";
                    }
                }
            }
            catch (Exception) { }
            Service.GetRuleList(msg => Dispatcher.BeginInvoke(new Action(() =>
            {
                // A result arriving after switching to a site server is ignored.
                if (Service.SelectVPN != null && Service.SelectVPN.Of_type == "site") return;
                if (msg.State == MsgState.Susuccess)
                {
                    ruleError = false;
                    if (Service.saas_rule_only != 1)
                    {
                        // Outside rule-only mode, the saved rule is restored or the first one
                        // becomes selected and saved.
                        var saved = Service.RuleList.FirstOrDefault(r => r.Id == Service.lc_select_rule_id);
                        if (saved != null)
                        {
                            Service.SelectRule = saved;
                        }
                        else if (Service.RuleList.Count > 0)
                        {
                            Service.SelectRule = Service.RuleList[0];
                            Service.lc_select_rule_id = Service.RuleList[0].Id;
                        }
                    }
                }
                else if (!Service.isLoadingRule)
                {
                    ruleError = true;
                }
                UpdateWorkspaceState();
            })));
        }

        private bool RulesPending
        {
            get
            {
                // Pending applies only in rule-only mode with a real, non-site server: while
                // loading or after a failure.
                if (Service.saas_rule_only != 1 || Service.SelectVPN == null || string.IsNullOrEmpty(Service.SelectVPN.Id)
                    || Service.SelectVPN.Of_type == "site")
                    return false;
                return ruleError || Service.SaasRulesLoading;
            }
        }

        private string RuleDetailText()
        {
            // Precedence: site rules, then failure, then rule-only progress or enabled count, then
            // the chosen template or a default label.
            if (Service.SelectVPN != null && Service.SelectVPN.Of_type == "site") return WFText.T("企业站点规则");
            if (ruleError) return WFText.T(Service.saas_rule_only == 1 ? "回源规则获取失败，点击重试" : "回源规则获取失败");
            if (Service.saas_rule_only == 1)
            {
                if (Service.SaasRulesLoading)
                {
                    Service.GetSaasRuleProgress(out int done, out int total);
                    // Without a known total only a loading message shows; otherwise done over
                    // total, e.g. 3/10.
                    return total <= 0 ? WFText.T("正在加载回源规则…") : WFText.F("正在加载回源规则 %d/%d", done, total);
                }
                int enabled = 0;
                try
                {
                    // The list is copied before counting; a modification during the copy throws,
                    // and the count shows 0.
                    enabled = Service.SaaSRulePackageList == null ? 0 : Service.SaaSRulePackageList.ToList().Count(r => r.IsSelected);
                }
                catch (InvalidOperationException) { }
                return WFText.F("%d 组源站已启用", enabled);
            }
            if (Service.SelectRule == null || string.IsNullOrEmpty(Service.SelectRule.Name)) return WFText.T("智能分流");
            return Service.SelectRule.Name;
        }

        public void UpdateNodeDisplay(string nodeName)
        {
            // Runs synchronously on the UI thread, so callers on other threads wait for the
            // refresh.
            Dispatcher.Invoke(() =>
            {
                RefreshNodeDisplay();
                UpdateWorkspaceState();
            });
        }

        public void UpdateRuleDisplayForSiteNode()
        {
            Dispatcher.Invoke(() =>
            {
                // Switching to a site server clears rule packages before the card re-renders.
                if (Service.SaaSRulePackageList != null) Service.SaaSRulePackageList.Clear();
                UpdateEdgeCard();
            });
        }

        public void RefreshNode()
        {
            RefreshNodeDisplay();
        }

        /// <summary>
        /// Reloads the stored token, then forces a catalogue reload and a rule reload.
        /// </summary>
        public void RefreshRuleDisplay()
        {
            try
            {
                var cred = CredentialStore.LoadUserCredential(Service.username);
                if (!string.IsNullOrEmpty(cred.Token))
                {
                    Service.user_token = cred.Token;
                    Service.user_token_type = "Bearer";
                }
            }
            catch (Exception) { }
            // Marking unloaded makes EnsureCatalog rebuild or fetch instead of returning early.
            EdgeCatalog.Loaded = false;
            EnsureCatalog();
            LoadRuleList();
        }

        public void RefreshLocalizedText()
        {
            Dispatcher.Invoke(() =>
            {
                // Re-renders all text and tells probe listeners to re-read their localised
                // strings.
                UpdateWorkspaceState();
                NotifyDetection();
            });
        }

        /// <summary>
        /// Rectangles by element plus the art scale, captured before a change and replayed by
        /// PlayTransition.
        /// </summary>
        internal sealed class LayoutSnapshot
        {
            public readonly Dictionary<FrameworkElement, Rect> Rects = new Dictionary<FrameworkElement, Rect>();
            public double ArtScale = 1;
        }

        /// <summary>
        /// Checking is 0, so a probe field that was never set reads as checking.
        /// </summary>
        private enum Probe
        {
            Checking = 0,
            Ok = 1,
            Failed = 2,
        }
    }
}
