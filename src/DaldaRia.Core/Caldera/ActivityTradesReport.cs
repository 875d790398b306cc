using System.Globalization;
using App.Text;

namespace DaldaRia.Core.Caldera;

/// <summary>
/// One row of the trade activity, kept as the raw text the market lists.
/// The derived values (<see cref="When"/>, <see cref="IsMatch"/>, <see cref="Side"/>,
/// <see cref="Qty"/>, <see cref="PriceValue"/>) are computed from the raw strings on every read.
/// </summary>
public sealed record ActivityRow(
    string Time,
    string OperatorName,
    string Product,
    string Quantity,
    string Type,
    string Price,
    string Value,
    string Status,
    string Operation,
    string OfferId,
    string MatchId,
    string User)
{
    public string OtcMarketPlayerName { get; init; } = StringTable.CachedText62();
    public string OfferMode { get; init; } = StringTable.CachedText62();
    public string Volumes { get; init; } = StringTable.CachedText62();
    public string Code { get; init; } = StringTable.CachedText62();
    public string Notes { get; init; } = StringTable.CachedText62();
    public string CancellationNotes { get; init; } = StringTable.CachedText62();
    public string Cancellation { get; init; } = StringTable.CachedText62();
    public string Action { get; init; } = StringTable.CachedText62();

    public bool InAuction { get; init; }

    /// <summary>Parsed <see cref="Time"/>, or <see cref="DateTime.MinValue"/> when it does not parse.</summary>
    public DateTime When =>
        DateTime.TryParseExact(Time, StringTable.GetString525(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
            ? when
            : DateTime.MinValue;

    public bool IsMatch => Operation.Equals(StringTable.GetString553(), StringComparison.OrdinalIgnoreCase);

    public char Side => OpenOrder.SideOf(Type);

    public decimal? Qty => ItNumber.TryParse(Quantity, out var q) ? q : null;

    public decimal? PriceValue => ItNumber.TryParse(Price, out var p) ? p : null;
}
