/*
 * Checks that Options.Parse turns the installer's command line into typed settings and fills in
 * defaults, and that Program.Trace writes its log lines to the right file. Flags are either
 * followed by a value or stand alone as switches. Parsing does not throw on bad input. Numbers
 * that fail to parse stay zero, unknown flags are skipped, and a value flag with nothing after it
 * reads as an empty string. Trace appends to a file next to the state path when one is given, and
 * otherwise to a shared log in the temp folder.
 */
using System.IO;
using Xunit;

namespace AlviRel.Setup.Tests {
    public class ProgramTests {
        [Fact]
        public void ReadsWhatTheInstallerPasses() {
            Options options = Options.Parse(new string[] {
                "--state", @"C:\Temp\ar-1", "--pid", "4242", "--dir", @"C:\Apps\AlviRel", "--size", "123456",
                "--version", "2.1", "--update", "--exe", "Viewer.exe", "--product", "Viewer"
            });
            Assert.Equal(@"C:\Temp\ar-1", options.State);
            Assert.Equal(4242, options.Pid);
            Assert.Equal(@"C:\Apps\AlviRel", options.Dir);
            Assert.Equal(123456L, options.SizeKb);
            Assert.Equal("2.1", options.Version);
            Assert.True(options.Update);
            Assert.Equal("Viewer.exe", options.Exe);
            Assert.Equal("Viewer", options.Product);
            Assert.False(options.Demo);
        }

        [Fact]
        public void BadNumbersLeaveZeroUnknownIsIgnoredAndAValueAtTheEndReadsEmpty() {
            // The unknown --colour does not swallow the --update that follows it, so Update is
            // still true. The trailing --dir has no value and becomes "", not null.
            Options options = Options.Parse(new string[] { "--pid", "x", "--size", "big", "--colour", "--update", "--dir" });
            Assert.Equal(0, options.Pid);
            Assert.Equal(0L, options.SizeKb);
            Assert.True(options.Update);
            Assert.Equal("", options.Dir);
            // Exe and Product were not passed here, so these are their fallback values.
            Assert.Equal("AlviRelPDF.exe", options.Exe);
            Assert.Equal("AlviRel PDF", options.Product);
        }

        [Fact]
        public void DemoShowsADefaultSizeUnlessOneIsGiven() {
            Options demo = Options.Parse(new string[] { "--demo", "--autoplay" });
            Assert.True(demo.Demo);
            Assert.True(demo.Autoplay);
            // A flag that is never passed leaves State null, unlike the valueless --dir above,
            // which gives an empty string.
            Assert.Null(demo.State);
            // With --demo and no --size, the size is 300000 KB. An explicit --size 5000 wins, and
            // without --demo the size stays 0.
            Assert.Equal(300000L, demo.SizeKb);
            Assert.Equal(5000L, Options.Parse(new string[] { "--demo", "--size", "5000" }).SizeKb);
            Assert.Equal(0L, Options.Parse(new string[0]).SizeKb);
        }

        [Fact]
        public void TraceWritesBesideTheStatePathOrElseToTheTempFolder() {
            // A random name keeps parallel or repeated runs from sharing a log. Trace writes to
            // this path plus ".log".
            string state = Path.Combine(Path.GetTempPath(), "caldalin-test-" + Path.GetRandomFileName());
            try {
                Program.Trace(Options.Parse(new string[] { "--state", state }), "told installer: install");
                Assert.Contains("told installer: install", File.ReadAllText(state + ".log"));
            } finally {
                // The finally block removes the log even when the assertion fails.
                File.Delete(state + ".log");
            }
            // The temp-folder log is shared and may already hold earlier lines, so a random line
            // plus Contains tells this call's output apart.
            string line = "no state " + Path.GetRandomFileName();
            Program.Trace(Options.Parse(new string[] { "--demo" }), line);
            Assert.Contains(line, File.ReadAllText(Path.Combine(Path.GetTempPath(), "CaldaLin.log")));
        }
    }
}
