using System.Text.Json;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;

namespace DaldaRia.Core;

/// Ricorda il nome di ogni ditta (codice → ragione sociale) in un registro su disco,
/// cosicché archiviazione e pacchetto usino il nome dell'ordine che sta per uscire
/// invece dell'ultima licenza letta.
public static class CompanyFolders
{
    /// <summary>
    /// Serialises the read-compare-write of the ledger within this process. Load itself takes no
    /// lock.
    /// </summary>
    static readonly object sync = new();

    /// Registro codice → nome delle ditte, nella cartella dati.
    static string Ledger() => Path.Combine(AppPaths.Root, "Ditte.json");

    public static void Remember(IEnumerable<Operator> operators)
    {
        lock (sync)
        {
            try
            {
                var known = Load();
                bool changed = false;
                // If the same code appears twice in one call, the last name wins.
                foreach (var op in operators)
                    if (!known.TryGetValue(op.Code, out var name) || name != op.Name)
                    {
                        known[op.Code] = op.Name;
                        changed = true;
                    }
                // The file is rewritten only when a name is new or has changed.
                if (changed)
                    File.WriteAllText(Ledger(), JsonSerializer.Serialize(known, new JsonSerializerOptions { WriteIndented = true }),
                                      new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Il registro è un agevolamento: se non lo si riesce a scrivere non si può
                // fermare l'archiviazione per questo; si riproverà alla prossima chiamata.
            }
        }
    }

    public static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(Ledger()))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Ledger()));
                // The dictionary is rebuilt so that codes match regardless of case.
                return loaded is null ? new(StringComparer.OrdinalIgnoreCase)
                                      : new Dictionary<string, string>(loaded, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Un registro corrotto non deve fermare il tentativo di trasferimento.
        }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    /// Il nome già visto dell'operatore, oppure il codice così com'è se mai stato letto:
    /// meglio una cartella col numero di licenza che una riusata per un'altra ditta.
    public static string NameFor(string codeOrName)
    {
        string value = codeOrName.Trim();
        var known = Load();
        if (known.TryGetValue(value, out var name)) return name;

        // Il valore può essere già un nome registrato: in quel caso si usa così com'è
        // nel registro.
        return known.Values.FirstOrDefault(v => v.Equals(value, StringComparison.OrdinalIgnoreCase)) ?? value;
    }

    /// Nome di cartella sicuro: i caratteri proibiti da Windows o una licenza che
    /// risulta composta solo di punti/spazi darebbero errori di percorso altrove.
    public static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Example on Windows: "Rossi: S.r.l. " becomes "Rossi_ S.r.l". A name made only of dots
        // and spaces becomes "sconosciuta".
        var cleaned = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray())
            .TrimEnd('.', ' ');
        return cleaned.Length == 0 ? "sconosciuta" : cleaned;
    }

    public static string LogDir(string company) => Path.Combine(AppPaths.Logs, SafeName(company));
    public static string ArchiveDir(string company) => Path.Combine(AppPaths.Archive, SafeName(company));
    public static string WorkDir(string company) => Path.Combine(AppPaths.Work, SafeName(company));

    /// Archivia un ordine già esistente mescolando più ditte: ogni riga finisce nella
    /// cartella della propria. Un ordine di una ditta sola esce intatto. Il file di
    /// origine viene poi cancellato.
    public static List<string> ArchiveOrders(string path, string archiveName, Func<string, string>? companyOf = null)
    {
        // Each call resolves a line's company through the ledger, re-reading it from disk.
        companyOf ??= NameFor;
        var written = new List<string>();

        // The company key is the first field before ';' or ',', without quotes. Grouping by the
        // resolved name puts lines that give the code and lines that give the name into one
        // folder.
        foreach (var group in OrderFile.ReadRawLines(path).GroupBy(line => companyOf(line.Split(';', ',')[0].Trim().Trim('"'))))
        {
            var target = UniqueArchiveFile(Path.Combine(ArchiveDir(group.Key), archiveName + ".txt"));
            OrderFile.Write(target, group);
            written.Add(target);
        }

        // The source is deleted only after every group has been written. An exception earlier
        // leaves it in place.
        File.Delete(path);
        return written;
    }

    /// Come ArchiveOrders, ma da righe già in memoria: nessun file di origine da
    /// leggere o cancellare.
    public static List<string> ArchiveLines(IEnumerable<string> lines, string archiveName, Func<string, string>? companyOf = null)
    {
        companyOf ??= NameFor;
        var written = new List<string>();

        foreach (var group in lines.GroupBy(line => companyOf(line.Split(';', ',')[0].Trim().Trim('"'))))
        {
            var target = UniqueArchiveFile(Path.Combine(ArchiveDir(group.Key), archiveName + ".txt"));
            OrderFile.Write(target, group);
            written.Add(target);
        }
        return written;
    }

    /// Se il file esiste già, il nome riceve un progressivo invece di sovrascriverlo.
    static string UniqueArchiveFile(string path)
    {
        if (!File.Exists(path)) return path;

        var folder = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Numbering starts at 2, so "ordine.txt" becomes "ordine (2).txt", then "ordine (3).txt".
        int n = 2;
        while (true)
        {
            var candidate = Path.Combine(folder, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
            n++;
        }
    }
}
