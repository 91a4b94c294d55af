/*
 * Checks two classes against the Machine fixture. One test checks that Log writes a header and
 * then one line per Write call. The others check that SDAInstallation.Uninstall reports the
 * outcome of the uninstaller script that Install_download_assistant puts in place.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace RuntimeRemover.Tests
{
    public class LogTests : Machine
    {
        [Fact]
        public void Writes_the_header_then_one_line_per_event()
        {
            using (Tempfolder tempfolder = new Tempfolder("test.log", Path.Combine(Root, "test.zip")))
            {
                Log log = new Log(tempfolder, "test.log");
                log.Write("first event");
                log.Write("second event");

                string[] lines = File.ReadAllLines(Path.Combine(tempfolder.Folder, "test.log"));
                // The title must be the very first line; the other header lines are only required
                // to appear somewhere.
                Assert.Equal("RuntimeRemover log", lines[0]);
                Assert.Contains("Version: " + typeof(Log).Assembly.GetName().Version, lines);
                Assert.Contains(lines, line => line.StartsWith("Timestamp: "));
                Assert.Contains("----------------------", lines);
                Assert.DoesNotContain(lines, line => line.EndsWith("r"));
                Assert.Contains("MachineName: " + System.Environment.MachineName, lines);
                // The two events must be the last two lines, in the order written, so nothing may
                // follow them.
                Assert.Equal(new[] { "first event", "second event" }, lines.Skip(lines.Length - 2));
            }
        }
    }

    public class SDAInstallationTests : Machine
    {
        [Fact]
        public void A_failing_uninstaller_gives_false_and_no_success_message()
        {
            // The uninstaller script exits with code 3, which counts as a failure.
            string folder = Install_download_assistant("1.0", "#!/bin/sh\nexit 3\n");
            SDAInstallation sda = new SDAInstallation();
            var messages = new System.Collections.Generic.List<string>();
            sda.NewMsiMessage += messages.Add;

            Assert.False(sda.Uninstall());
            // Only the starting message is sent, and the install folder is left in place.
            Assert.Equal(new[] { ". uninstall Download Assistant" }, messages);
            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public async System.Threading.Tasks.Task An_uninstaller_that_fills_its_error_pipe_still_finishes()
        {
            // 200000 bytes on stderr is more than a default pipe buffer holds, so the script can
            // reach exit 0 only if Uninstall keeps reading its error stream.
            Install_download_assistant("1.0", "#!/bin/sh\nhead -c 200000 /dev/zero >&2\nexit 0\n");
            SDAInstallation sda = new SDAInstallation();
            sda.NewMsiMessage += message => { };

            var uninstall = System.Threading.Tasks.Task.Run(() => sda.Uninstall());
            // WhenAny gives back the uninstall task only if it ends within 60 seconds, so a hang
            // fails the test instead of stalling it.
            Assert.Same(uninstall, await System.Threading.Tasks.Task.WhenAny(uninstall, System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(60))));
            Assert.True(await uninstall);
        }
    }
}
