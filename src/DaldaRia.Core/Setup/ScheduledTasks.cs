/*
 * Builds Task Scheduler XML for a fixed list of four agent jobs and registers, queries, toggles or
 * deletes them through the Schedule.Service COM object, using dynamic calls. Definitions supplies
 * each job's name, description, schedule text, agent arguments, time limit, password need and
 * trigger factory, and BuildXml turns one entry into a task document. Install and
 * InstallWithoutPassword connect, get or create the folder, then register every entry with
 * create-or-update. Status, SetEnabled and Remove open a fresh connection each time and look tasks
 * up only by the names in Definitions. Failures that IsExpected accepts are swallowed, and all
 * others propagate.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace DaldaRia.Core.Setup;

/// <summary>Registers the CALDERA Agent jobs with Windows Task Scheduler.</summary>
public static class ScheduledTasks
{
    /// <summary>
    /// Path below the scheduler root; the leading backslash is trimmed wherever the folder is
    /// created or deleted from the root.
    /// </summary>
    public const string Folder = @"\DaldaRia";
    private const string TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    /// <summary>
    /// Task Scheduler flag 6 is create (2) combined with update (4), so running an install again
    /// overwrites tasks that have the same name.
    /// </summary>
    private const int TaskCreateOrUpdate = 6;
    private const int TaskLogonPassword = 1;
    private const int TaskLogonInteractiveToken = 3;
    /// <summary>
    /// Every element below is created in this namespace, so the document carries the task schema's
    /// namespace throughout.
    /// </summary>
    private static readonly XNamespace Ns = TaskNamespace;

    /// <summary>
    /// Expression-bodied, so each read builds a new array and evaluates Lang.T again; the lambdas
    /// receive the date used for StartBoundary. The first three jobs need a password, Backup does
    /// not.
    /// </summary>
    public static IReadOnlyList<TaskDefinition> Definitions => new[]
    {
        new TaskDefinition("Autorizzazione",
            Lang.T("Autorizzazione giornaliera su CALDERA","Daily authorisation on CALDERA"),
            Lang.T("ogni giorno alle 10:00","daily at 10:00"), "autorizza",
            TimeSpan.FromMinutes(10), true,
            t => new[] { XDaily(t, new TimeSpan(10,0,0)) }),  // 10:00
        new TaskDefinition("Offerte 17-29-58",
            Lang.T("Invio delle offerte alle 17:29:58 e controllo degli abbinamenti","Offers sent at 17:29:58 and matches followed"),
            Lang.T("ogni giorno alle 17:28","daily at 17:28"), "invia",
            TimeSpan.FromMinutes(45), true,
            t => new[] { XDaily(t, new TimeSpan(17,28,0)) }), // 17:28
        new TaskDefinition("Ordini programmati",
            Lang.T("Avvio degli ordini a orario libero in scadenza","Orders at a chosen time started when due"),
            Lang.T("ogni minuto","every minute"), "programmati",
            TimeSpan.FromMinutes(10), true,
            t => new[] { XRepeat(t) }),
        new TaskDefinition("Backup",
            Lang.T("Copia di log, messaggi e ordini nella cartella di backup","Logs, messages and orders copied to the backup folder"),
            Lang.T("ogni giorno alle 09:30 e allo sblocco","daily at 09:30 and at unlock"), "backup",
            TimeSpan.FromMinutes(30), false,
            t => new[] { XDaily(t, new TimeSpan(9,30,0)), XLogon() }),
    };

    // ── trigger builders ────────────────────────────────────
    private static XElement XDaily(DateTime today, TimeSpan at) =>
        new(Ns + "CalendarTrigger",
            new XElement(Ns + "StartBoundary", today.Date.Add(at).ToString("yyyy-MM-dd'T'HH:mm:ss")),
            new XElement(Ns + "Enabled","true"),
            new XElement(Ns + "ScheduleByDay",
                new XElement(Ns + "DaysInterval","1")));

    /// <summary>
    /// Starts at midnight of the given day and repeats every minute with no Duration element;
    /// IgnoreNew in BuildXml skips a firing while the previous run is still going.
    /// </summary>
    private static XElement XRepeat(DateTime today) =>
        new(Ns + "TimeTrigger",
            new XElement(Ns + "Repetition",
                new XElement(Ns + "Interval","PT1M"),
                new XElement(Ns + "StopAtDurationEnd","false")),
            new XElement(Ns + "StartBoundary", today.Date.ToString("yyyy-MM-dd'T'HH:mm:ss")),
            new XElement(Ns + "Enabled","true"));

    private static XElement XLogon() =>
        new(Ns + "SessionStateChangeTrigger",
            new XElement(Ns + "Enabled","true"),
            new XElement(Ns + "UserId", Environment.UserDomainName + @"\" + Environment.UserName),
            new XElement(Ns + "StateChange","SessionUnlock"));

    // ── XML builder ────────────────────────────────────────
    public static string BuildXml(TaskDefinition t, string agentPath, string userId, bool enabled = true)
    {
        // A NeedsPassword job gets LogonType Password and StartWhenAvailable false, while any
        // other gets InteractiveToken and StartWhenAvailable true. XmlConvert writes the time
        // limit as an ISO 8601 duration, for example 10 minutes becomes PT10M.
        var x = new XDocument(
            new XElement(Ns + "Task",
                new XAttribute("version","1.2"),
                new XElement(Ns + "RegistrationInfo",
                    new XElement(Ns + "Author","DaldaRia"),
                    new XElement(Ns + "Description", t.Description)),
                new XElement(Ns + "Triggers",
                    t.Triggers(DateTime.Today)),
                new XElement(Ns + "Principals",
                    new XElement(Ns + "Principal", new XAttribute("id","Author"),
                        new XElement(Ns + "UserId", userId),
                        new XElement(Ns + "LogonType", t.NeedsPassword
                            ? "Password" : "InteractiveToken"),
                        new XElement(Ns + "RunLevel","LeastPrivilege"))),
                new XElement(Ns + "Settings",
                    new XElement(Ns + "MultipleInstancesPolicy","IgnoreNew"),
                    new XElement(Ns + "DisallowStartIfOnBatteries","false"),
                    new XElement(Ns + "StopIfGoingOnBatteries","false"),
                    new XElement(Ns + "StartWhenAvailable", t.NeedsPassword
                        ? "false" : "true"),
                    new XElement(Ns + "RunOnlyIfNetworkAvailable","false"),
                    new XElement(Ns + "IdleSettings",
                        new XElement(Ns + "StopOnIdleEnd","false"),
                        new XElement(Ns + "RestartOnIdle","false")),
                    new XElement(Ns + "AllowStartOnDemand","true"),
                    new XElement(Ns + "Enabled",
                        enabled ? "true" : "false"),
                    new XElement(Ns + "Hidden","false"),
                    new XElement(Ns + "ExecutionTimeLimit", XmlConvert.ToString(t.TimeLimit)),
                    new XElement(Ns + "Priority","7")),
                new XElement(Ns + "Actions",
                    new XAttribute("Context","Author"),
                    new XElement(Ns + "Exec",
                        new XElement(Ns + "Command", agentPath),
                        new XElement(Ns + "Arguments", t.Arguments),
                        new XElement(Ns + "WorkingDirectory",
                            Path.GetDirectoryName(agentPath))))));
        // XDocument.ToString omits the XML declaration and returns only the Task element tree.
        return x.ToString();
    }

    // ── Install ─────────────────────────────────────────────
    public static void Install(string agentPath, string password,
        string folder = Folder, bool enabled = true)
    {
        string userId = Environment.UserDomainName + @"\" + Environment.UserName;
        // FolderGet creates the folder when it is missing, so a first install needs no separate
        // setup step.
        dynamic taskFolder = FolderGet(ConnectService(), folder);

        foreach (var t in Definitions)
        {
            var xml = BuildXml(t, agentPath, userId, enabled);
            // The first definition needs a password, so an empty password throws before any task
            // has been registered.
            if (t.NeedsPassword)
            {
                if (string.IsNullOrEmpty(password))
                    throw new InvalidOperationException(
                        Lang.T("Password necessaria per le attività pianificate", "Password required for the scheduled tasks"));
                // The arguments are task name, XML, flags, user, password, logon type and a null
                // security descriptor.
                taskFolder.RegisterTask(t.Name, xml,
                    TaskCreateOrUpdate, userId, password, TaskLogonPassword, null);
            }
            else
            {
                taskFolder.RegisterTask(t.Name, xml,
                    TaskCreateOrUpdate, userId, null, TaskLogonInteractiveToken, null);
            }
        }
    }

    /// <summary>Register all tasks to run only while the user is logged on, without a password.</summary>
    public static void InstallWithoutPassword(string agentPath, string folder, bool enabled)
    {
        string userId = Environment.UserDomainName + @"\" + Environment.UserName;
        dynamic taskFolder = FolderGet(ConnectService(), folder);
        foreach (var t in Definitions)
        {
            // Only the copy is changed; BuildXml then writes InteractiveToken and
            // StartWhenAvailable true for every job, including those that normally need a
            // password.
            var nt = t.Clone();
            nt.NeedsPassword = false;
            var xml = BuildXml(nt, agentPath, userId, enabled);
            taskFolder.RegisterTask(t.Name, xml, TaskCreateOrUpdate,
                userId, null, TaskLogonInteractiveToken, null);
        }
    }

    // ── helpers ─────────────────────────────────────────────
    /// <summary>True when a task scheduler failure is recoverable and we
    /// should keep going (missing task or folder, COM/IO failure). Anything
    /// else is still allowed to propagate.</summary>
    private static bool IsExpected(Exception ex)
    {
        // COMException matches every COM failure, not only a missing item, so callers tolerate a
        // broad set of scheduler errors.
        if (ex is COMException || ex is FileNotFoundException || ex is DirectoryNotFoundException)
            return true;
        // HResult checks cover exceptions of other types that still carry a not-found code.
        int hr = ex.HResult;
        return hr == unchecked((int)0x80070002)   // file not found
            || hr == unchecked((int)0x80070003);  // path not found
    }

    /// <summary>Create the Task Scheduler service object and connect to it.</summary>
    private static dynamic ConnectService()
    {
        // GetTypeFromProgID returns null when the ProgID is not registered on the machine, which
        // is turned into an explicit exception.
        dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException("Schedule.Service missing"))!;
        svc.Connect();
        return svc;
    }

    /// <summary>Get a task-scheduler folder, creating it under the root when it is missing.</summary>
    private static dynamic FolderGet(dynamic svc, string folder)
    {
        // Expected failures are treated as a missing folder, which is then created from the root
        // with the path's leading backslash removed.
        try { return svc.GetFolder(folder); }
        catch (Exception ex) when (IsExpected(ex))
        {
            var root = svc.GetFolder(@"\");
            return root.CreateFolder(folder.TrimStart('\\'));
        }
    }

    // ── Status ──────────────────────────────────────────────
    public static List<TaskStatus> Status(string folder = Folder)
    {
        var result = new List<TaskStatus>();
        // Stays null when the folder cannot be read, and every job is then reported as not
        // installed.
        dynamic? taskFolder = null;
        try
        {
            taskFolder = ConnectService().GetFolder(folder);
        }
        catch (Exception ex) when (IsExpected(ex)) { }

        foreach (var t in Definitions)
        {
            // Status entries keep the order of Definitions, one for each job, whether or not it is
            // installed.
            if (taskFolder == null) { result.Add(new TaskStatus(t.Name, t.Schedule, false, false, null, null, null)); continue; }
            try
            {
                var task = taskFolder.GetTask(t.Name);
                // A date in year 2000 or earlier is read as no run recorded, and the last result
                // code is then reported as null as well.
                DateTime last = (DateTime)task.LastRunTime;
                DateTime next = (DateTime)task.NextRunTime;
                bool enabled = (bool)task.Enabled;
                result.Add(new TaskStatus(t.Name, t.Schedule, true, enabled,
                    last.Year > 2000 ? last : null,
                    last.Year > 2000 ? (int)task.LastTaskResult : null,
                    next.Year > 2000 ? next : null));
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                result.Add(new TaskStatus(t.Name, t.Schedule, false, false, null, null, null));
            }
        }
        return result;
    }

    // ── Enable / Disable ────────────────────────────────────
    public static void SetEnabled(bool enabled, string folder = Folder)
    {
        // Unlike Status and Remove, a missing folder is not caught here and propagates to the
        // caller.
        dynamic taskFolder = ConnectService().GetFolder(folder);
        foreach (var t in Definitions)
        {
            // Only not-found errors are ignored for a single task; other COM errors escape and
            // stop the loop.
            try { taskFolder.GetTask(t.Name).Enabled = enabled; }
            catch (Exception ex) when (ex is FileNotFoundException || ex.HResult == unchecked((int)0x80070002)) { }   // task not created
        }
    }

    // ── Remove ──────────────────────────────────────────────
    public static void Remove(string folder = Folder)
    {
        // A missing folder ends Remove quietly with nothing deleted.
        dynamic svc = ConnectService();
        dynamic taskFolder;
        try { taskFolder = svc.GetFolder(folder); }
        catch (Exception ex) when (IsExpected(ex)) { return; }

        foreach (var t in Definitions)
        {
            // Each task is deleted on its own, so a task that is already gone does not stop
            // removal of the rest.
            try { taskFolder.DeleteTask(t.Name, 0); }
            catch (Exception ex) when (IsExpected(ex)) { }
        }
        // The folder is deleted after its tasks, and an expected failure here is ignored, leaving
        // the folder in place.
        try { svc.GetFolder(@"\").DeleteFolder(folder.TrimStart('\\'), 0); }
        catch (Exception ex) when (IsExpected(ex)) { }
    }

    /// <summary>
    /// Expects the agent executable in the same directory as the running application.
    /// </summary>
    public static string DefaultAgentPath() =>
        Path.Combine(AppContext.BaseDirectory, "CalderaAgent.exe");
}
