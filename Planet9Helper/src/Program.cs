/*
 * A Windows helper that acts on its command-line switches. It can register or remove a logon task
 * in Task Scheduler, kill other copies of its own executable, or start a fresh copy of itself and
 * exit. With none of those switches it becomes a single resident instance guarded by a named
 * mutex. That instance may start Planet9Launcher.exe ten seconds after startup, and it serves a
 * named pipe on a separate thread until it shows its form. The delayed start and the pipe both go
 * through LaunchPlanet9.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace Planet9Helper
{
    static class Program
    {
        /// <summary>
        /// Used as the name of the pipe that ServerThread creates.
        /// </summary>
        private const string sSettingName = "Planet9";
        private const string sExeName = "Planet9Launcher";

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct TOKEN_ELEVATION
        {
            [MarshalAs(UnmanagedType.I4)]
            public uint TokenIsElevated;
        }


        static bool IsElevated()
        {
            IntPtr tokenHandle;
            if (Native.OpenProcessToken(Native.GetCurrentProcess(), Native.TOKEN_READ, out tokenHandle))
            {
                uint ReturnLength = 0;
                bool r = Native.GetTokenInformation(tokenHandle, Native.TOKEN_INFORMATION_CLASS.TokenElevation, IntPtr.Zero, ReturnLength, out ReturnLength);

                IntPtr TokenInformation = Marshal.AllocHGlobal((int)ReturnLength);
                r = Native.GetTokenInformation(tokenHandle, Native.TOKEN_INFORMATION_CLASS.TokenElevation, TokenInformation, ReturnLength, out ReturnLength);
                TOKEN_ELEVATION TokenInformationStruct = (TOKEN_ELEVATION)Marshal.PtrToStructure(TokenInformation, typeof(TOKEN_ELEVATION));
                Marshal.FreeHGlobal(TokenInformation);

                Native.CloseHandle(tokenHandle);

                return TokenInformationStruct.TokenIsElevated != 0;
            }
            return false;
        }

        /// <summary>
        /// The current process is excluded by Id. Reading MainModule of a process that belongs to
        /// another user or runs with higher rights throws, and the empty catch skips that process
        /// so the loop continues.
        /// </summary>
        private static void CloseAll()
        {
            var currentProcess = Process.GetCurrentProcess();
            var exePath = currentProcess.MainModule.FileName;
            var otherProcesses = Process.GetProcesses();
            foreach (var proc in otherProcesses)
            {
                try
                {
                    if (proc.Id != currentProcess.Id && proc.MainModule.FileName == exePath)
                        proc.Kill();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Only -checkAutoLaunch is forwarded, never -startHelper, so the child takes the resident
        /// path in Main instead of spawning again.
        /// </summary>
        private static void StartHelper()
        {
            var currentProcess = Process.GetCurrentProcess();
            Process proc = new Process();

            proc.StartInfo.FileName = currentProcess.MainModule.FileName;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Normal;

            var args = Environment.GetCommandLineArgs();            
            for (int i = 1; i < args.Count(); i++)
            {
                var arg = args[i];
                if (arg == "-checkAutoLaunch")
                    proc.StartInfo.Arguments = "-checkAutoLaunch";
            }
            proc.Start();
        }

        /// <summary>
        /// CreateOrUpdate replaces an existing task of the same name, so running -reg twice leaves
        /// one task. Any failure is shown in a message box rather than thrown.
        /// </summary>
        private static void Reg()
        {
            try
            {
                using (Microsoft.Win32.TaskScheduler.TaskService ts = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    // Create a new task definition and assign properties
                    Microsoft.Win32.TaskScheduler.TaskDefinition td = ts.NewTask();
                    td.RegistrationInfo.Author = "Alririo";

                    // Create a trigger that will fire the task when the user logs on
                    td.Triggers.Add(new Microsoft.Win32.TaskScheduler.LogonTrigger());

                    // Create an action that will start this helper whenever the trigger fires
                    td.Actions.Add(new Microsoft.Win32.TaskScheduler.ExecAction(Process.GetCurrentProcess().MainModule.FileName, "-startHelper -checkAutoLaunch", null));
                    // Clearing both flags lets the logon task start, and keep running, when the
                    // machine is on battery.
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.StopIfGoingOnBatteries = false;
                    // Register the task in the root folder            
                    Microsoft.Win32.TaskScheduler.Task t = ts.RootFolder.RegisterTaskDefinition("Planet9Helper", td, Microsoft.Win32.TaskScheduler.TaskCreation.CreateOrUpdate, null, null,
                        Microsoft.Win32.TaskScheduler.TaskLogonType.InteractiveToken, null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        /// <summary>
        /// Deletes the task by the same name Reg uses. Any exception is shown in a message box.
        /// </summary>
        private static void UnReg()
        {
            try
            {
                using (Microsoft.Win32.TaskScheduler.TaskService ts = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    ts.RootFolder.DeleteTask("Planet9Helper");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Set by Main when -checkAutoLaunch is present, and read once before the pipe thread
        /// starts.
        /// </summary>
        static bool bCheckAutoLaunch = false;
        /// <summary>
        /// A missing file or missing autoLaunch key leaves bAutoLaunch false, so nothing is
        /// scheduled. A file that JObject.Parse rejects throws here without a catch, up into Main.
        /// </summary>
        private static void CheckAutoLaunch()
        {
            bool bAutoLaunch = false;

            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Planet9\\Settings.json");
            if(File.Exists(path))
            {
                JObject settings = JObject.Parse(File.ReadAllText(path));
                if(settings["autoLaunch"] != null)
                {
                    if ((bool)settings["autoLaunch"])
                        bAutoLaunch = true;
                }
            }

            if(bAutoLaunch)
            {
                // 10 seconds times 1000 gives the 10000 ms interval that SetTimeout expects.
                var nDelayTime = 10;
                SetTimeout(nDelayTime * 1000, () => {
                    LaunchPlanet9();
                }); 
            }
        }

        /// <summary>
        /// System.Timers.Timer repeats by default. The handler disables it before running the
        /// action, so the action runs once, on a thread-pool thread rather than the UI thread.
        /// </summary>
        public static void SetTimeout(double interval, Action action)
        {
            var timer = new System.Timers.Timer(interval);
            timer.Elapsed += (sender, e) => {
                timer.Enabled = false;
                action.Invoke();
            };
            timer.Enabled = true;
        }

        /// <summary>
        /// Looks for the launcher next to this executable and returns the result of Process.Start.
        /// If the file is absent it shows a message box and returns false. It runs on the timer
        /// thread or the pipe thread.
        /// </summary>
        private static bool LaunchPlanet9()
        {
            var currentProcess = Process.GetCurrentProcess();

            var exePath = currentProcess.MainModule.FileName;
            var extPath = Path.Combine(Path.GetDirectoryName(exePath), "Planet9Launcher.exe");
            FileInfo finfo = new FileInfo(extPath);
            if(finfo.Exists)
            {
                extPath = finfo.FullName;
                var proc = new Process
                {
                    StartInfo =
                    {
                        FileName = extPath,
                        Arguments = "--launcher",
                    },
                };

                return proc.Start();
            }
            else 
            {
                MessageBox.Show("Can't find " + extPath);
                return false;
            }
        }

        /// <summary>
        /// Each pass builds a new message-mode pipe that allows one instance and grants ReadWrite
        /// to the Users group. It blocks for one client, answers one request, then closes it, so
        /// clients are served one after another.
        /// </summary>
        private static void ServerThread(object data)
        {
            while (true)
            {
                PipeAccessRule pipeAccessRule = new PipeAccessRule("Users", PipeAccessRights.ReadWrite, AccessControlType.Allow);
                PipeSecurity pipeSecurity = new PipeSecurity();
                pipeSecurity.AddAccessRule(pipeAccessRule);
                NamedPipeServerStream pipeServer = new NamedPipeServerStream(sSettingName, PipeDirection.InOut, 1,
                                                               PipeTransmissionMode.Message, PipeOptions.WriteThrough, 4096, 4096, pipeSecurity);
                pipeServer.WaitForConnection();

                try
                {
                    JObject jsonReq, jsonRet = new JObject();
                    string str;
                    // leaveOpen is true so that disposing the reader does not close the pipe
                    // before the reply is written. Only text up to the first line break is parsed
                    // as the request.
                    using (var reader = new StreamReader(pipeServer, Encoding.UTF8, true, 1024, true))
                    {
                        str = reader.ReadLine();
                        jsonReq = JObject.Parse(str);
                    }

                    // Without a cmd key, cmd stays empty. Any command other than launchPlanet9
                    // gets {"result":false}.
                    var cmd = "";
                    bool bRet = false;
                    if (jsonReq.ContainsKey("cmd"))
                        cmd = (string)jsonReq["cmd"];

                    if(cmd == "launchPlanet9")                    
                        bRet = LaunchPlanet9();
                    
                    // The reply is {"result":true} only when LaunchPlanet9 started the launcher.
                    jsonRet.Add("result", bRet);
                    // The reply is compact JSON with no trailing newline. Disposing the writer
                    // flushes it and closes the pipe stream.
                    using (var writer = new StreamWriter(pipeServer))
                    {
                        string strRet = jsonRet.ToString(Newtonsoft.Json.Formatting.None);
                        writer.Write(strRet);
                    }
                }
                catch (Exception e)
                {
                    // A parse error or dropped client only prints a message. The loop then goes on
                    // to wait for the next connection.
                    Console.WriteLine("ERROR: {0}", e.Message);
                }
                pipeServer.Close();
            }
        }

        /// <summary>
        /// Runs the blocking WaitForConnection loop on its own thread so the UI thread can start
        /// the form.
        /// </summary>
        private static void StartCommandPipe()
        {
            Thread thrdSvr = new Thread(ServerThread);
            thrdSvr.Start(); 
        }

        /// <summary>
        /// Arguments are checked in order. The first of -reg, -unreg, -closeAll or -startHelper
        /// does its action and returns. For example, "-checkAutoLaunch -reg" only registers, and
        /// other unknown arguments are ignored.
        /// </summary>
        [STAThread]
        static void Main()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Count(); i++)
            {
                var arg = args[i];

                if (arg == "-reg")
                {
                    Reg();
                    return;
                }

                if (arg == "-unreg")
                {
                    UnReg();
                    return;
                }

                if (arg == "-closeAll")
                {
                    CloseAll();
                    return;
                }

                if (arg == "-startHelper")
                {
                    StartHelper();
                    return;
                }

                if (arg == "-checkAutoLaunch")
                    bCheckAutoLaunch = true;
            }

            bool aIsNewInstance = false;
            // The mutex is never released or disposed, and is kept alive past Application.Run, so
            // the first instance keeps ownership for its whole life; a second copy just returns.
            Mutex mutex = new Mutex(true, "Planet9Helper", out aIsNewInstance);
            if(aIsNewInstance)
            {
                // Only schedules the delayed launch, so it returns at once and the pipe and form
                // start without waiting for it.
                if (bCheckAutoLaunch)
                    CheckAutoLaunch();
                //也幫Launcher做，這樣下面Pipe有東西的話才有意義(幫Launcher掛Pipe，叫Launcher自動啟動Planet9)
                StartCommandPipe();
                // The form runs the message loop on the STA main thread, while the timer and pipe
                // run on other threads.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
                GC.KeepAlive(mutex);
            }            
        }
    }
}
