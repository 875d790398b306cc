using System.Globalization;
using System.Text.RegularExpressions;

namespace DaldaRia.Core.Orders;

/// <summary>
/// Logica pura dell'ora di invio degli ordini: orario standard, cutoff, margini,
/// fasce riservate e nomi dei CSV con orario personalizzato.
/// </summary>
public static partial class Schedule
{
    /// <summary>Orario standard di invio.</summary>
    public static readonly TimeSpan StandardSendTime = new(17, 29, 58);

    /// <summary>Limite di consegna delle offerte.</summary>
    public static readonly TimeSpan StandardCutoff = new(17, 27, 30);

    /// <summary>Scarto minimo fra due orari scelti dall'utente.</summary>
    public static readonly TimeSpan MinDistance = TimeSpan.FromMinutes(3);

    /// <summary>Margine minimo fra l'ora attuale e l'orario scelto dall'utente.</summary>
    public static readonly TimeSpan MinLead = TimeSpan.FromMinutes(3);

    /// <summary>Anticipo del dispatch rispetto all'invio.</summary>
    public static readonly TimeSpan LaunchLead = TimeSpan.FromSeconds(150);

    /// <summary>Tempo minimo di preparazione prima dell'invio.</summary>
    public static readonly TimeSpan MinPrep = TimeSpan.FromSeconds(20);

    /// <summary>Fasce riservate in cui non si può scegliere un orario personalizzato.</summary>
    public static readonly (TimeSpan From, TimeSpan To, string Why)[] ReservedWindows =
    {
        (new TimeSpan(9, 58, 0), new TimeSpan(10, 5, 0), "quadra ARERA - M341 (10:00-10:04:20, G4.2)"),
        (new TimeSpan(17, 25, 0), new TimeSpan(17, 32, 0), "ricevuta 17:30 - cutoff 17:27:30 - docs 17:27:40")
    };

    /// <summary>Finestre di silenzio del firmatore.</summary>
    public static readonly (TimeSpan From, TimeSpan To)[] SignerQuietWindows =
    {
        (new TimeSpan(9, 59, 0), new TimeSpan(10, 3, 0)),
        (new TimeSpan(17, 27, 0), new TimeSpan(17, 32, 0))
    };

    /// <summary>Nome CSV di un ordine con orario personalizzato: data e ora nel NOME
    /// (ordini_yyyyMMdd_HHmmss.csv).</summary>
    public static string CustomFileName(DateTime day, TimeSpan time) =>
        $"ordini_{day:yyyyMMdd}_{time:hhmmss}.csv";

    /// <summary>
    /// Launched is true when the _INVIO suffix is present. The regex checks only digit counts, so
    /// an impossible date or time throws from ParseExact.
    /// </summary>
    public static (DateTime Day, bool Launched)? ParseCustomFileName(string fileName)
    {
        var m = CustomFileNameRegex().Match(fileName);
        if (!m.Success)
            return null;
        var day = DateTime.ParseExact(m.Groups[1].Value + m.Groups[2].Value,
            "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        return (day, m.Groups[3].Success);
    }

    /// <summary>Legge un orario "H:mm" o "H:mm:ss"; il '.' vale come ':'.</summary>
    public static TimeSpan? ParseTime(string text)
    {
        var m = text.Trim().Replace('.', ':');
        // Seconds are appended only when missing, so "9.30" becomes "9:30:00".
        if (TimeOfDayRegex().IsMatch(m))
            m += ":00";
        // Results of 24 hours or more are rejected.
        return TimeSpan.TryParseExact(m, "h\\:mm\\:ss", CultureInfo.InvariantCulture, out var t) && t.TotalHours < 24
            ? t
            : null;
    }

    /// <summary>Controlla un orario personalizzato: troppo vicino all'ora attuale, dentro una
    /// fascia riservata, troppo vicino a un altro orario scelto. Restituisce il messaggio
    /// d'errore oppure null.</summary>
    public static string? ValidateCustomTime(TimeSpan t, DateTime now,
        IEnumerable<TimeSpan> otherCustomTimes)
    {
        var s = t.ToString(@"hh\:mm");
        // Example: at 10:10 the earliest accepted time is 10:13. Near midnight now + MinLead
        // exceeds any time of day, so every time is rejected.
        if (t < now.TimeOfDay + MinLead)
            return Lang.T($"L'invio delle {s} è troppo vicino: deve stare almeno 3 minuti dopo l'ora attuale per tenere il margine di consegna.",
                $"Sending at {s} is too close: it must be at least 3 minutes after the current time to allow for the delivery deadline.");
        foreach (var (from, to, why) in ReservedWindows)
            if (t >= from && t < to)
                return Lang.T($@"L'invio delle {s} cadrebbe dentro la fascia riservata {from:hh\:mm\:ss} - {to:hh\:mm\:ss} ({why}): verrebbe sommerso dal traffico standard e l'invio non partirebbe.",
                    $@"Sending at {s} would fall inside the reserved window {from:hh\:mm\:ss} - {to:hh\:mm\:ss}: it would be submerged by standard traffic and the send would not go out"
                    + (from.Hours < 12 ? " (morning ARERA balancing)." : " (evening receipt and cutoff)."));
        foreach (var other in otherCustomTimes)
            if (other != t && (other - t).Duration() < MinDistance)
                return Lang.T($@"Mancano almeno 3 minuti dall'invio delle {other:hh\:mm} - serve margine di stampa e di consegna.",
                    $@"Must be at least 3 minutes from the other send scheduled at {other:hh\:mm} - margin required for print and delivery.");
        return null;
    }

    /// <summary>True se l'istante cade in una delle finestre.</summary>
    public static bool InWindow(TimeSpan t, IEnumerable<(TimeSpan From, TimeSpan To)> windows) =>
        windows.Any(w => t >= w.From && t < w.To);

    [GeneratedRegex(@"^\d{1,2}:\d{2}$")]
    private static partial Regex TimeOfDayRegex();

    [GeneratedRegex(@"^ordini_(\d{8})_(\d{6})(_INVIO)?\.csv$", RegexOptions.IgnoreCase)]
    private static partial Regex CustomFileNameRegex();

    /// <summary>Sessione di mercato: il giorno di sei ore prima dell'istante dato.</summary>
    public static string MarketSession(DateTime now) => now.AddHours(-6).ToString("yyyyMMdd");
}
