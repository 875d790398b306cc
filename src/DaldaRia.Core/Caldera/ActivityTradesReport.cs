using System.Globalization;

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
    public string OtcMarketPlayerName { get; init; } = "";
    public string OfferMode { get; init; } = "";
    public string Volumes { get; init; } = "";
    public string Code { get; init; } = "";
    public string Notes { get; init; } = "";
    public string CancellationNotes { get; init; } = "";
    public string Cancellation { get; init; } = "";
    public string Action { get; init; } = "";

    /// <summary>
    /// Set by the reader from the raw cell, so it stays false when that cell is absent.
    /// </summary>
    public bool InAuction { get; init; }

    /// <summary>Parsed <see cref="Time"/>, or <see cref="DateTime.MinValue"/> when it does not parse.</summary>
    public DateTime When =>
        DateTime.TryParseExact(Time, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
            ? when
            : DateTime.MinValue;

    /// <summary>
    /// Only an Operation equal to "abbinata", ignoring case, counts as a match; empty or any other
    /// text is not a match.
    /// </summary>
    public bool IsMatch => Operation.Equals("abbinata", StringComparison.OrdinalIgnoreCase);

    public char Side => OpenOrder.SideOf(Type);

    /// <summary>
    /// Null when Quantity does not parse under ItNumber's rules; PriceValue below behaves the same
    /// for Price.
    /// </summary>
    public decimal? Qty => ItNumber.TryParse(Quantity, out var q) ? q : null;

    public decimal? PriceValue => ItNumber.TryParse(Price, out var p) ? p : null;
}
