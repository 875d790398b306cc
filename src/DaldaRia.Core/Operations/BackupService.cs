/*
 * Backs up the application's log, work and archive directories into configured target folders,
 * copying only files that changed. RunAsync first copies each company's own subfolder into that
 * company's backup directory, then copies the whole roots into the shared backup folder, unless
 * some company directory resolves to that same folder. Before each target is used,
 * WaitUnlockedAsync waits for the folder to exist, and CopyNew then does the copying. Errors are
 * collected per target. The run returns true when none occurred; otherwise it can mail the current
 * log file and returns false.
 */
using DaldaRia.Core.Config;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Notifications;

namespace DaldaRia.Core.Operations;

/// <summary>Kopiuje do folderu backupu (konfigurowalny) katalogi danych aplikacji, pomijając niezmienione pliki.</summary>
public static class BackupService
{
    /// <summary>
    /// Each pair maps a directory under AppPaths.Root to the subfolder name it gets in the target,
    /// and both passes use it.
    /// </summary>
    private static readonly (string Root, string Sub)[] Pairs =
    {
        (AppPaths.LogsDirName, "Log"), (AppPaths.WorkDirName, "Messaggi"), (AppPaths.ArchiveDirName, "Ordini"),
    };

    /// <summary>Ścieżka folderu w postaci potrzebnej do sprawdzenia, czy folder firmy nie wskazuje «Folderu backupu».</summary>
    internal static string NormalizePath(string path) => Path.GetFullPath(path.Trim()).TrimEnd('\\');

    /// <param name="noMail">true = nie wysyłaj maila o błędach</param>
    public static async Task<bool> RunAsync(bool noMail = false, CancellationToken ct = default)
    {
        var log = new FileLog("caldera_backup");
        var cfg = ConfigStore.Load();
        log.Write("Backup — start");
        var map = CompanyFolders.Load();
        // Companies with a blank directory are dropped. The name comes from the folder map,
        // falling back to the config key when the map has no entry.
        var companies = (cfg.CompanyBackupDirs ?? new()).Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).Select(kv => (Name: map.TryGetValue(kv.Key, out var n) ? n : kv.Key, Dir: kv.Value.Trim())).ToList();
        // When nothing is configured, the run counts as a success rather than an error.
        if (companies.Count == 0 && string.IsNullOrWhiteSpace(cfg.BackupDir)) { log.Write("Pominięto — nie ustawiono katalogu backupu w konfiguracji."); return true; }
        var errors = new List<string>();
        // The try wraps one company, so a failing folder is logged and recorded while the
        // remaining companies still run. The filter lets cancellation escape.
        foreach (var (name, dir) in companies)
            try
            {
                await WaitUnlockedAsync(dir, log, ct);
                var safe = CompanyFolders.SafeName(name);
                foreach (var (root, sub) in Pairs)
                { var src = Path.Combine(AppPaths.Root, root, safe); if (Directory.Exists(src)) log.WriteFor(name, $"  {name}: {root}\\{safe} → {sub}\\{safe}: skopiowano {CopyNew(src, Path.Combine(dir, sub, safe))} plików"); }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { log.WriteFor(name, $"  {name}  !! {ex.Message}"); errors.Add($"{name}: {ex.Message}"); }
        // Paths are compared as full paths, case-insensitively and with trailing backslashes
        // trimmed, so "D:\Backup\" matches "d:\backup". Skipping here keeps whole-root copies out
        // of a folder that already holds per-company subfolders.
        if (!string.IsNullOrWhiteSpace(cfg.BackupDir) && companies.Any(c => NormalizePath(c.Dir).Equals(NormalizePath(cfg.BackupDir), StringComparison.OrdinalIgnoreCase)))
            log.Write("Pominięto — katalog firmy wskazuje ten sam folder co «Folder backupu» (podfoldery firm).");
        else if (!string.IsNullOrWhiteSpace(cfg.BackupDir))
        {
            try
            {
                await WaitUnlockedAsync(cfg.BackupDir, log, ct);
                foreach (var (root, sub) in Pairs)
                {
                    var src = Path.Combine(AppPaths.Root, root);
                    if (Directory.Exists(src)) log.Write($"Backup {root} → {sub}: skopiowano {CopyNew(src, Path.Combine(cfg.BackupDir, sub))} plików");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { log.Write($"Backup — błąd: {ex.Message}"); errors.Add(Lang.T("Backup: " + ex.Message, "Backup: " + ex.Message)); }
        }
        // Only a run with no recorded company or shared-pass error reports success.
        if (errors.Count == 0) { log.Write("Backup — zakończono poprawnie."); return true; }
        log.Write("Backup — zakończono z błędami.");
        if (!noMail)
        {
            // plik dziennika idzie w załączniku
            var report = await Mailer.SendAsync(cfg.Mail, Lang.T($"DaldaRia: BŁĄD backupu ({DateTime.Now:yyyy-MM-dd})", $"DaldaRia: BŁĄD backupu ({DateTime.Now:yyyy-MM-dd})"), Lang.T("Błędy:\r\n" + string.Join("\r\n", errors) + "\r\n\r\nSzczegóły w załączonym dzienniku.", "Błędy:\r\n" + string.Join("\r\n", errors) + "\r\n\r\nSzczegóły w załączonym dzienniku."), [log.CurrentFile], ct);
            // The mail result only goes to the log; the method returns false either way.
            log.Write("Mail: " + report);
        }
        return false;
    }

    /// <summary>Czeka do ~10 min (20 × 30 s), aż folder docelowy stanie się dostępny; potem zgłasza błąd.</summary>
    private static async Task WaitUnlockedAsync(string dir, FileLog log, CancellationToken ct)
    {
        // The message is logged on the first attempt only. The loop ends as soon as the folder
        // appears, and cancelling ct aborts the delay by throwing.
        for (int attempt = 0; attempt < 20 && !Directory.Exists(dir); attempt++) { if (attempt == 0) log.Write($"  {dir} tymczasowo niedostępny (synchronizacja w chmurze?) — czekam…"); await Task.Delay(30000, ct); }
        // After 20 attempts this IOException reaches the caller's handler for that target, which
        // records it as an error.
        if (!Directory.Exists(dir)) throw new IOException("Folder nadal niedostępny: " + dir);
    }

    private static int CopyNew(string sourceDir, string targetDir)
    {
        int copied = 0;
        foreach (var src in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var dst = Path.Combine(targetDir, Path.GetRelativePath(sourceDir, src));
            var s = new FileInfo(src); var d = new FileInfo(dst);
            // A file is skipped when its length matches and the source is at most 2 s newer. A
            // source 1.5 s newer is skipped, one 3 s newer is copied, and a newer target of equal
            // length is also skipped.
            if (d.Exists && d.Length == s.Length && (s.LastWriteTimeUtc - d.LastWriteTimeUtc).TotalSeconds <= 2) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // Sharing write and delete lets the copy read files that another process still holds
            // open.
            using (var inStream = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var outStream = new FileStream(dst, FileMode.Create, FileAccess.Write)) inStream.CopyTo(outStream);
            // Stamping the copy with the source time lets the next run's comparison skip it.
            File.SetLastWriteTimeUtc(dst, s.LastWriteTimeUtc);
            copied++;
        }
        return copied;
    }
}
