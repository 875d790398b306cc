using System.Text.RegularExpressions;
using DaldaRia.Core.Config;
using DaldaRia.Core.Logging;

namespace DaldaRia.Core.Setup;

/// <summary>
/// Standalone → product migrator wizard backend: imports settings, certificate
/// thumbprints, protected blobs, mail settings, the default database directory
/// and the pending-orders queue, so nothing is re-entered. Protected blobs are
/// copied verbatim.
/// </summary>
public static partial class Migration
{
    /// <param name="ArchivesOnly">
    /// Maintenance run: only copy the data folders (a differing target is kept
    /// and the source copied beside it), no settings import.
    /// </param>
    public sealed record Options(string SourceDir, string? SettingsFrom = null,
                                 bool MovePendingOrders = false, bool DryRun = false,
                                 bool ArchivesOnly = false);

    public static void Run(Options o, FileLog log)
    {
        if (!Directory.Exists(o.SourceDir))
            throw new DirectoryNotFoundException("Forráskönyvtár nem található: " + o.SourceDir);

        log.Write($"Migráció indul ({(o.ArchivesOnly ? "archívum-mentés" : "teljes")}): forrás={o.SourceDir}, " +
                  $"új gyökér={AppPaths.Root}, {(o.DryRun ? "SZIMULÁCIÓ" : "ÉLES")}");

        if (o.ArchivesOnly)
        {
            CopyDataFolders(o, log);
            log.Write("Migráció kész.");
            return;
        }

        // 1) the settings saved beside the standalone tool (or a product settings.json)
        var psPath = Path.Combine(o.SourceDir, "Backup", "settings.json");
        var imported = ConfigStore.Load(psPath);
        // Mail flows separately: an explicit settings file wins unless its mail
        // section is strategy-only; otherwise the mail settings of the
        // standalone DaldaRia.ps1 are used.
        var explicitConfig = o.SettingsFrom != null && File.Exists(o.SettingsFrom)
            ? ConfigStore.Load(o.SettingsFrom) : null;
        var explicitMail = explicitConfig?.Mail;
        var mail = explicitMail is { Provider: not "strategy" }
            ? explicitMail
            : TryReadPowerShellMail(Path.Combine(o.SourceDir, "DaldaRia.ps1"));

        // 2) the default database directory → take Mentés.ps1's $dest
        var backupDir = explicitConfig?.BackupDir
                        ?? TryReadPowerShellBackupDir(Path.Combine(o.SourceDir, "Mentés.ps1"));

        log.Write($"Importálandó: auth-cert={Shorten(imported.AuthCertThumbprint)}, sign-cert={Shorten(imported.SignCertThumbprint)}, " +
                  $"operátor={imported.OperatorCode}");
        log.Write($"licenc={imported.LicenseCompanyCode}, " +
                  $"licenckulcs={(imported.LicenseKeyProtected != null ? "van" : "nincs")}, PIN={(imported.PinProtected != null ? "van" : "nincs")}");
        log.Write($"árREw delta={imported.PriceDelta?.ToString() ?? "nincs"}, " +
                  $"levél={mail.Provider} {mail.From} → {mail.To} (provider {(explicitMail is { Provider: not "strategy" } ? "import" : "innen az DaldaRia.ps1 mellől")})");

        log.Write("Alapértelmezett adatbázis-könyvtár: " + (backupDir ?? "(nem találtam — a varázsló kéri)"));

        if (!o.DryRun)
        {
            ConfigStore.Update(c =>
            {
                c.BaseUrl = imported.BaseUrl;
                c.AuthCertThumbprint = imported.AuthCertThumbprint;
                c.SignCertThumbprint = imported.SignCertThumbprint;
                c.OperatorCode = imported.OperatorCode;
                c.LicenseCompanyCode = imported.LicenseCompanyCode;
                c.LicenseKeyProtected = imported.LicenseKeyProtected;
                c.LicenseCache = imported.LicenseCache;
                c.PinProtected = imported.PinProtected;
                c.AuthSession = imported.AuthSession;
                c.PriceDelta = imported.PriceDelta;
                c.GuaranteeVat = imported.GuaranteeVat;
                c.Mail = mail;
                c.BackupDir = backupDir;
            }, null);
            log.Write("Beállítások mentve a gépi boltba.");
        }

        // Data folders first, then the pending-orders queue.
        CopyDataFolders(o, log);

        // 3) pending-orders queues of the old root → the worker picks them up from the new root
        var oldRootOrders = Path.Combine(o.SourceDir, AppPaths.OrdersDirName, AppPaths.OrdersFileName);
        var oldScheduled = Path.Combine(o.SourceDir, AppPaths.OrdersDirName, AppPaths.ScheduledOrdersDirName);
        var pending = new List<string>();
        // Move every queue file: the standard one and the scheduled ones.
        if (File.Exists(oldRootOrders)) pending.Add(oldRootOrders);
        if (Directory.Exists(oldScheduled))
            // Paths carrying the recycle-state marker are processor state, not queues.
            pending.AddRange(Directory.GetFiles(oldScheduled, "*.json")
                .Where(p => !p.Contains(ProcessQueue.RecycleStateFileName)));
        if (pending.Count == 0)
        {
            log.Write("Nincs megvizsgálandó pending-orders fájl (sem Orders\\pending_orders.json, sem Orders\\Scheduled\\*.json).");
        }
        else if (!o.MovePendingOrders)
        {
            log.Write($"HAGYOTT FÜGGŐBEN: {pending.Count} pending-orders fájl a régi gyökérben — " +
                      "áthelyezéshez futtasd újra a -MovePendingOrders kapcsolóval.");
        }
        else
        {
            foreach (var f in pending)
            {
                var dst = f == oldRootOrders
                    ? AppPaths.StandardOrdersFile
                    : Path.Combine(AppPaths.ScheduledOrders, Path.GetFileName(f));
                // Dry-run must not create the new tree.
                if (!o.DryRun) { Directory.CreateDirectory(Path.GetDirectoryName(dst)!); File.Move(f, dst); }
                log.Write($"Pending-orders {(o.DryRun ? "mozgatandó" : "áthelyezve")}: {f} → {dst}");
            }
        }

        log.Write("Migráció kész.");
    }

    /// <summary>
    /// Copies the Logs, Archive and Work folders. Only copies that
    /// are missing or differ, so a re-run repairs what an earlier run didn't cover.
    /// </summary>
    private static void CopyDataFolders(Options o, FileLog log)
    {
        foreach (var dir in new[] { AppPaths.LogsDirName, AppPaths.ArchiveDirName, AppPaths.WorkDirName })
        {
            var src = Path.Combine(o.SourceDir, dir);
            if (!Directory.Exists(src)) continue;
            var dst = Path.Combine(AppPaths.Root, dir);
            var (copied, skipped) = CopyTreeMissing(src, dst, o.DryRun,
                o.ArchivesOnly ? ".migrated" : null);
            log.Write($"{dir}: {copied} fájl {(o.DryRun ? "másolandó" : "másolva")}, {skipped} már megvan/azonos.");
        }
    }

    private static string Shorten(string? thumbprint)
    {
        if (string.IsNullOrEmpty(thumbprint)) return "nincs";
        return thumbprint[..Math.Min(8, thumbprint.Length)] + "…";
    }

    /// <param name="conflictSuffix">When a target differs from the source (e.g. a Logs
    /// file from old-vs-migrated runs), copy to "&lt;stem&gt;&lt;suffix&gt;&lt;ext&gt;" instead of overwriting.</param>
    private static (int Copied, int Skipped) CopyTreeMissing(string srcDir, string dstDir, bool dryRun, string? conflictSuffix = null)
    {
        var copied = 0;
        var skipped = 0;
        foreach (var srcFile in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories))
        {
            var dstFile = Path.Combine(dstDir, Path.GetRelativePath(srcDir, srcFile));
            var srcInfo = new FileInfo(srcFile);
            var dstInfo = new FileInfo(dstFile);
            if (dstInfo.Exists && SameContent(srcInfo, dstInfo))
            {
                skipped++;
                continue;
            }
            if (dstInfo.Exists && conflictSuffix != null)
            {
                dstFile = Path.Combine(Path.GetDirectoryName(dstFile)!,
                    Path.GetFileNameWithoutExtension(dstFile) + conflictSuffix + Path.GetExtension(dstFile));
                if (File.Exists(dstFile) && SameContent(srcInfo, new FileInfo(dstFile)))
                {
                    skipped++;
                    continue;
                }
            }
            else if (dstInfo.Exists && dstInfo.Length == srcInfo.Length
                     && dstInfo.LastWriteTimeUtc >= srcInfo.LastWriteTimeUtc.AddSeconds(-2))
            {
                skipped++;
                continue;
            }
            if (!dryRun)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dstFile)!);
                File.Copy(srcFile, dstFile, true);
            }
            copied++;
        }
        return (copied, skipped);
    }

    private static bool SameContent(FileInfo a, FileInfo b)
        => a.Length == b.Length
           && File.ReadAllBytes(a.FullName).AsSpan().SequenceEqual(File.ReadAllBytes(b.FullName));

    private static MailSettings TryReadPowerShellMail(string daldaRiaPath)
    {
        if (!File.Exists(daldaRiaPath)) return new MailSettings();
        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.ReadAllLines(daldaRiaPath, System.Text.Encoding.UTF8))
        {
            // Encoding.UTF8 strips a BOM; comment lines are skipped.
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || !line.Contains('=')) continue;
            var eq = line.IndexOf('=');
            vars[line[..eq].Trim()] = line[(eq + 1)..].Trim().Trim('"', '\'');
        }
        if (!vars.TryGetValue("MAIL_PASSWORD", out var pass)) return new MailSettings();
        return new MailSettings
        {
            Provider = "graph",
            GraphTenantId = vars.GetValueOrDefault("MAIL_TENANT"),
            GraphClientId = vars.GetValueOrDefault("MAIL_CLIENTID"),
            GraphSecretProtected = Secrets.Protect(pass),
            From = vars.GetValueOrDefault("MAIL_FROM"),
            To = vars.GetValueOrDefault("MAIL_TO"),
        };
    }

    /// <summary>Reads $dest from the standalone Mentés.ps1.</summary>
    private static string? TryReadPowerShellBackupDir(string mentesPath)
    {
        if (!File.Exists(mentesPath)) return null;
        var m = DestLine().Match(File.ReadAllText(mentesPath));
        return m.Success ? m.Groups[1].Value : null;
    }

    [GeneratedRegex("(?m)^\\$dest = '([^']+)'")]
    private static partial Regex DestLine();
}
