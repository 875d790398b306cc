/*
 * Keeps one process-wide language flag that picks paired Italian or English texts and the matching
 * culture.
 */
namespace DaldaRia.Core;

/// Lingua dell'interfaccia: italiano o inglese.
public static class Lang
{
    public const string Italian = "it";
    public const string English = "en";

    public static bool IsEnglish { get; private set; }

    /// <summary>
    /// Only "en", ignoring case, selects English; any other code, null included, selects Italian.
    /// </summary>
    public static void Set(string code) =>
        IsEnglish = string.Equals(code, English, StringComparison.OrdinalIgnoreCase);

    public static string T(string it, string en) => IsEnglish ? en : it;

    public static System.Globalization.CultureInfo Culture =>
        System.Globalization.CultureInfo.GetCultureInfo(IsEnglish ? "en-GB" : "it-IT");
}
