using System.Windows.Markup;
using DaldaRia.Core;

namespace DaldaRia.App;

/// <summary>
/// Markup extension <c>{l:T It="…" En="…"}</c>: inline two-language strings in XAML.
/// The pick follows <c>Lang.T</c>, so both candidates always exist.
///
/// For dynamic text (status lines, log lines built in code) use `Lang.T(it, en)` — same pick —
/// at the moment the line is written.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>Italian candidate — the native UI language.</summary>
    public string It { get; set; } = "";
    /// <summary>English candidate — the other supported language.</summary>
    public string En { get; set; } = "";

    // A string value, not a binding: resolved once when the element is created.
    public override object ProvideValue(IServiceProvider serviceProvider)
        => Lang.T(It, En);
}
