/*
 * Parses the command line into an Options object, builds a WPF application that shuts down when
 * its main window closes, and runs a SetupWindow made from those options. It returns exit code 2
 * if the window cannot be built. Trace appends timestamped lines to a log file and ignores any
 * write failure. Stroke and Pop are per-frame animators: a caller sets Target and calls Step with
 * the elapsed seconds. Stroke reveals a path along its length, and Pop drives an element's scale
 * with a damped spring.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace AlviRel.Setup {
    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            Options options = Options.Parse(args);
            Application app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Unhandled dispatcher exceptions are logged and marked handled, so the UI loop keeps
            // running instead of ending the process.
            app.DispatcherUnhandledException += (object sender, DispatcherUnhandledExceptionEventArgs e) => {
                Trace(options, "unhandled: " + e.Exception);
                e.Handled = true;
            };
            SetupWindow window;
            try {
                window = new SetupWindow(options);
            } catch (Exception ex) {
                Trace(options, "could not build the window: " + ex);
                return 2;
            }
            // Run blocks until the main window closes and returns the application's exit code.
            return app.Run(window.Window);
        }

        public static void Trace(Options o, string msg) {
            // When --state is given the log sits beside it with ".log" appended, so "run" becomes
            // "run.log"; otherwise a fixed file in the temp folder is used.
            string logPath = o.State != null
                ? o.State + ".log"
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CaldaLin.log");
            // Write failures are swallowed so that tracing can never throw into its callers.
            try {
                File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss.fff ") + msg + Environment.NewLine);
            } catch {
            }
        }
    }

    public class Options {
        public string State;
        public int Pid;
        public string Dir;
        public string Exe = "AlviRelPDF.exe";
        public string Product = "AlviRel PDF";
        public string Version = "";
        public long SizeKb;
        public bool Update;
        public bool Demo;
        public bool Autoplay;

        public static Options Parse(string[] args) {
            Options options = new Options();
            for (int i = 0; i < args.Length; i++) {
                string arg = args[i];
                // When a value flag is the last argument, next is "" and the i++ in its case ends
                // the loop. Unrecognised arguments are skipped silently.
                string next = i + 1 < args.Length ? args[i + 1] : "";
                switch (arg) {
                case "--state":
                    options.State = next;
                    i++;
                    break;
                case "--pid":
                    // On unparsable input TryParse leaves Pid at 0; --size behaves the same way
                    // for SizeKb.
                    int.TryParse(next, out options.Pid);
                    i++;
                    break;
                case "--dir":
                    options.Dir = next;
                    i++;
                    break;
                case "--exe":
                    options.Exe = next;
                    i++;
                    break;
                case "--product":
                    options.Product = next;
                    i++;
                    break;
                case "--version":
                    options.Version = next;
                    i++;
                    break;
                case "--size":
                    long.TryParse(next, out options.SizeKb);
                    i++;
                    break;
                case "--update":
                    options.Update = true;
                    break;
                case "--demo":
                    options.Demo = true;
                    break;
                case "--autoplay":
                    options.Autoplay = true;
                    break;
                }
            }
            // Demo mode without a size, or with a size of 0, falls back to 300000 KB.
            if (options.Demo && options.SizeKb == 0L) {
                options.SizeKb = 300000L;
            }
            return options;
        }
    }

    // A path drawn progressively along its length.
    internal class Stroke {
        public Shape Shape;
        public double Length;
        /// <summary>
        /// Fraction of the path currently drawn, normally 0 to 1; Step eases it toward Target.
        /// </summary>
        public double Value;
        public double Target;
        public double Speed;
        public PathGeometry Flat;
        public bool Dashed;

        /// <summary>
        /// Length adds up the straight distances of the flattened geometry's line and polyline
        /// segments, plus the closing edge of each closed figure.
        /// </summary>
        public Stroke(System.Windows.Shapes.Path path, double speed) {
            Shape = path;
            Speed = speed;
            Dashed = path.StrokeDashArray != null && path.StrokeDashArray.Count > 0;
            Flat = path.Data.GetFlattenedPathGeometry();
            Length = 0d;
            foreach (PathFigure figure in Flat.Figures) {
                Point last = figure.StartPoint;
                foreach (PathSegment segment in figure.Segments) {
                    PolyLineSegment poly = segment as PolyLineSegment;
                    LineSegment line = segment as LineSegment;
                    if (poly != null) {
                        foreach (Point point in poly.Points) {
                            Length += (point - last).Length;
                            last = point;
                        }
                    } else if (line != null) {
                        Length += (line.Point - last).Length;
                        last = line.Point;
                    }
                }
                if (figure.IsClosed) {
                    Length += (figure.StartPoint - last).Length;
                }
            }
            Apply();
        }

        public void Step(double dt) {
            // Exponential easing that does not depend on frame rate. For example, Speed 4 and dt
            // 0.25 give k ≈ 0.63, so Value covers about 63% of the remaining gap this frame.
            double k = 1d - Math.Exp(-Speed * dt);
            Value += (Target - Value) * k;
            // Snapping to the target ends the otherwise endless approach.
            if (Math.Abs(Target - Value) < 0.0005) {
                Value = Target;
            }
            Apply();
        }

        private void Apply() {
            // Near zero the shape is hidden. Dashed paths keep their own dash pattern and fade in
            // through opacity; solid paths stay opaque and are revealed through the dash trick
            // below.
            Shape.Opacity = Value <= 0.001 ? 0d : Dashed ? Value : 1d;
            if (Dashed) {
                return;
            }
            double thickness = Shape.StrokeThickness;
            // Dash lengths are in units of stroke thickness, so Length / thickness spans the whole
            // path and +2 adds a margin. For example, Length 100 and thickness 2 give dash 52. An
            // offset of 52 at Value 0 shows only gap; an offset of 0 at Value 1 shows the full
            // dash.
            double dash = Length / thickness + 2d;
            Shape.StrokeDashArray = new DoubleCollection(new double[] { dash, dash });
            Shape.StrokeDashOffset = dash * (1d - Value);
        }

        public Point Head() {
            Point point, tangent;
            // Returns the point at the drawn fraction, clamped to [0, 1], which is the current
            // drawing front.
            Flat.GetPointAtFractionLength(Math.Max(0d, Math.Min(1d, Value)), out point, out tangent);
            return point;
        }
    }

    // An element that springs to its target scale.
    internal class Pop {
        public FrameworkElement El;
        public double X;
        public double V;
        public double Target;

        public Pop(FrameworkElement element) {
            El = element;
        }

        public void Step(double dt) {
            // A spring with stiffness 260 and damping 15, which gives a damping ratio of about
            // 0.47, so the scale overshoots before settling. Velocity is updated before position.
            double accel = (Target - X) * 260d - V * 15d;
            V += accel * dt;
            X += V * dt;
            if (Math.Abs(Target - X) < 0.001 && Math.Abs(V) < 0.01) {
                X = Target;
                V = 0d;
            }
            // The element's RenderTransform must already be a ScaleTransform, otherwise the cast
            // throws.
            ScaleTransform scale = (ScaleTransform)El.RenderTransform;
            // Negative values during overshoot are clamped to zero scale.
            scale.ScaleX = scale.ScaleY = Math.Max(0d, X);
        }
    }
}
