/*
 * Drives a borderless WPF setup window that sits alongside an external installer process and turns
 * its progress into an animated architectural drawing. The constructor loads the window from
 * embedded XAML, wires the buttons and starts a per-frame Frame callback; a Phase field (Welcome,
 * Running, Installing, Done, Failed) decides what each button, the close box and Frame do. Setup
 * and the installer talk through two sibling files next to o.State: commands go out in the ".ui"
 * file and "done" replies come back in the ".nsis" file. While installing, a 200 ms timer scans
 * the install folder and polls the installer, and Frame eases the shown progress toward that
 * measurement, which in turn drives strokes, pops, chips and the bar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace AlviRel.Setup
{
    /// <summary>
    /// Owns the loaded Window and all animation state; every method runs on the UI thread except
    /// the folder scan, which hands its result back through the dispatcher.
    /// </summary>
    public class SetupWindow
    {
        /// <summary>
        /// Loaded from the embedded "SetupWindow.xaml" resource, so every named element is found by
        /// name at run time through Find.
        /// </summary>
        public readonly Window Window;

        /// <summary>
        /// Options passed to the constructor; every command, measurement and launch reads from it.
        /// </summary>
        private readonly Options o;
        /// <summary>
        /// Allowed moves: Welcome to Running or Installing, Running to Installing, Installing to
        /// Done or Failed; Done and Failed are final.
        /// </summary>
        private enum Phase { Welcome, Running, Installing, Done, Failed }
        private Phase phase = Phase.Welcome;

        /// <summary>
        /// Returns null when the name is missing or the element is of another type; Text relies on
        /// that null check, but most other callers dereference the result directly.
        /// </summary>
        private T Find<T>(string name) where T : class { return Window.FindName(name) as T; }

        // ---- what's on screen --------------------------------------------------
        private readonly List<Stroke> walls = new List<Stroke>();
        /// <summary>
        /// Five stroke paths R1 to R5, filled in order as progress passes each span in Frame;
        /// runs[3] counts toward no takeoff quantity.
        /// </summary>
        private readonly List<Stroke> runs = new List<Stroke>();
        /// <summary>
        /// Four elements D1 to D4 that appear once their run has reached a set fraction.
        /// </summary>
        private readonly List<Pop> pops = new List<Pop>();
        private Stroke dim, dimTicks;
        /// <summary>
        /// Opacities of the dimension label and the callout, each eased toward 0 or 1 every frame.
        /// </summary>
        private double dimLabel, callout;
        /// <summary>
        /// Opacities of Chip1 to Chip4, one per entry in the list built in Takeoff.
        /// </summary>
        private double[] chip = new double[4];
        /// <summary>
        /// Takeoff quantities rebuilt every frame from stroke values; shown only through the Q1 to
        /// Q4 and QT text blocks.
        /// </summary>
        private double q1, q2, q3, q4, qt;

        // ---- time --------------------------------------------------------------
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// introT stays at -1 until Enter runs, and Frame draws nothing before that; lastT is the
        /// previous frame time used to work out dt.
        /// </summary>
        private double introT = -1, lastT;

        // ---- the install, as the installer told us about it --------------------
        private double baseline = -1, lowest = -1;
        /// <summary>
        /// measured is the progress read from the folder size, which never goes down; shown is the
        /// eased value actually drawn.
        /// </summary>
        private double measured, shown;
        /// <summary>
        /// Clock reading taken when Go starts the install; both the conjured progress and the demo
        /// timeline count from it.
        /// </summary>
        private double startT;
        /// <summary>
        /// Set once the installer replies "done" or the demo timeline ends; from then on Frame
        /// eases toward 1 at the faster rate.
        /// </summary>
        private bool done;
        /// <summary>
        /// Second line of the installer's "done" reply; Open launches it when the file exists.
        /// </summary>
        private string launchPath;

        /// <summary>
        /// Null when no pid was given or the process could not be found, which turns off the exit
        /// backstop in CheckInstaller.
        /// </summary>
        private Process installer;
        /// <summary>
        /// Keeps at most one folder scan in flight; set on the UI thread before queuing and cleared
        /// by the dispatched callback.
        /// </summary>
        private volatile bool measuring;

        /// <summary>
        /// Everything is wired here, but animation only starts once Loaded runs Enter, because
        /// Frame returns early while introT is negative.
        /// </summary>
        public SetupWindow(Options opts)
        {
            o = opts;

            // XamlReader.Load throws if the resource is absent, so a missing XAML fails
            // construction outright.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SetupWindow.xaml"))
                Window = (Window)XamlReader.Load(s);
            Window.Title = o.Product + " Setup";
            try
            {
                // Any failure here only leaves the window without an icon.
                using (var ns = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.png"))
                {
                    var bi = new BitmapImage();
                    // OnLoad makes EndInit read the whole image at once, so the stream can be
                    // disposed when the using block ends.
                    bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ns; bi.EndInit();
                    Window.Icon = bi;
                }
            }
            catch { }

            // Walls use stroke width 4.2, runs 3.2 and the dimension strokes 5.
            foreach (var n in new[] { "W1", "W2", "W3", "W4", "W5", "W6", "W7", "W8", "W9" })
                walls.Add(new Stroke(Find<Path>(n), 4.2));

            foreach (var n in new[] { "R1", "R2", "R3", "R4", "R5" })
                runs.Add(new Stroke(Find<Path>(n), 3.2));

            foreach (var n in new[] { "D1", "D2", "D3", "D4" })
                pops.Add(new Pop(Find<FrameworkElement>(n)));

            dim = new Stroke(Find<Path>("Dim"), 5);
            dimTicks = new Stroke(Find<Path>("DimTicks"), 5);

            // The card rounds off and moves; nothing is drawn outside the drawing.
            Find<Grid>("Card").SizeChanged += (s, e) =>
                Find<Grid>("Card").Clip = new RectangleGeometry(new Rect(e.NewSize), 24, 24);

            // DragMove may only be called while the left button is down, hence the state check.
            Find<Grid>("Card").MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) Window.DragMove();
            };
            Find<Button>("MinButton").Click += (s, e) => Window.WindowState = WindowState.Minimized;
            Find<Button>("CloseButton").Click += (s, e) => Leave();

            Find<Button>("InstallButton").Click += (s, e) => Start();
            Find<Button>("CloseAppButton").Click += (s, e) => Go();
            Find<Button>("NotNowButton").Click += (s, e) => Leave();
            Find<Button>("OpenButton").Click += (s, e) => Open();
            Find<Button>("DoneCloseButton").Click += (s, e) => Window.Close();
            Find<Button>("ErrorCloseButton").Click += (s, e) => Window.Close();

            // While installing, closing is cancelled and the window is minimised instead; in
            // Welcome or Running the installer is sent "cancel"; Done and Failed close with no
            // message.
            Window.Closing += (s, e) =>
            {
                if (phase == Phase.Installing) { e.Cancel = true; Window.WindowState = WindowState.Minimized; }
                else if (phase == Phase.Welcome || phase == Phase.Running) Tell("cancel");
            };

            // The installer that launched us. When it's gone without saying
            // goodbye, the install stopped - we don't wait for a bar.
            if (o.Pid > 0)
            {
                // A pid whose process has already exited makes GetProcessById throw, which leaves
                // installer null.
                try { installer = Process.GetProcessById(o.Pid); } catch { installer = null; }
            }

            // Fills in the welcome text without the swap animation, since the window is not shown
            // yet.
            ShowWelcome(false);

            // Enter starts the intro and sets introT, which Frame needs before it draws.
            Window.Loaded += (s, e) => Enter();
            // Frame then runs once for every frame WPF renders for as long as the window exists.
            CompositionTarget.Rendering += Frame;
        }

        /// <summary>
        /// With animate false the text changes at once; with true it goes through the fade-out and
        /// fade-in in Swap.
        /// </summary>
        private void ShowWelcome(bool animate)
        {
            phase = Phase.Welcome;
            Swap(animate, () =>
            {
                Eyebrow("VERSION " + o.Version.ToUpperInvariant());
                // o.Update picks update wording and an "Update" button label; otherwise the
                // first-install copy is shown.
                if (o.Update)
                {
                    Text("Headline", "A newer " + o.Product + " is ready.");
                    Text("Lead", "It goes in over the one you have. Your drawings, markups and settings stay exactly as they are.");
                    Find<Button>("InstallButton").Content = "Update";
                }
                else
                {
                    Text("Headline", "Drawings, marked up the way the trades read them.");
                    Text("Lead", "PDF review, markup and takeoff for architects and building services. On this PC in about a minute.");
                    Find<Button>("InstallButton").Content = "Install";
                }
                Text("FinePrint", "Just for you  ·  No admin password  ·  Keeps itself up to date");
                Actions("WelcomeActions");
            });
        }

        // ---- commands ----------------------------------------------------------

        private void Start()
        {
            // Install is pressed only once: a second press, or autoplay after a press, is ignored.
            if (phase != Phase.Welcome) return;
            // If a process named after o.Exe is running in this session, the user is asked to save
            // first; the CloseAppButton on that screen calls Go directly.
            if (AppRunning())
            {
                phase = Phase.Running;
                Swap(true, () =>
                {
                    Eyebrow("ONE THING FIRST");
                    Text("Headline", o.Product + " is open.");
                    Text("Lead", "Save your work - Setup closes it, installs, and you can open it again in a minute.");
                    Actions("RunningActions");
                });
                return;
            }
            // No running copy was found, so the install starts straight from Welcome.
            Go();
        }

        /// <summary>
        /// Reached from Start or the CloseAppButton; sets the phase before anything else so Frame
        /// and Closing see Installing at once.
        /// </summary>
        private void Go()
        {
            phase = Phase.Installing;
            startT = Now();
            // Writes "install" to the ".ui" file; the installer is expected to start copying on
            // reading it.
            Tell("install");

            // The close box is hidden while installing and shown again by ShowDone or ShowFailed.
            Find<Button>("CloseButton").Visibility = Visibility.Hidden;
            Find<TaskbarItemInfo>("Taskbar").ProgressState = TaskbarItemProgressState.Normal;

            Swap(true, () =>
            {
                Eyebrow(o.Update ? "UPDATING" : "INSTALLING");
                Text("Headline", o.Update ? "Bringing you up to date." : "Setting things up.");
                Text("Lead", "Watch the drawing - it marks itself up while the files go in.");
                Actions("ProgressPanel");
            });

            // The sheen runs for as long as there's something left to do.
            var sheen = new DoubleAnimation(-80, 320, TimeSpan.FromSeconds(1.6))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            // The sheen animation has no end set here, so it keeps repeating after the install
            // finishes.
            Find<TranslateTransform>("SheenShift").BeginAnimation(TranslateTransform.XProperty, sheen);

            // Starts the 200 ms polling timer that feeds measured and done.
            Measure();
        }

        /// <summary>
        /// Called from Frame only, the first time shown reaches 1 while installing.
        /// </summary>
        private void ShowDone()
        {
            phase = Phase.Done;
            Find<TaskbarItemInfo>("Taskbar").ProgressState = TaskbarItemProgressState.None;

            // The building's there now - and it stays there for good.
            Find<Button>("CloseButton").Visibility = Visibility.Visible;
            // Dimension strokes start drawing only now, so the Live(dim) chip and the pen reach
            // the dimension last.
            dim.Target = 1;
            dimTicks.Target = 1;

            Swap(true, () =>
            {
                Eyebrow(o.Update ? "UPDATED TO " + o.Version.ToUpperInvariant() : "READY");
                Text("Headline", o.Update ? "You're up to date." : "You're all set.");
                Text("Lead", o.Update
                    ? "Everything you had open is where you left it."
                    : "It's in your Start menu and on your desktop. Reading PDFs is free; sign in with your AlviRel account to mark up, measure and price.");
                Find<Button>("OpenButton").Content = "Open " + o.Product;
                Actions("DoneActions");
            });

            // Brings the window forward if the user had minimised it or switched away during the
            // install.
            if (!Window.IsActive) Window.Activate();
        }

        /// <summary>
        /// Called only from CheckInstaller, when the installer process has exited without a "done"
        /// reply.
        /// </summary>
        private void ShowFailed(string why)
        {
            phase = Phase.Failed;
            // Passes the reason to Program.Trace, along with the options.
            Program.Trace(o, "failed: " + why);
            Find<TaskbarItemInfo>("Taskbar").ProgressState = TaskbarItemProgressState.Error;
            Find<Button>("CloseButton").Visibility = Visibility.Visible;
            Swap(true, () =>
            {
                Eyebrow("SETUP STOPPED");
                Text("Headline", "That didn't finish.");
                Text("Lead", "Nothing you had was changed. Run Setup again, or download a fresh copy from downloads.example/pdf.");
                Actions("ErrorActions");
            });
        }

        // ---- the entrance ------------------------------------------------------
        // The sheet comes up out of the desk, the grid settles behind it, and the
        // walls go in.

        private void Enter()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var duration = TimeSpan.FromMilliseconds(520);

            // Root fades and grows from 96.5% scale while rising 10 px, all over 520 ms with the
            // same ease-out.
            Find<Grid>("Root").BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
            Find<ScaleTransform>("RootScale").BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.965, 1, duration) { EasingFunction = ease });
            Find<ScaleTransform>("RootScale").BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0.965, 1, duration) { EasingFunction = ease });
            Find<TranslateTransform>("RootShift").BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(10, 0, duration) { EasingFunction = ease });

            foreach (var n in new[] { "Paper", "Fold", "Tags" })
                Find<FrameworkElement>(n).BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700))
                    { BeginTime = TimeSpan.FromMilliseconds(150), EasingFunction = ease });
            Find<Rectangle>("GridLines").BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(1400)) { BeginTime = TimeSpan.FromMilliseconds(200) });
            // The glow pulses between 0.55 and 1 opacity over 4.5 s each way, forever.
            var breathe = new DoubleAnimation(0.55, 1, TimeSpan.FromSeconds(4.5))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Find<Rectangle>("Glow").BeginAnimation(UIElement.OpacityProperty, breathe);

            // From here Frame starts drawing; walls begin 0.6 s after this moment.
            introT = Now();

            // For recordings only, and only asked for - pressing it yourself is
            // always the answer.
            if (o.Demo && o.Autoplay)
            {
                // Fires Start once after 3 s; Start itself ignores the press unless the phase is
                // still Welcome.
                var go = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                go.Tick += (s, e) => { go.Stop(); Start(); };
                go.Start();
            }

            // Raises the window above all others and then clears the always-on-top flag, so it
            // comes to the front without staying pinned there.
            Window.Topmost = true;
            Window.Activate();
            Window.Topmost = false;
        }

        // ---- time --------------------------------------------------------------

        private double Now() { return clock.Elapsed.TotalSeconds; }

        // ===== the install, measured ====================================================

        private void Measure()
        {
            // Ticks every 200 ms and stops itself on the first tick after the phase leaves
            // Installing.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            t.Tick += (s, e) =>
            {
                // Stops polling after Done or Failed, so one extra tick can still arrive after the
                // change.
                if (phase != Phase.Installing) { t.Stop(); return; }

                // Demo mode fakes progress from time alone and never reads the folder or the
                // installer.
                if (o.Demo) { Demo(); return; }

                CheckInstaller();

                // The folder only keeps growing, so it is measured off the UI thread.
                if (measuring || string.IsNullOrEmpty(o.Dir)) return;
                measuring = true;
                // Sums every file length under o.Dir; a file that cannot be read adds nothing, and
                // a failure partway leaves the sum found so far.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    long bytes = 0;
                    try
                    {
                        if (Directory.Exists(o.Dir))
                            foreach (var f in Directory.EnumerateFiles(o.Dir, "*", SearchOption.AllDirectories))
                            {
                                try { bytes += new FileInfo(f).Length; } catch { }
                            }
                    }
                    catch { }
                    // Clears the flag and applies the result on the UI thread, so measured is only
                    // ever written there.
                    Window.Dispatcher.BeginInvoke(new Action(() => { measuring = false; Measured(bytes); }));
                });
            };
            t.Start();
        }

        /// <summary>
        /// Progress is the growth above the smallest size seen toward the expected package size;
        /// for example SizeKb 100 makes want 102400, and with lowest 20000 a scan of 61200 bytes
        /// gives (61200 - 20000) / (102400 - 20000) = 0.5.
        /// </summary>
        private void Measured(long bytes)
        {
            double b = bytes;
            // Records the first scan result; nothing else in this window reads baseline.
            if (baseline < 0) baseline = b;
            // lowest is updated before p is computed, so b is never below it and the 0 branch does
            // not come into play.
            if (lowest < 0 || b < lowest) lowest = b;

            // The size the package was made for tells it how far along it is.
            double want = Math.Max(1, o.SizeKb * 1024.0);
            // Math.Max(1, ...) keeps the divisor positive even if the folder already holds the
            // whole package.
            double p = b >= lowest ? (b - lowest) / Math.Max(1, want - lowest) : 0;
            // Capped at 0.96 and never lowered, so folder size alone cannot finish the bar; only
            // done can.
            measured = Math.Max(measured, Math.Min(0.96, p));
        }

        /// <summary>
        /// Runs on every tick before the folder scan; sets done on a "done" reply, or moves to
        /// Failed if the installer process has gone without one.
        /// </summary>
        private void CheckInstaller()
        {
            // What the installer told Setup first - whether it's done, and
            // what to open afterwards.
            var heard = Heard();
            if (heard != null && heard.StartsWith("done"))
            {
                var parts = heard.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // A reply like "done" then a newline and a path yields the path; a bare "done"
                // leaves launchPath null, so Open falls back to o.Dir and o.Exe.
                launchPath = parts.Length > 1 ? parts[1].Trim() : null;
                done = true;
                return;
            }

            // And as a backstop, the installer going away without a word.
            if (installer != null)
            {
                bool gone;
                // If the exit state cannot be read the process is treated as still running, so the
                // next tick tries again.
                try { gone = installer.HasExited; } catch { gone = false; }
                if (gone && !done)
                {
                    heard = Heard();
                    if (heard != null && heard.StartsWith("done"))
                    {
                        var lines = heard.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        launchPath = lines.Length > 1 ? lines[1].Trim() : null;
                        done = true;
                        return;
                    }
                    // The reply is read once more after exit in case it arrived since the first
                    // read; without it the exit code goes into the failure reason, or 0 if it
                    // cannot be read.
                    int code = 0;
                    try { code = installer.ExitCode; } catch { }
                    ShowFailed("installer ended with " + code);
                }
            }
        }

        /// <summary>
        /// Fills over 9 s: measured reaches the 0.96 cap at 8.64 s, and done is set once more than
        /// 10 s have passed since Go.
        /// </summary>
        private void Demo()
        {
            double t = Now() - startT;
            measured = Math.Min(0.96, t / 9.0);
            if (t > 10) done = true;
        }

        // ---- ink ---------------------------------------------------------------

        private void Frame(object sender, EventArgs e)
        {
            double now = Now();
            // dt is capped at 50 ms so a stall, or the first frame when lastT is still 0, does not
            // jump every eased value.
            double dt = Math.Min(0.05, now - lastT);
            lastT = now;
            // lastT is still updated before this return, so the first real frame gets a small dt.
            if (introT < 0) return;

            double ts = now - introT;

            // Wall i is started 0.6 + 0.12 * i seconds after the intro; the ninth wall starts at
            // 1.56 s.
            for (int i = 0; i < walls.Count; i++)
                if (ts > 0.6 + i * 0.12) walls[i].Target = 1;

            if (phase == Phase.Installing || phase == Phase.Done)
            {
                double elapsed = now - startT;

                // Real progress, but never a cursor pinned at 99 - while there's
                // still edifice to conjure, confidence creeps on.
                double conjure = 0.9 * (1.0 - Math.Exp(-elapsed / 14.0));
                // conjure rises toward 0.9: about 0.57 after 14 s and 0.78 after 28 s, so the
                // drawing keeps moving even when the folder scan lags.
                double want = done ? 1.0 : Math.Max(measured, conjure);

                // Eases shown toward want at a rate independent of frame rate; at 60 fps the 2.2
                // rate closes about 3.6% of the gap per frame, and the done rate of 6 about 9.5%.
                shown += (want - shown) * (1 - Math.Exp(-(done ? 6.0 : 2.2) * dt));
                // The exponential ease never quite reaches 1, so it is snapped there to let the
                // Done check below fire.
                if (done && shown > 0.998) shown = 1;

                Progress(shown);

                // The rooms are in once the real work is. The route is laid
                // first - it's what the building is about - then the rooms
                // follow it.
                Span(runs[0], shown, 0.02, 0.34);
                // Spans overlap so each run starts before the previous one ends; for example shown
                // 0.18 puts runs[0] at (0.18 - 0.02) / 0.32 = 0.5.
                Span(runs[1], shown, 0.26, 0.58);
                Span(runs[2], shown, 0.52, 0.84);
                Span(runs[3], shown, 0.76, 0.90);
                Span(runs[4], shown, 0.90, 0.97);

                // Each pop lands once its run passes the given fraction, and goes back if that
                // value drops.
                Land(pops[0], runs[0].Value > 0.22);
                Land(pops[1], runs[0].Value > 0.6);
                Land(pops[2], runs[1].Value > 0.55);
                Land(pops[3], runs[2].Value > 0.42);

                // This is the only place ShowDone is called, and the phase check stops it
                // repeating on later frames.
                if (phase == Phase.Installing && shown >= 1) ShowDone();
            }

            // Targets are set above, then every stroke and pop steps toward its target by this
            // frame's dt.
            foreach (var w in walls) w.Step(dt);
            foreach (var r in runs) r.Step(dt);
            foreach (var p in pops) p.Step(dt);

            dim.Step(dt); dimTicks.Step(dt);
            // Label and callout ease at rate 6 toward fully visible once their stroke is past 0.9
            // drawn.
            dimLabel += ((dim.Value > 0.9 ? 1 : 0) - dimLabel) * (1 - Math.Exp(-6 * dt));
            Find<Border>("DimLabel").Opacity = dimLabel;

            callout += ((runs[4].Value > 0.9 ? 1 : 0) - callout) * (1 - Math.Exp(-6 * dt));
            Find<Border>("Callout").Opacity = callout;

            Takeoff(dt);
            Pen();
        }

        /// <summary>
        /// True while any pop with a positive target is still more than 0.03 away from it, which
        /// lights the second chip.
        /// </summary>
        private bool Settling()
        {
            foreach (var p in pops)
                if (Math.Abs(p.Target - p.X) > 0.03 && p.Target > 0) return true;
            return false;
        }

        /// <summary>
        /// Pen uses the same test, so a chip is lit while the pen is drawing that part.
        /// </summary>
        private static bool Live(Stroke s) { return s.Value > 0.002 && s.Value < 0.995; }

        // ---- what gets added up, room by room ----------------------------------

        private void Takeoff(double dt)
        {
            // Each chip is lit while its parts are being drawn: chip 1 for runs 0 to 2, chip 2
            // while pops land, chip 3 for runs 3 and 4, chip 4 for the dimension.
            var at = new[]
            {
                Live(runs[0]) || Live(runs[1]) || Live(runs[2]),
                Settling(),
                Live(runs[3]) || Live(runs[4]),
                Live(dim),
            };

            // At 60 fps this is about 0.18 of the remaining gap per frame, so chips fade faster
            // than the label and callout.
            double fade = 1.0 - Math.Exp(-12 * dt);
            for (int i = 0; i < 4; i++)
            {
                chip[i] += ((at[i] ? 1 : 0) - chip[i]) * fade;
                Find<Border>("Chip" + (i + 1)).Opacity = chip[i];
            }

            // Quantities scale with how much of each run is drawn; a fully drawn runs[0] shows 12.
            q1 = runs[0].Value * 12;
            q2 = runs[1].Value * 18;
            q3 = runs[2].Value * 6;
            q4 = runs[4].Value;
            // With runs 0 to 2 and the dimension fully drawn the total is 14.2 + 11.8 + 8.6 + 12.4
            // = 47.0 m.
            qt = runs[0].Value * 14.2 + runs[1].Value * 11.8 + runs[2].Value * 8.6 + dim.Value * 12.4;

            Text("Q1", Math.Round(q1).ToString());
            Text("Q2", Math.Round(q2).ToString());
            Text("Q3", Math.Round(q3).ToString());
            Text("Q4", Math.Round(q4) + " open");
            Text("QT", qt.ToString("0.0") + " m");
        }

        private static void Span(Stroke s, double p, double from, double to)
        {
            // Maps p linearly from [from, to] onto [0, 1] and clamps it, so the stroke is empty
            // below from and full above to.
            s.Target = Math.Max(0, Math.Min(1, (p - from) / (to - from)));
        }

        /// <summary>
        /// Pops are all-or-nothing targets; how they move toward them is left to their own Step.
        /// </summary>
        private static void Land(Pop p, bool on) { p.Target = on ? 1 : 0; }

        private void Pen()
        {
            var pen = Find<Ellipse>("Pen");

            // At the end of whatever is being drawn.
            Stroke drawing = null;
            // Whatever is checked last wins, so the dimension beats runs, runs beat walls, and
            // among equals the later one in the list wins; dashed runs never carry the pen.
            foreach (var w in walls) if (Live(w)) drawing = w;
            foreach (var r in runs) if (!r.Dashed && Live(r)) drawing = r;
            if (Live(dim)) drawing = dim;

            // Eases 20% per frame rather than by dt, so the fade speed depends on the frame rate.
            pen.Opacity += ((drawing != null ? 1 : 0) - pen.Opacity) * 0.2;
            if (drawing == null) return;

            var at = drawing.Head();
            Canvas.SetLeft(pen, at.X - pen.Width / 2);
            Canvas.SetTop(pen, at.Y - pen.Height / 2);
        }

        // ---- the bar -----------------------------------------------------------

        private void Progress(double p)
        {
            var track = Find<Grid>("Track");
            double width = track.ActualWidth * p;
            Find<Border>("Fill").Width = Math.Max(0, width);

            // Floored, not rounded, so "100%" only shows once p is exactly 1; for example 0.457
            // shows 45%.
            int pct = (int)Math.Floor(p * 100);
            Text("Percent", pct + "%");
            // The label follows p alone: below 0.9 copying, up to 1 shortcuts, then Done.
            Text("Status", p < 0.9 ? "Copying files" : (p < 1 ? "Adding shortcuts" : "Done"));

            Find<TaskbarItemInfo>("Taskbar").ProgressValue = p;
        }

        // ---- copy and buttons --------------------------------------------------

        private void Eyebrow(string s) { Text("Eyebrow", s); }

        /// <summary>
        /// Missing blocks are skipped, and the text is only assigned when it changes, since Takeoff
        /// and Progress call this every frame.
        /// </summary>
        private void Text(string name, string s)
        {
            var t = Find<TextBlock>(name);
            if (t != null && t.Text != s) t.Text = s;
        }

        /// <summary>
        /// Exactly one of the five panels is visible; an unknown name collapses all of them.
        /// </summary>
        private void Actions(string show)
        {
            foreach (var n in new[] { "WelcomeActions", "RunningActions", "ProgressPanel", "DoneActions", "ErrorActions" })
                Find<FrameworkElement>(n).Visibility = (n == show) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Fades and lifts the copy out over 150 ms, applies change only when that finishes, then
        /// brings it back in over 320 to 380 ms.
        /// </summary>
        private void Swap(bool animate, Action change)
        {
            var copy = Find<StackPanel>("Copy");
            var shift = Find<TranslateTransform>("CopyShift");

            // Without animation the opacity and offset are left as they are, so this path only
            // suits a copy panel that is already visible.
            if (!animate)
            {
                change();
                return;
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
            // The change runs inside Completed, so the new text never shows at full opacity before
            // the fade-in starts.
            fadeOut.Completed += (s, e) =>
            {
                change();
                copy.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320))
                { EasingFunction = ease });
                shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(380))
                { EasingFunction = ease });
            };
            copy.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -6, TimeSpan.FromMilliseconds(150)));

            // The new buttons come in on their own beat, after the words have.
            foreach (var n in new[] { "WelcomeActions", "RunningActions", "ProgressPanel", "DoneActions", "ErrorActions" })
            {
                // All five panels are restarted from 0 after a 170 ms delay, including the
                // collapsed ones.
                var p = Find<FrameworkElement>(n);
                p.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420))
                {
                    BeginTime = TimeSpan.FromMilliseconds(170),
                    EasingFunction = ease
                });
            }
        }

        // ---- the app, as the installer told us about it ------------------------

        private bool AppRunning()
        {
            // Demo mode never asks the user to close the app.
            if (o.Demo) return false;
            try
            {
                var name = System.IO.Path.GetFileNameWithoutExtension(o.Exe);
                // Only processes in this user's session count, so the same app running in another
                // session does not block the install.
                int session = Process.GetCurrentProcess().SessionId;
                foreach (var p in Process.GetProcessesByName(name))
                    if (p.SessionId == session) return true;
            }
            catch { }
            return false;
        }

        private void Tell(string what)
        {
            // With no state path there is no channel to the installer and commands are dropped.
            if (o.State == null) return;
            try { File.WriteAllText(o.State + ".ui", what); } catch { }
            Program.Trace(o, "told installer: " + what);
        }

        private string Heard()
        {
            // A missing file or a read error both return null, which CheckInstaller treats as no
            // reply yet.
            if (o.State == null) return null;
            try
            {
                // Replies come back in a different file from the one Tell writes, so the two sides
                // never write the same file.
                var p = o.State + ".nsis";
                return File.Exists(p) ? File.ReadAllText(p) : null;
            }
            catch { return null; }
        }

        private void Leave()
        {
            // Same as the close box during an install: the window is minimised rather than closed.
            if (phase == Phase.Installing) { Window.WindowState = WindowState.Minimized; return; }
            Window.Close();
        }

        private void Open()
        {
            if (!o.Demo)
            {
                // Prefers the path from the installer's reply when that file exists, otherwise
                // o.Exe under o.Dir.
                var exe = !string.IsNullOrEmpty(launchPath) && File.Exists(launchPath)
                    ? launchPath
                    : System.IO.Path.Combine(o.Dir ?? "", o.Exe);
                try
                {
                    // A failure to launch is only passed to Program.Trace; the window still fades
                    // and closes.
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = o.Dir ?? "" });
                }
                catch (Exception ex) { Program.Trace(o, "open failed: " + ex.Message); }
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease };
            // The window closes once the 240 ms fade-out finishes, in demo mode as well.
            fade.Completed += (s, e) => Window.Close();
            Find<Grid>("Root").BeginAnimation(UIElement.OpacityProperty, fade);
            Find<ScaleTransform>("RootScale").BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(1, 0.98, TimeSpan.FromMilliseconds(240)));
            Find<ScaleTransform>("RootScale").BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(1, 0.98, TimeSpan.FromMilliseconds(240)));
        }
    }
}
