using System.Security.AccessControl;
using System.Security.Principal;

namespace DaldaRia.Core;

public static class AppPaths
{
    // Dati condivisi tra gli utenti della macchina:
    // C:\ProgramData\RENRITIX\DaldaRia
    static readonly string root = PickRoot();

    /// <summary>
    /// The root is fixed once, at type initialisation; changing the variable later has no effect.
    /// </summary>
    public static string Root => root;
    public static string ConfigFile => Path.Combine(Root, "config.json");
    public static string Logs => Path.Combine(Root, LogsDirName);
    public static string Work => Path.Combine(Root, WorkDirName);
    public static string Archive => Path.Combine(Root, ArchiveDirName);
    public static string Orders => Path.Combine(Root, "Ordini");
    public static string StandardOrdersFile => Path.Combine(Orders, "Ordini_Standard.txt");
    public static string ScheduledOrders => Path.Combine(Orders, "Programmati");

    // Cartelle della versione autonoma (Orders\pending_orders.json, Orders\Scheduled\*.json)
    public const string OrdersDirName = "Orders";
    public const string OrdersFileName = "pending_orders.json";
    public const string ScheduledOrdersDirName = "Scheduled";
    // Cartelle dati copiate nel nuovo Root con i nomi che il programma legge
    public const string LogsDirName = "Logs";
    public const string ArchiveDirName = "Archive";
    public const string WorkDirName = "Work";

    /// Il dato sta in ProgramData, dove gli utenti comuni non possono scrivere.
    static bool InProgramData() =>
        Root.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                        + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// ProgramData non fa ereditare a Utenti i permessi di scrittura: senza di questo
    /// solo chi ha creato la cartella potrebbe scriverci.
    static void EnsureWritable(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            DirectorySecurity security = info.GetAccessControl();

            // Modify for built-in Users is inherited by the subfolders and files created
            // afterwards.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify | FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            info.SetAccessControl(security);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException or IOException)
        {
            // Su UNC i permessi si governano sulla share e qui ripararli è impossibile;
            // la prova di scrittura dirà se basta.
        }
    }

    static string PickRoot()
    {
        // DALDARIA_HOME overrides the default. A blank or whitespace-only value is ignored, and a
        // relative path is resolved against the current directory.
        var env = Environment.GetEnvironmentVariable("DALDARIA_HOME");
        if (!string.IsNullOrWhiteSpace(env))
            return Path.GetFullPath(env);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENRITIX", "DaldaRia");
    }

    /// I dati del software sono in ProgramData: nell'installazione non serve alcuna
    /// cartella condivisa.
    public static void EnsureFolders()
    {
        // Existence is checked before creating, so the permissions are changed only when this call
        // made the folder.
        bool created = !Directory.Exists(Root);
        Directory.CreateDirectory(Root);
        // Solo quando siamo noi a crearla: su una share in rete i permessi sono decisi
        // dall'amministratore e una modifica NTFS locale è solo rumore in un errore.
        if (created && InProgramData()) EnsureWritable(Root);

        // The subfolders are created after the rule is added, so they inherit it.
        foreach (var dir in new[] { Logs, Work, Archive, Orders, ScheduledOrders })
            Directory.CreateDirectory(dir);

        // A failed write probe throws, which stops startup instead of running without saving.
        string? problem = WriteProblem();
        if (problem is not null) throw new UnauthorizedAccessException(problem);
    }

    /// Prova reale di scrittura sotto il Root: la cartella può esistere già, creata da
    /// un altro utente, senza che l'utente attuale possa scriverci. Senza la prova il
    /// programma si aprirebbe e poi non salverebbe nulla.
    public static string? WriteProblem()
    {
        // The process id in the name keeps two instances from colliding on the same probe file.
        string probe = Path.Combine(Root, $".write-test-{Environment.ProcessId}.tmp");
        try
        {
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return $"Non risulta possibile scrivere in “{Root}”.\n\n" +
                   $"L'account “{Environment.UserName}” non dispone dei permessi necessari. " +
                   $"Contattare l'Assistenza per l'impostazione dei permessi sulla cartella dati.";
        }
    }
}
