/*
 * Starts the PLANET9 program, first replacing its install folder with a downloaded build when
 * asked to with -u or when a downloaded PLANET9.exe exists but the installed one does not. The
 * update kills running PLANET9 and Planet9Helper processes, deletes the install folder and moves
 * the newest version-named sibling folder into its place. It then writes the new version and size
 * to the registry and deletes the other sibling folders. Argument parsing sets the static
 * afterUpdated flag before the rest of Main reads it. NotifyOnProcessExits stores the task that
 * Main waits on, so the launcher stays alive until PLANET9 exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using System.IO.Compression;


namespace Planet9Launcher
{
    /// <summary>
    /// Command-line options read by the CommandLine parser in Main.
    /// </summary>
    public class Options
    {
        /// <summary>
        /// Set by passing -u or --updated; the launcher also adds -u itself when it finds a
        /// downloaded build that is not yet installed.
        /// </summary>
        [Option('u', "updated", Required = false, HelpText = "Start after updated")]
        public bool Updated { get; set; }

    }


    class Program
    {
        /// <summary>
        /// Every call on this object reads the registry and the disk again, so paths reflect the
        /// state at the moment of the call.
        /// </summary>
        static RegistryHandler registryHandler = new RegistryHandler();
        /// <summary>
        /// Set by CheckArgs during parsing or by the automatic check in Main; it decides whether
        /// the update step runs.
        /// </summary>
        static bool afterUpdated = false;
        /// <summary>
        /// Stays null unless PLANET9.exe was started and is being watched, and Main only waits when
        /// it is set.
        /// </summary>
        static Task waitProcTask = null;
        static Process waitProc = null;

        static void Main(string[] args)
        {
            // CheckArgs runs only when parsing succeeds; otherwise afterUpdated keeps its false
            // value.
            Parser.Default.ParseArguments<Options>(args)
                .WithParsed(CheckArgs);

            // The launcher counts itself, so more than one process with its own file name means
            // another copy is running; the result is only printed.
            bool exist = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count()>1;
            Console.WriteLine("Is P9_Launcher running? {0}", exist);

            List <String> lstArgs = args.ToList();
            // If the registry lookup fails, both paths are empty strings and File.Exists returns
            // false, so no update is forced.
            if (!afterUpdated && File.Exists(registryHandler.GetPlanet9DownloadExePath()) && !File.Exists(registryHandler.GetPlanet9ExePath()))
            {
                // The added -u is forwarded to PLANET9.exe in the joined argument string below.
                lstArgs.Add("-u");
                afterUpdated = true;
            }


            if (afterUpdated)
            {
                // -u : after updated argument, rename and Launch
                KillAllPlanet9();
                KillAllPlanet9Helper();
                // Kill does not wait for the process to end, so this pause gives the killed
                // processes time to exit before their folder is deleted.
                Thread.Sleep(3000);

                Console.WriteLine(registryHandler.GetPlanet9DownloadLocation());
                Console.WriteLine(registryHandler.GetPlanet9DownloadExePath());
                if (File.Exists(registryHandler.GetPlanet9DownloadExePath()))
                {
                    string p9Path = registryHandler.GetPlanet9RootDirPath();
                    try
                    {
                       // The old installed folder is removed first because Directory.Move needs
                       // the destination not to exist.
                       // A folder that an unfinished update already removed is not deleted again.
                       if (Directory.Exists(p9Path)) Directory.Delete(p9Path, true);

                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Console.WriteLine("Error happened on deleting Current Folder: {0}", ex.Message);
                        // Returning here ends the launcher without starting PLANET9.
                        return;
                    }

                    try
                    {
                        // The download path is captured before the move, so its Parent still
                        // points to the folder that holds both the install and download folders.
                        DirectoryInfo srcDirInfo = new DirectoryInfo(registryHandler.GetPlanet9DownloadLocation());
                        string folderName = srcDirInfo.Name;
                        Directory.Move(registryHandler.GetPlanet9DownloadLocation(), registryHandler.GetPlanet9RootDirPath());
                        if (registryHandler.IsVersionFormat(folderName))
                        {
                            registryHandler.RenewAppVersion(folderName);
                        }
                        // DirSize counts bytes, and RenewAppSize converts them to kilobytes.
                        registryHandler.RenewAppSize(DirSize(new DirectoryInfo(registryHandler.GetPlanet9RootDirPath())));

                        // Every subfolder here except one named "current" (in any casing) is
                        // deleted, which includes the folder the install was just moved into
                        // unless that folder is named "current".
                        DirectoryInfo downDirInfo = new DirectoryInfo(srcDirInfo.Parent.FullName);
                        IEnumerable<DirectoryInfo> dirs =
                            from d in downDirInfo.GetDirectories()
                            where !String.Equals(d.Name, "current", StringComparison.OrdinalIgnoreCase)
                            select d;
                        foreach (DirectoryInfo dir in dirs)
                        {
                            try
                            {
                                Directory.Delete(dir.FullName, true);
                            }
                            catch (IOException ex)
                            {
                                // Only IOException is caught here; an access error falls to the
                                // outer handler, and either way the launcher returns without
                                // starting PLANET9.
                                Console.WriteLine("Error happened on deleting Current Folder: {0}", ex.Message);
                                return;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                    {
                        Console.WriteLine("Error happened on renaming Download Folder to Current: {0}", ex.Message);
                        return;
                    }

                }

            }

            // When PLANET9 is already running, another PLANET9.exe is started with the same
            // arguments and the launcher ends without waiting.
            if (IsP9Running()){
                Console.WriteLine("Planet9 already running");
                Console.WriteLine("Application End");
                Process.Start(registryHandler.GetPlanet9ExePath(), string.Join(" ", lstArgs));
            }
            else
            {
                Console.WriteLine("Laucher Application Start");

                string p9ExePath = registryHandler.GetPlanet9ExePath();
                if (File.Exists(p9ExePath))
                {
                    // The arguments are joined with single spaces, so PLANET9 receives the
                    // original arguments plus -u when it was added.
                    waitProc = Process.Start(p9ExePath, string.Join(" ", lstArgs));
                    NotifyOnProcessExits(waitProc, () => { Console.WriteLine("PLANET9 has exited"); });
                }
                // Wait covers the continuation too, so "PLANET9 has exited" is printed before
                // "Application End".
                if (waitProcTask != null) waitProcTask.Wait();

                Console.WriteLine("Application End");
            }
        }

        /// <summary>
        /// WaitForExit blocks a thread-pool thread until the process ends, and the action then runs
        /// as a continuation; each call replaces waitProcTask.
        /// </summary>
        public static void NotifyOnProcessExits(Process process, Action action)
        {
            waitProcTask = Task.Run(() => process.WaitForExit())
                    .ContinueWith(t => action());
        }

        /// <summary>
        /// Names are compared without case, so any casing of "planet9" matches. GetProcessesByName
        /// also passes over a process that exits while the names are read (Mono reads them late).
        /// </summary>
        public static  void KillAllPlanet9()
        {
            IEnumerable<Process> processes = Process.GetProcessesByName("PLANET9");

            foreach (Process p in processes)
            {
                p.Kill();
            }
        }

        public static void KillAllPlanet9Helper()
        {
            IEnumerable<Process> processes = Process.GetProcessesByName("Planet9Helper");

            foreach (Process p in processes)
            {
                p.Kill();
            }
        }

        /// <summary>
        /// Returns true as soon as at least one process named PLANET9 exists.
        /// </summary>
        public static bool IsP9Running()
        {
            IEnumerable<Process> processes = Process.GetProcessesByName("PLANET9");
            if (processes.Count() != 0)
            {
                return true;
            }
            return false;
        }

        static void CheckArgs(Options option)
        {
            afterUpdated = option.Updated;
            Console.WriteLine("Start After Updated: {0}", afterUpdated);

        }



        /// <summary>
        /// Sums file lengths recursively; for example, a 100-byte file plus a subfolder holding a
        /// 50-byte file gives 150.
        /// </summary>
        public static long DirSize(DirectoryInfo d)
        {
            long size = 0;
            // Add file sizes.
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                size += fi.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                size += DirSize(di);
            }
            return size;
        }
    }


}
