using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The programs kill and count each other by name, so no two cases may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Planet9.Tests
{
    /// <summary>
    /// One test case: a folder that is its HOME and holds its registry (MONO_REGISTRY_PATH) and its
    /// install; the packed programs of bin/ run as processes, and Dispose ends every one of them
    /// that started during the case, by its id.
    /// </summary>
    class Case : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string Bin = Path.Combine(Root, "bin");
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "p9case-" + Guid.NewGuid().ToString("N"));
        public string P9 => Path.Combine(Dir, "p9");
        readonly HashSet<int> before = new HashSet<int>(Process.GetProcesses().Select(p => p.Id));

        public Case()
        {
            Directory.CreateDirectory(Dir);
        }

        public Run Start(string file, string args = "")
        {
            var info = new ProcessStartInfo(Path.Combine(Bin, file), args)
            {
                WorkingDirectory = Bin,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["HOME"] = Dir;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            return new Run(Process.Start(info));
        }

        /// <summary>The installer stand-in: P9/current/PLANET9.exe and the Uninstall key.</summary>
        public void Install()
        {
            var run = Start(Path.Combine(Root, "stubs", "install-planet9.sh"), "\"" + P9 + "\"");
            Assert.True(run.Process.WaitForExit(60000) && run.Process.ExitCode == 0, run.Text);
        }

        public void LayDownload(string version)
        {
            Directory.CreateDirectory(Path.Combine(P9, version));
            File.Copy(Path.Combine(Bin, "PLANET9.exe"), Path.Combine(P9, version, "PLANET9.exe"));
        }

        /// <summary>The values of the case's registry, as Mono keeps them.</summary>
        public string Registry()
        {
            var reg = Path.Combine(Dir, "registry");
            return string.Concat(Directory.GetFiles(reg, "values.xml", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        public List<Process> Started(string name)
        {
            return Process.GetProcessesByName(name).Where(p => !before.Contains(p.Id)).ToList();
        }

        public void Dispose()
        {
            foreach (var name in new[] { "PLANET9", "Planet9Launcher", "Planet9Helper" })
                foreach (var p in Started(name))
                    try { p.Kill(); } catch (InvalidOperationException) { }
            Thread.Sleep(500);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>A started process with its output and error gathered as they come.</summary>
    class Run
    {
        public readonly Process Process;
        readonly StringBuilder output = new StringBuilder();

        public Run(Process process)
        {
            Process = process;
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Text { get { lock (output) return output.ToString(); } }

        public bool WaitFor(string text, int seconds = 30)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
                if (Text.Contains(text)) return true;
            return false;
        }
    }
}
