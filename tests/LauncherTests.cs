using System.IO;
using Xunit;

namespace Planet9.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void StartsPlanet9WithItsArgumentsAndWaitsForIt()
        {
            using (var c = new Case())
            {
                c.Install();
                var run = c.Start("Planet9Launcher.exe", "--launcher");
                // Application End is the launcher's last line, so everything before it is already
                // in Text.
                Assert.True(run.WaitFor("Application End"), run.Text);
                var text = run.Text;
                Assert.Contains("Option 'launcher' is unknown", text);
                Assert.Contains("PLANET9 started with: --launcher", text);
                // PLANET9 ends first, then the launcher reports its exit, then the launcher ends.
                Assert.True(text.IndexOf("PLANET9 closes") < text.IndexOf("PLANET9 has exited"), text);
                Assert.True(text.IndexOf("PLANET9 has exited") < text.IndexOf("Application End"), text);
            }
        }

        [Fact]
        public void WhilePlanet9RunsStartsItAgainWithoutWaiting()
        {
            using (var c = new Case())
            {
                c.Install();
                var first = c.Start("Planet9Launcher.exe", "one");
                // The second launcher has to find this PLANET9 already running.
                Assert.True(first.WaitFor("PLANET9 started with: one"), first.Text);
                var second = c.Start("Planet9Launcher.exe", "two");
                // PLANET9 stays open 5 seconds: a launcher that waited for it would not end in 4.
                Assert.True(second.Process.WaitForExit(4000), second.Text);
                // Output is read asynchronously and can arrive after exit, so this polls instead
                // of reading Text once.
                Assert.True(second.WaitFor("PLANET9 started with: two"), second.Text);
                Assert.Contains("Is P9_Launcher running? True", second.Text);
                Assert.Contains("Planet9 already running", second.Text);
                // The second PLANET9 runs alongside the first; it does not replace it.
                Assert.Equal(2, c.Started("PLANET9").Count);
            }
        }

        [Fact]
        public void UpdateEndsRunningCopiesSwapsInTheDownloadAndStartsIt()
        {
            using (var c = new Case())
            {
                c.Install();
                var running = c.Start(Path.Combine(c.P9, "current", "PLANET9.exe"));
                var helper = c.Start("Planet9Helper.exe");
                c.LayDownload("2.3.1");
                // An empty "old" folder must also be gone afterwards.
                Directory.CreateDirectory(Path.Combine(c.P9, "old"));
                // The size is read before the update moves the file.
                var size = new FileInfo(Path.Combine(c.P9, "2.3.1", "PLANET9.exe")).Length;

                var run = c.Start("Planet9Launcher.exe", "-u");
                Assert.True(run.WaitFor("PLANET9 started with: -u"), run.Text);
                Assert.True(running.Process.WaitForExit(1000) && helper.Process.WaitForExit(1000), running.Text + helper.Text);
                // The running copy is ended from outside, so its own close message never appears.
                Assert.DoesNotContain("PLANET9 closes", running.Text);
                // The registry is read once the launcher has ended.
                Assert.True(run.WaitFor("Application End") && run.Process.WaitForExit(5000), run.Text);
                Assert.Equal(new[] { Path.Combine(c.P9, "current") }, Directory.GetDirectories(c.P9));
                Assert.True(File.Exists(Path.Combine(c.P9, "current", "PLANET9.exe")));
                var registry = c.Registry();
                Assert.Contains(">2.3.1<", registry);
                // The size is in whole KiB, e.g. 5000 bytes is stored as ">4<".
                Assert.Contains(">" + size / 1024 + "<", registry);
            }
        }

        [Fact]
        public void NothingStartsWithoutAnInstallOrItsExe()
        {
            using (var c = new Case())
            {
                var run = c.Start("Planet9Launcher.exe");
                Assert.True(run.WaitFor("Application End"), run.Text);
                c.Install();
                File.Delete(Path.Combine(c.P9, "current", "PLANET9.exe"));
                run = c.Start("Planet9Launcher.exe");
                Assert.True(run.WaitFor("Application End"), run.Text);
                // Neither the run without an install nor the run without the exe starts PLANET9.
                Assert.Empty(c.Started("PLANET9"));
            }
        }

        [Fact]
        public void AnUnfinishedUpdateIsFinishedWithTheHighestVersionNamedFolder()
        {
            using (var c = new Case())
            {
                c.Install();
                // An earlier update deleted the installed folder and did not move the download in.
                Directory.Delete(Path.Combine(c.P9, "current"), true);
                // "10.0" must win although "9.0" sorts higher as text, and "notes" is not a
                // version at all.
                foreach (var folder in new[] { "10.0", "9.0", "notes" })
                    c.LayDownload(folder);

                var run = c.Start("Planet9Launcher.exe");
                Assert.True(run.WaitFor("PLANET9 started with: -u"), run.Text);
                Assert.Contains(Path.Combine(c.P9, "10.0"), run.Text);
                Assert.True(run.WaitFor("Application End") && run.Process.WaitForExit(5000), run.Text);
                Assert.Contains(">10.0<", c.Registry());
                // The other download folders are removed once the highest one is moved into
                // current.
                Assert.Equal(new[] { Path.Combine(c.P9, "current") }, Directory.GetDirectories(c.P9));
            }
        }
    }
}
