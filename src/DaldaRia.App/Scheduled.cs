using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaldaRia.Core;
using DaldaRia.Core.Orders;

namespace DaldaRia.App;

/// <summary>File di ordini programmati presenti per la data corrente: lo
/// standard e i personalizzati ordini_yyyyMMdd_*.csv, ordinati per orario.</summary>
internal static class Scheduled
{
    /// <summary>
    /// Orders rereads the file on every access.
    /// </summary>
    public sealed record File(string Path, string Time, bool Standard)
    {
        /// <summary>Le righe degli ordini del file (senza intestazione), come sono scritte.</summary>
        public List<string> Orders => OrderFile.ReadRawLines(Path);
    }

    public static List<File> Files()
    {
        var files = new List<File>();
        if (System.IO.File.Exists(AppPaths.StandardOrdersFile))
            files.Add(new File(AppPaths.StandardOrdersFile, "17:29:58", true));
        if (Directory.Exists(AppPaths.ScheduledOrders))
            foreach (var f in Directory.GetFiles(AppPaths.ScheduledOrders, $"ordini_{DateTime.Today:yyyyMMdd}_*.csv"))
            {
                // Only today's custom files whose name parses with false as its second part are
                // listed.
                if (Schedule.ParseCustomFileName(Path.GetFileName(f)) is (var time, false))
                    files.Add(new File(f, time.ToString("HH:mm:ss"), false));
            }
        // The times are zero-padded "HH:mm:ss" strings, so string order is chronological.
        return files.OrderBy(f => f.Time).ToList();
    }

    /// <summary>Firma esatta dell'insieme: cambia se un file viene aggiunto,
    /// tolto o modificato, e solo allora.</summary>
    public static string Stamp() =>
        string.Join(";", Files().Select(f => $"{f.Path}|{System.IO.File.GetLastWriteTimeUtc(f.Path).Ticks}"));
}
