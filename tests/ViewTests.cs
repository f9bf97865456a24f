/*
 * Reads the resources embedded in the setup assembly and checks the XAML window and PNG icon found
 * there. The view is loaded as plain XML with LINQ to XML and indexed by x:Name. The test checks
 * that every expected name is present and is the right element type. It also checks a few
 * structural rules: the ScaleTransform on the D pops, and that the pen shares a Canvas with the
 * paths.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AlviRel.Setup.Tests {
    public class ViewTests {
        /// <summary>
        /// x:Name lives in this XAML language namespace. An element named only through a plain Name
        /// attribute is not picked up.
        /// </summary>
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// The lookup uses the exact manifest name on the assembly that holds Program. It returns
        /// null when no resource matches, and the NotNull asserts catch that.
        /// </summary>
        private static Stream Resource(string name) {
            return typeof(Program).Assembly.GetManifestResourceStream(name);
        }

        [Fact]
        public void TheAssemblyCarriesTheViewAndTheIcon() {
            using (Stream view = Resource("SetupWindow.xaml")) {
                Assert.NotNull(view);
                Assert.Equal("Window", XDocument.Load(view).Root.Name.LocalName);
            }
            using (Stream icon = Resource("icon.png")) {
                Assert.NotNull(icon);
                // A PNG file starts with the byte 0x89 followed by the ASCII letters PNG, so four
                // bytes are enough to tell it is an image.
                byte[] head = new byte[4];
                icon.Read(head, 0, 4);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head);
            }
        }

        [Fact]
        public void EveryNameTheWindowFindsHasTheTypeItIsCastTo() {
            // Maps each x:Name to the local element name it must have. The numbered series are
            // added by the loops below.
            Dictionary<string, string> wanted = new Dictionary<string, string> {
                { "Taskbar", "TaskbarItemInfo" }, { "Root", "Grid" }, { "RootScale", "ScaleTransform" },
                { "RootShift", "TranslateTransform" }, { "Glow", "Rectangle" }, { "Card", "Grid" },
                { "GridLines", "Rectangle" }, { "Dim", "Path" }, { "DimTicks", "Path" }, { "DimLabel", "Border" },
                { "Callout", "Border" }, { "Pen", "Ellipse" }, { "Copy", "StackPanel" },
                { "CopyShift", "TranslateTransform" }, { "Track", "Grid" }, { "Fill", "Border" },
                { "SheenShift", "TranslateTransform" }
            };
            foreach (string n in new[] { "MinButton", "CloseButton", "InstallButton", "CloseAppButton", "NotNowButton",
                                         "OpenButton", "DoneCloseButton", "ErrorCloseButton" }) {
                wanted.Add(n, "Button");
            }
            foreach (string n in new[] { "Q1", "Q2", "Q3", "Q4", "QT", "Eyebrow", "Headline", "Lead", "FinePrint",
                                         "Percent", "Status" }) {
                wanted.Add(n, "TextBlock");
            }
            // Adds W1 to W9 and R1 to R5 as Path elements, and Chip1 to Chip4 as Border elements.
            for (int i = 1; i <= 9; i++) {
                wanted.Add("W" + i, "Path");
            }
            for (int i = 1; i <= 5; i++) {
                wanted.Add("R" + i, "Path");
            }
            for (int i = 1; i <= 4; i++) {
                wanted.Add("Chip" + i, "Border");
            }
            Dictionary<string, XElement> named;
            using (Stream view = Resource("SetupWindow.xaml")) {
                // ToDictionary throws on a repeated key, so a duplicate x:Name also fails this
                // test.
                named = XDocument.Load(view).Descendants().Where(e => e.Attribute(X + "Name") != null)
                    .ToDictionary(e => (string)e.Attribute(X + "Name"));
            }
            foreach (KeyValuePair<string, string> pair in wanted) {
                Assert.True(named.ContainsKey(pair.Key), pair.Key + " is missing");
                // Both sides carry the name, so a failure message shows which element has the
                // wrong type.
                Assert.Equal(pair.Key + ":" + pair.Value, pair.Key + ":" + named[pair.Key].Name.LocalName);
            }
            // These names only have to exist, and any element type is accepted.
            foreach (string n in new[] { "Paper", "Fold", "Tags", "WelcomeActions", "RunningActions", "ProgressPanel",
                                         "DoneActions", "ErrorActions" }) {
                Assert.True(named.ContainsKey(n), n + " is missing");
            }
            // The pops cast their RenderTransform to a ScaleTransform, and the pen moves in the paths' canvas.
            for (int i = 1; i <= 4; i++) {
                XElement pop = named["D" + i];
                // Single throws unless there is exactly one RenderTransform property element with
                // exactly one child. That child must be a ScaleTransform.
                Assert.Equal("ScaleTransform", pop.Elements().Single(e => e.Name.LocalName.EndsWith(".RenderTransform"))
                    .Elements().Single().Name.LocalName);
            }
            // Pen and W1 must be siblings in the same Canvas, so they share its coordinates.
            Assert.Same(named["W1"].Parent, named["Pen"].Parent);
            Assert.Equal("Canvas", named["Pen"].Parent.Name.LocalName);
        }
    }
}
