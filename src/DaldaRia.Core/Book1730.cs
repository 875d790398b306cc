using System.Globalization;
using System.Text;
using DaldaRia.Core.Caldera;

namespace DaldaRia.Core;

/// <summary>
/// Book CALDERA registrato agli orari di chiusura: un CSV per giorno di negoziazione sotto
/// la cartella dati, una riga per prodotto e lettura
/// (ora;prodotto;quantita acquisto;prezzo acquisto;prezzo vendita;quantita vendita),
/// numeri in cultura invariante. Solo informativo: confronto con il prezzo PSV.
/// </summary>
public static class Book1730
{
    private const string Header = "ora;prodotto;quantita acquisto;prezzo acquisto;prezzo vendita;quantita vendita";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Orari di registrazione; Times[0] è la chiusura delle 17:30:00.</summary>
    public static readonly IReadOnlyList<TimeSpan> Times = [ClosingPrices.Close];

    public static string FileFor(DateTime day) =>
        Path.Combine(AppPaths.Root, "Book1730", $"book1730_{day:yyyyMMdd}.csv");

    /// <summary>Attende l'orario del giorno indicato, legge il book una volta e ne accoda le
    /// righe al CSV del giorno. Un orario già passato da oltre un minuto non si registra più;
    /// un errore di lettura o scrittura finisce nel log.</summary>
    public static async Task RecordAsync(CalderaSession session, DateTime day, TimeSpan time,
        Action<string> log, CancellationToken ct = default)
    {
        var at = day.Date + time;
        // A run up to one minute late still records; after that it is skipped.
        if (DateTime.Now - at > TimeSpan.FromMinutes(1))
        {
            log($"Book delle {time:hh\\:mm\\:ss} non registrato: orario già passato");
            return;
        }
        // Il timer può scattare un attimo prima dell'orologio: si riattende fino all'ora esatta.
        for (var wait = at - DateTime.Now; wait > TimeSpan.Zero; wait = at - DateTime.Now)
            await Task.Delay(wait, ct);
        try
        {
            // The time is taken before the request, so each row carries the moment the read
            // started.
            var read = DateTime.Now;
            var book = await CalderaApi.GetBookAsync(session, ct);
            Append(day, read, book);
            log($"Book delle {read:HH:mm:ss.fff} registrato: {book.Count} prodotti in {FileFor(day)}");
        }
        catch (Exception ex) when (ex is CalderaException or HttpRequestException or IOException or UnauthorizedAccessException)
        {
            log($"Book delle {time:hh\\:mm\\:ss} non registrato: {ex.Message}");
        }
    }

    /// <summary>Accoda al CSV del giorno una riga per prodotto del book letto all'istante dato.</summary>
    private static void Append(DateTime day, DateTime read, IEnumerable<BookRow> book)
    {
        var path = FileFor(day);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var lines = book.Select(b => string.Join(';', read.ToString("HH:mm:ss.fff", Inv), b.Product,
            N(b.BidQty), N(b.BidPrice), N(b.AskPrice), N(b.AskQty)));
        // The header is written only when the file is new; later recordings the same day just
        // append rows.
        File.AppendAllLines(path, File.Exists(path) ? lines : lines.Prepend(Header), new UTF8Encoding(false));
    }

    /// <summary>Il book del prodotto registrato all'orario dato (al secondo): ora di lettura,
    /// prezzo in acquisto e in vendita; null se non registrato.</summary>
    public static (DateTime Time, decimal? Buy, decimal? Sell)? Read(DateTime day, string product, TimeSpan time)
    {
        var path = FileFor(day);
        if (!File.Exists(path)) return null;
        // Rows match on the second prefix: "17:30:00" matches "17:30:00.123". The first matching
        // row wins.
        var second = time.ToString(@"hh\:mm\:ss");
        var c = File.ReadLines(path).Skip(1).Select(l => l.Split(';'))
            .FirstOrDefault(r => r.Length >= 6 && r[0].StartsWith(second, StringComparison.Ordinal) && r[1] == product);
        if (c == null) return null;
        // The time keeps its milliseconds. An empty price field gives null, and a malformed one
        // throws.
        return (day.Date + TimeSpan.Parse(c[0], Inv), D(c[3]), D(c[4]));
    }

    /// <summary>
    /// A missing value is written as an empty field, which D reads back as null.
    /// </summary>
    private static string N(decimal? v) => v?.ToString(Inv) ?? "";

    private static decimal? D(string s) => s.Length == 0 ? null : decimal.Parse(s, NumberStyles.Number, Inv);
}
