using System.IO;
using System.Linq;
using Xunit;

namespace Planet9.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Under .local/share in HOME, since Case removes XDG_DATA_HOME.
        /// </summary>
        static string TaskFile(Case c) => Path.Combine(c.Dir, ".local", "share", "TaskScheduler", "Planet9Helper");

        static void Settings(Case c, string json)
        {
            Directory.CreateDirectory(Path.Combine(c.Dir, ".config", "Planet9"));
            File.WriteAllText(Path.Combine(c.Dir, ".config", "Planet9", "Settings.json"), json);
        }

        /// <summary>
        /// /proc cmdline separates arguments with NUL and ends with one, so the result always ends
        /// with a space. This only works on Linux.
        /// </summary>
        static string CommandLine(System.Diagnostics.Process p) => File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace('\0', ' ');

        [Fact]
        public void APlainStartShowsTheWindowAndKeepsRunning()
        {
            using (var c = new Case())
            {
                var run = c.Start("Planet9Helper.exe");
                // Still running after 5 s is what counts as staying open.
                Assert.False(run.Process.WaitForExit(5000), run.Text);
            }
        }

        [Fact]
        public void AutoLaunchStartsTheLauncherAfterTenSecondsOnlyWhenSet()
        {
            using (var on = new Case())
            using (var off = new Case())
            using (var none = new Case())
            {
                on.Install();
                off.Install();
                Settings(on, "{\"autoLaunch\": true}");
                Settings(off, "{\"autoLaunch\": false}");
                // The third case has neither an install nor a settings file.
                var runs = new[] { on, off, none }.Select(c => c.Start("Planet9Helper.exe", "-checkAutoLaunch")).ToArray();
                // Nothing may happen in the first 8 s, which brackets the ten-second delay
                // together with the next wait.
                Assert.False(runs[0].WaitFor("Is P9_Launcher running?", 8), runs[0].Text);
                Assert.True(runs[0].WaitFor("PLANET9 started with: --launcher"), runs[0].Text);
                // The launcher's and PLANET9's lines show up in the helper's own output.
                Assert.Contains("Option 'launcher' is unknown", runs[0].Text);
                // More than ten seconds have already passed for these two runs, so short waits are
                // enough.
                Assert.False(runs[1].WaitFor("Is P9_Launcher running?", 2) || runs[2].WaitFor("Is P9_Launcher running?", 1));
            }
        }

        [Fact]
        public void RegSavesTheLogonTask()
        {
            using (var c = new Case())
            {
                Assert.True(c.Start("Planet9Helper.exe", "-reg").Process.WaitForExit(10000));
                // The lines are compared in order. The Action path is the helper's full path in
                // bin/.
                Assert.Equal(new[] {
                    "Name=Planet9Helper",
                    "Author=Alririo",
                    "Trigger=LogonTrigger",
                    "Action=" + Path.Combine(Case.Bin, "Planet9Helper.exe") + " -startHelper -checkAutoLaunch",
                    "DisallowStartIfOnBatteries=False",
                    "StopIfGoingOnBatteries=False" }, File.ReadAllLines(TaskFile(c)));
            }
        }

        [Fact]
        public void UnregDeletesTheTaskAndShowsTheErrorWhenThereIsNone()
        {
            using (var c = new Case())
            {
                Assert.True(c.Start("Planet9Helper.exe", "-reg").Process.WaitForExit(10000));
                Assert.True(c.Start("Planet9Helper.exe", "-unreg").Process.WaitForExit(10000));
                Assert.False(File.Exists(TaskFile(c)));
                // The message box stays open, so this copy does not end by itself.
                Assert.False(c.Start("Planet9Helper.exe", "-unreg").Process.WaitForExit(5000));
            }
        }

        [Fact]
        public void CloseAllEndsTheOtherCopies()
        {
            using (var c = new Case())
            {
                var copies = new[] { c.Start("Planet9Helper.exe"), c.Start("Planet9Helper.exe") };
                Assert.False(copies[1].Process.WaitForExit(3000));
                Assert.True(c.Start("Planet9Helper.exe", "-closeAll").Process.WaitForExit(10000));
                // Both copies must end within 3 s after -closeAll has itself exited.
                Assert.True(copies.All(r => r.Process.WaitForExit(3000)));
            }
        }

        [Fact]
        public void StartHelperStartsANewCopyPassingOnlyCheckAutoLaunch()
        {
            // The second set puts an unknown flag first. -startHelper must be found anywhere, and
            // the unknown flag must not be passed on.
            foreach (var args in new[] { "-startHelper -checkAutoLaunch", "-x -startHelper" })
                using (var c = new Case())
                {
                    var run = c.Start("Planet9Helper.exe", args);
                    Assert.True(run.Process.WaitForExit(10000));
                    // The starting copy has exited, so the only helper left from this case is the
                    // one it started.
                    var copy = c.Started("Planet9Helper").Single();
                    // The trailing space comes from the cmdline's final NUL.
                    var expected = Path.Combine(Case.Bin, "Planet9Helper.exe ") + (args.Contains("-checkAutoLaunch") ? "-checkAutoLaunch " : "");
                    Assert.Equal(expected, CommandLine(copy));
                }
        }
    }
}
