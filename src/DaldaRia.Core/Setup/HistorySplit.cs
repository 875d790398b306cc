/*
 * Sorts existing log, archive and work files into per-company subfolders. The company table loaded
 * at the start is used both to build name-matching rules and to resolve codes found in file names.
 * Log files are copied, and each company's copy gets the lines naming only it plus every line
 * naming no company or several. Archive CSVs in which any company is found are handed to
 * CompanyFolders.ArchiveOrders, and work files are moved according to the code in their names.
 * With dryRun set, all matching and logging still happens, but nothing is written, archived or
 * moved.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Orders;

namespace DaldaRia.Core.Setup;

/// <summary>
/// A meglévő <c>logs/</c>, <c>archive/</c> és <c>work/</c> fájlokat
/// cégenkénti almappákba osztja. Dry-run esetén csak naplózza, mit tenne.
/// </summary>
public static class HistorySplit
{
    /// <summary>
    /// In step 1, a log file is skipped when its name starts with one of these entries followed by
    /// an underscore, compared ignoring case.
    /// </summary>
    private static readonly string[] SystemLogPrefixes =
    {

        "rendszer@mail.example",
        "gep1@mail.example",
        "gep2@mail.example",
        "gep3@mail.example",
        "ertesito@mail.example",
        "gep4@mail.example",
        "gep5@mail.example"
    };

    // I file di lavoro si chiamano <prefisso><codice operatore>_...: offerte, modifiche, revoche, autorizzazioni.
    private static readonly string[] WorkPrefixes =
    {
        "OFF_", "MOD_", "REV_", "autorizzazione_",
    };

    public static void Run(bool dryRun, FileLog log)
    {
        var folders = CompanyFolders.Load();
        // Without the table no rule or code lookup is possible, so the run stops before touching
        // any file.
        if (folders.Count == 0)
        {
            throw new System.InvalidOperationException(
                "nincs config/cegek.csv — ehhez szükséges.");
        }

        log.Write(
            $"hist-split: {(dryRun ? "SZIMULÁCIÓ (DRY-RUN)" : "MÉGIS VÉGREHAJT")}, céglista: "
            + string.Join(", ", folders.Values));

        // Each rule matches either the key or the normalized company name as a whole token, so the
        // character on each side must be non-alphanumeric or a line edge. For example, a key "AB"
        // matches "x AB;" but not "ABC".
        var rules =
            folders
            .Select(kv =>
                (Company: kv.Value, Re: new Regex(
                    $@"(^|[^A-Za-z0-9])({Regex.Escape(kv.Key)}|{Regex.Escape(Normalize(kv.Value))})([^A-Za-z0-9]|$)",
                    RegexOptions.IgnoreCase)))
            .ToList();

        // ---- 1) logs/*.log → logs/<cég>/ ----

        int logHits = 0, logCopies = 0;
        // Order() sorts the paths, so files are processed and logged in a stable order.
        foreach (var path in Directory.GetFiles(AppPaths.Logs, "*.log").Order())
        {
            string fileName = Path.GetFileName(path);
            if (SystemLogPrefixes.Any(e =>
                    fileName.StartsWith(e + "_", System.StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            // Holds one list per line with every company whose rule hits that line; its index
            // lines up with lines for the filter below.
            var lineCompanies = lines
                .Select(line => rules
                    .Where(p => p.Re.IsMatch(line))
                    .Select(p => p.Company)
                    .ToList())
                .ToList();
            var candidates =
                lineCompanies.SelectMany(p => p).Distinct().ToList();
            if (candidates.Count == 0)
            {
                continue;
            }
            logHits++;
            foreach (var company in candidates)
            {
                string dest = Path.Combine(
                    CompanyFolders.LogDir(company), fileName);
                // An existing copy is left untouched, so a rerun does not overwrite earlier
                // output.
                if (File.Exists(dest))
                {
                    continue;
                }
                // A line is kept for a company when it matches no company, more than one, or that
                // company alone. For example, lines matching [A], [B], [], [A,B] give A's copy the
                // first, third and fourth lines.
                var writeLines = lines
                    .Where((_, ln) =>
                        lineCompanies[ln].Count != 1 ||
                        lineCompanies[ln][0] == company)
                    .ToList();
                logCopies++;
                log.Write(
                    $"  log: {fileName} → {company}/  " +
                    $"(áttöltve {writeLines.Count}/{lines.Length} sor)");
                if (!dryRun)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.WriteAllLines(dest, writeLines, new UTF8Encoding(true));
                }
            }
        }

        // ---- 2) archive/*.csv → archive/<cég>/ ----

        int archiveHits = 0;
        foreach (var path in Directory.GetFiles(
            AppPaths.Archive, "*.csv").Order())
        {
            // The company comes from the first field of each raw line, split on semicolon or comma
            // and stripped of spaces and double quotes.
            var companies = OrderFile.ReadRawLines(path)
                .Select(line => CompanyFolders.NameFor(
                    line.Split(';', ',')[0].Trim().Trim('"')))
                .Distinct()
                .ToList();
            log.Write(
                $"  archív: {Path.GetFileName(path)} → "
                + (companies.Count == 0 ? "(egy sem)" : string.Join(", ", companies)));
            if (companies.Count != 0)
            {
                archiveHits++;
                if (!dryRun)
                {
                    CompanyFolders.ArchiveOrders(
                        path, Path.GetFileNameWithoutExtension(path), null);
                }
            }
        }

        // ---- 3) work/* → work/<cég>/ ----

        int workHits = 0;
        foreach (var path in Directory.GetFiles(
            AppPaths.Work).Order())
        {
            string fileName = Path.GetFileName(path);
            string? prefix = WorkPrefixes.FirstOrDefault(
                    p => fileName.StartsWith(p, System.StringComparison.Ordinal));
            if (prefix == null)
            {
                continue;
            }
            // For example, "OFF_AB12_x.pdf" has prefix "OFF_" and key "AB12", which is the text up
            // to the next underscore.
            string key = fileName.Substring(prefix.Length).Split('_')[0];
            if (!folders.TryGetValue(key, out var company))
            {
                log.Write(
                    $"  work: {fileName} — ismeretlen cégkód: {key}, kihagyva.");
                continue;
            }
            // This counts the file even in dry-run, or when the destination already exists and the
            // file stays where it is.
            workHits++;
            string dest = Path.Combine(
                CompanyFolders.WorkDir(company), fileName);
            if (!dryRun && !File.Exists(dest))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Move(path, dest);
            }
        }

        log.Write(
            $"hist-split: {logCopies} sor / {logHits} log-fájl, "
            + $"{archiveHits} archívum-fájl, {workHits} work-fájl.");
    }

    /// <summary>
    /// Collapses each run of whitespace, underscores and hyphens into one space and trims the ends,
    /// so " Foo_-Bar " becomes "Foo Bar".
    /// </summary>
    private static string Normalize(string s) =>
        Regex.Replace(s.Trim(), @"[\s_-]+", " ", RegexOptions.IgnoreCase)
            .Trim();
}
