using App.Text;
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
    static string ClaimFile() => Path.Combine(AppPaths.Work, StringTable.GetString503() + DateTime.Today.ToString(StringTable.CachedText355()) + StringTable.GetString504());
    static string Key(ActivityRow r) => r.OperatorName + StringTable.GetString505() + r.OfferId + StringTable.GetString505() + r.MatchId + StringTable.GetString505() + r.Time + StringTable.GetString505() + r.Quantity + StringTable.GetString505() + r.Price;

    /// <summary>Vrátí párování, která ještě nejsou v denním souboru, a zapíše je do něj.
    /// Při prvním volání dne se soubor <b>zakládá</b>.</summary>
    public static List<ActivityRow> Claim(IEnumerable<ActivityRow> rows)
    {
        var fresh = rows.Where(static d => d.IsMatch).ToList();
        if (fresh.Count == 0) return [];
        Directory.CreateDirectory(AppPaths.Work);
        for (var n = 0; ; n++)        // soubor je zamčený jiným procesem: zkusit znovu
            try {
                using var f = new FileStream(ClaimFile(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                var have = new HashSet<string>();
                using (var rd = new StreamReader(f, System.Text.Encoding.UTF8, true, -1, true))
                    while (rd.ReadLine() is { } k) have.Add(k);
                var claimed = fresh.Where(r => have.Add(Key(r))).ToList();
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
            var price = executed > 0 ? rows.Sum(r => (r.Qty ?? 0) * (r.PriceValue ?? 0)) / executed
                              : rows.Average(r => r.PriceValue ?? 0);
            var dir = g.Key.Side == 'A' ? Lang.T(StringTable.GetString410(), StringTable.GetString415()) : g.Key.Side == 'V' ? Lang.T(StringTable.GetString409(), StringTable.GetString414()) : rows[0].Type.ToUpperInvariant();
            var q = ItNumber.Format(Math.Round(price, 3));
            var subj = Lang.T(StringTable.CachedText1067() + g.Key.OperatorName + StringTable.CachedText114() + dir + StringTable.CachedText114() + g.Key.Product + StringTable.CachedText114() + ItNumber.Format(executed) + StringTable.CachedText1068() + q,
                                            StringTable.CachedText1069() + g.Key.OperatorName + StringTable.CachedText114() + dir + StringTable.CachedText114() + g.Key.Product + StringTable.CachedText114() + ItNumber.Format(executed) + StringTable.CachedText1070() + q);
            List<string> body = !Lang.IsEnglish ? new() { StringTable.CachedText1071() + DateTime.Now.ToString(StringTable.CachedText93()) + StringTable.CachedText819(), StringTable.CachedText62(), StringTable.CachedText1072() + g.Key.OperatorName, StringTable.CachedText1073() + dir + StringTable.CachedText114() + g.Key.Product + StringTable.GetString498() + g.Key.OfferId + StringTable.CachedText67(), StringTable.CachedText62() }
                    : new() { StringTable.CachedText1074() + DateTime.Now.ToString(StringTable.CachedText93()) + StringTable.CachedText819(), StringTable.CachedText62(), StringTable.CachedText1075() + g.Key.OperatorName, StringTable.CachedText1076() + dir + StringTable.CachedText114() + g.Key.Product + StringTable.GetString498() + g.Key.OfferId + StringTable.CachedText67(), StringTable.CachedText62() };
            foreach (var r in rows)
                body.Add(Lang.T(StringTable.CachedText205() + r.Time + StringTable.CachedText1077() + r.Quantity + StringTable.CachedText1078() + r.Price + StringTable.CachedText1079() + r.Value + StringTable.CachedText1080() + r.MatchId + StringTable.CachedText67(),
                                StringTable.CachedText205() + r.Time + StringTable.CachedText1081() + r.Quantity + StringTable.CachedText1082() + r.Price + StringTable.CachedText1083() + r.Value + StringTable.CachedText1084() + r.MatchId + StringTable.CachedText67()));
            if (rows.Count > 1) body.AddRange([StringTable.CachedText62(), Lang.T(StringTable.CachedText1085() + ItNumber.Format(executed) + StringTable.CachedText1086() + q, StringTable.CachedText1087() + ItNumber.Format(executed) + StringTable.CachedText1088() + q)]);
            body.AddRange([StringTable.CachedText62(), Lang.T(StringTable.CachedText1089(), StringTable.CachedText1090())]);
            sent.Add(StringTable.CachedText1091() + g.Key.OperatorName + StringTable.CachedText114() + dir + StringTable.CachedText114() + g.Key.Product + StringTable.CachedText114() + ItNumber.Format(executed) + StringTable.CachedText1068() + ItNumber.Format(Math.Round(price, 3)) + StringTable.CachedText140() + await Mailer.SendAsync(cfg.Mail, subj, string.Join(StringTable.GetString514(), body), ct: ct));
        }
        return sent;
    }
}
