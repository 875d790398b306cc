/*
 * Picks out the match rows that have not yet been announced today and sends one e-mail per offer
 * for them. Claim filters rows to matches, then opens a daily key file in AppPaths.Work
 * exclusively, keeps only rows whose key is not already listed, and appends those keys before
 * returning the rows. SendAsync groups the rows it receives by operator, offer, product and side,
 * and builds a bilingual e-mail for each group with the matches and a weighted price. Keys are
 * written as soon as they are claimed, so a row whose mail later fails is not claimed again.
 */
using DaldaRia.Core.Config;
using DaldaRia.Core.Caldera;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DaldaRia.Core.Notifications;

/// <summary>
/// Oznámení o párování ofert. Každé párování se oznámí jen jednou; evidence oznámených
/// je v denním souboru ve složce <see cref="AppPaths.Work"/>, který mohou sdílet i další
/// procesy (soubor se otevírá výhradně).
/// </summary>
public static class MatchMails
{
    /// <summary>
    /// The date comes from DateTime.Today, so after midnight a new file is used and keys from
    /// earlier days are no longer checked.
    /// </summary>
    static string ClaimFile() => Path.Combine(AppPaths.Work, "abbinamenti_notificati_" + DateTime.Today.ToString("yyyyMMdd") + ".txt");
    /// <summary>
    /// A row's identity is these fields joined with '|'; a difference in any one of them makes the
    /// row count as a new match.
    /// </summary>
    static string Key(ActivityRow r) => r.OperatorName + "|" + r.OfferId + "|" + r.MatchId + "|" + r.Time + "|" + r.Quantity + "|" + r.Price;

    /// <summary>Vrátí párování, která ještě nejsou v denním souboru, a zapíše je do něj.
    /// Při prvním volání dne se soubor <b>zakládá</b>.</summary>
    public static List<ActivityRow> Claim(IEnumerable<ActivityRow> rows)
    {
        var fresh = rows.Where(static d => d.IsMatch).ToList();
        // With no matches, the method returns without creating the folder or the file.
        if (fresh.Count == 0) return [];
        Directory.CreateDirectory(AppPaths.Work);
        // Any IOException, not only a lock, is retried after a 100 ms sleep while n < 20. That
        // allows up to 21 attempts, and the last failure is thrown to the caller.
        for (var n = 0; ; n++)        // soubor je zamčený jiným procesem: zkusit znovu
            try {
                // FileShare.None keeps the read, check and append as one step against other
                // processes. OpenOrCreate creates the day's file on first use.
                using var f = new FileStream(ClaimFile(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                var have = new HashSet<string>();
                // leaveOpen=true keeps f open for the append that follows.
                using (var rd = new StreamReader(f, System.Text.Encoding.UTF8, true, -1, true))
                    while (rd.ReadLine() is { } k) have.Add(k);
                // HashSet.Add returns false for keys already in the file and for repeats within
                // this batch, so each key is claimed only once.
                var claimed = fresh.Where(r => have.Add(Key(r))).ToList();
                // The reader may have moved the position, so the stream seeks to the end first.
                // The encoding has no BOM so that appending does not put one in the middle of the
                // file.
                if (claimed.Count > 0) { f.Seek(0, SeekOrigin.End); using var wr = new StreamWriter(f, new System.Text.UTF8Encoding(false), -1, true); foreach (var r in claimed) wr.WriteLine(Key(r)); }
                return claimed;
            } catch (IOException) when (n < 20) { Thread.Sleep(100); }
    }

    /// <summary>Jeden e-mail za ofertu (operátor+oferta+produkt+strana): jednotlivá párování,
    /// celkový objem a objemem vážená průměrná cena. Vrací souhrnné řádky s výsledkem odeslání.</summary>
    public static async Task<List<string>> SendAsync(IEnumerable<ActivityRow> fresh, CancellationToken ct = default)
    {
        var cfg = ConfigStore.Load();
        var sent = new List<string>();
        foreach (var g in fresh.GroupBy(r => (r.OperatorName, r.OfferId, r.Product, r.Side)))
        {
            var rows = g.OrderBy(r => r.When).ToList();
            var executed = rows.Sum(r => r.Qty ?? 0);
            // Volume-weighted price: 10 MW at 50 and 30 MW at 70 gives (500 + 2100) / 40 = 65. If
            // the total volume is 0, the plain mean of the prices is used instead.
            var price = executed > 0 ? rows.Sum(r => (r.Qty ?? 0) * (r.PriceValue ?? 0)) / executed
                              : rows.Average(r => r.PriceValue ?? 0);
            // Side 'A' is buy and 'V' is sell; any other side falls back to the first row's Type.
            var dir = g.Key.Side == 'A' ? Lang.T("ACQUISTO", "BUY") : g.Key.Side == 'V' ? Lang.T("VENDITA", "SELL") : rows[0].Type.ToUpperInvariant();
            var priceText = ItNumber.Format(Math.Round(price, 3));
            var subj = Lang.T("[CALDERA] Abbinamento - " + g.Key.OperatorName + " " + dir + " " + g.Key.Product + " " + ItNumber.Format(executed) + " MW, prezzo medio " + priceText,
                                            "[CALDERA] Match - " + g.Key.OperatorName + " " + dir + " " + g.Key.Product + " " + ItNumber.Format(executed) + " MW, average price " + priceText);
            List<string> body = !Lang.IsEnglish ? new() { "Abbinamento su CALDERA del " + DateTime.Now.ToString("dd/MM/yyyy") + " - DaldaRia", "", "Società: " + g.Key.OperatorName, "Offerta: " + dir + " " + g.Key.Product + " (OfferId " + g.Key.OfferId + ")", "" }
                    : new() { "Match on CALDERA of " + DateTime.Now.ToString("dd/MM/yyyy") + " - DaldaRia", "", "Company: " + g.Key.OperatorName, "Offer: " + dir + " " + g.Key.Product + " (OfferId " + g.Key.OfferId + ")", "" };
            foreach (var r in rows)
                body.Add(Lang.T("  " + r.Time + " - " + r.Quantity + " MW al prezzo " + r.Price + " EUR/MWh (controvalore " + r.Value + " EUR, abbinamento n. " + r.MatchId + ")",
                                "  " + r.Time + " - " + r.Quantity + " MW at price " + r.Price + " EUR/MWh (value " + r.Value + " EUR, match no. " + r.MatchId + ")"));
            if (rows.Count > 1) body.AddRange(["", Lang.T("Totale abbinato: " + ItNumber.Format(executed) + " MW, prezzo medio ponderato " + priceText, "Total matched: " + ItNumber.Format(executed) + " MW, weighted average price " + priceText)]);
            body.AddRange(["", Lang.T("Mail automatica di DaldaRia: abbinamento letto dall'attività giornaliera di CALDERA.", "Automatic e-mail from DaldaRia: match read from the CALDERA daily activity.")]);
            // The summary line is always in Italian. Groups are mailed one at a time, and each
            // line ends with the value returned by Mailer.SendAsync.
            sent.Add("Mail abbinamento " + g.Key.OperatorName + " " + dir + " " + g.Key.Product + " " + ItNumber.Format(executed) + " MW, prezzo medio " + priceText + ": " + await Mailer.SendAsync(cfg.Mail, subj, string.Join("\r\n", body), ct: ct));
        }
        return sent;
    }
}
