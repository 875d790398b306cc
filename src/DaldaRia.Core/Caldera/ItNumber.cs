using System.Globalization;
using System.Net;

namespace DaldaRia.Core.Caldera;

/// <summary>Numeri all'italiana, come li elenca il GME e li scrive l'utente:
/// virgola decimale, punto delle migliaia; senza virgola il punto vale come decimale
/// (25.5 scritto all'inglese). Una cella vuota o "&amp;nbsp;" non ha valore.</summary>
public static class ItNumber
{
    public static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("it-IT");
    public static CultureInfo It => Culture;

    /// <summary>
    /// Prints up to ten decimals with a comma and no trailing zeros, e.g. 25.50 gives "25,5".
    /// </summary>
    public static string Format(decimal value) => value.ToString("0.##########", Culture);

    public static decimal? Parse(string? text) => TryParse(text, out var value) ? value : null;

    public static bool TryParse(string? text, out decimal value)
    {
        var s = CleanCell(text);
        // Without a comma, every dot is taken as the decimal separator. "25.5" reads as 25.5, but
        // "1.000" reads as 1. With a comma, "1.234,5" reads as 1234.5.
        return decimal.TryParse(s.Contains(',') ? s : s.Replace('.', ','), NumberStyles.Number, Culture, out value);
    }

    /// <summary>
    /// HtmlDecode turns "&amp;nbsp;" into U+00A0, which Trim removes, so such a cell becomes empty
    /// and does not parse.
    /// </summary>
    public static string CleanCell(string? cell) => WebUtility.HtmlDecode(cell ?? "").Trim();
}
