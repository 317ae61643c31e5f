// Stand-in for the Windows Task Scheduler (the TaskScheduler package), which Mono cannot reach:
// only the types and members that the helper's Reg and UnReg use. A registered task is saved as
// one text file per task in LocalApplicationData/TaskScheduler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskCreation { CreateOrUpdate = 6 }

    public enum TaskLogonType { InteractiveToken = 3 }

    public class Trigger { }

    public class LogonTrigger : Trigger { }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
    }

    public class RegistrationInfo
    {
        public string Author { get; set; }
    }

    public class TaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool StopIfGoingOnBatteries { get; set; } = true;
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
        public TaskSettings Settings { get; } = new TaskSettings();
    }

    public class Task { }

    public class TaskFolder
    {
        static string Folder => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");

        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password, TaskLogonType logonType, string sddl)
        {
            var lines = new List<string> { "Name=" + path, "Author=" + definition.RegistrationInfo.Author };
            lines.AddRange(definition.Triggers.Select(t => "Trigger=" + t.GetType().Name));
            lines.AddRange(definition.Actions.Select(a => "Action=" + a.Path + " " + a.Arguments));
            lines.Add("DisallowStartIfOnBatteries=" + definition.Settings.DisallowStartIfOnBatteries);
            lines.Add("StopIfGoingOnBatteries=" + definition.Settings.StopIfGoingOnBatteries);
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(System.IO.Path.Combine(Folder, path), lines);
            return new Task();
        }

        public void DeleteTask(string name)
        {
            var file = System.IO.Path.Combine(Folder, name);
            if (!File.Exists(file))
                throw new FileNotFoundException("The task " + name + " does not exist.");
            File.Delete(file);
        }
    }

    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        public void Dispose() { }
    }
}
