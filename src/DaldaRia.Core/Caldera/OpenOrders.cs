namespace DaldaRia.Core.Caldera;

/// <summary>
/// An open order row, kept as the raw text the market lists.
/// <see cref="Qty"/> and <see cref="PriceValue"/> are parsed from the raw strings
/// on every read rather than cached.
/// </summary>
/// <param name="OperatorCode">Operator account code.</param>
/// <param name="OperatorName">Operator display name.</param>
/// <param name="OfferId">Server-side id of the offer.</param>
/// <param name="Product">Commodity name.</param>
/// <param name="Quantity">Remaining volume, raw.</param>
/// <param name="Type">Order type text; <see cref="Side"/> is derived from it.</param>
/// <param name="Price">Unit price, raw.</param>
/// <param name="Date">Entry time, raw.</param>
/// <param name="Status">Order status, raw.</param>
/// <param name="Expiry">Expiry time, raw.</param>
public sealed record OpenOrder(
    string OperatorCode,
    string OperatorName,
    string OfferId,
    string Product,
    string Quantity,
    string Type,
    string Price,
    string Date,
    string Status,
    string Expiry)
{
    /// <summary>'A' or 'V' as derived from <see cref="Type"/>, '\0' when neither matches.</summary>
    public char Side => SideOf(Type);

    /// <summary>Decimal(<see cref="Quantity"/>), or null when it does not parse.</summary>
    public decimal? Qty => ItNumber.TryParse(Quantity, out var q) ? q : null;

    /// <summary>Decimal(<see cref="Price"/>), or null when it does not parse.</summary>
    public decimal? PriceValue => ItNumber.TryParse(Price, out var p) ? p : null;

    /// <summary>
    /// Matches a prefix, ignoring case and leading spaces, so " vendita limite" gives 'V'. Any
    /// other text gives '\0', which callers must handle. type must not be null.
    /// </summary>
    public static char SideOf(string type)
    {
        var t = type.TrimStart();
        if (t.StartsWith("Acquisto", StringComparison.OrdinalIgnoreCase)) return 'A';
        if (t.StartsWith("Vendita", StringComparison.OrdinalIgnoreCase)) return 'V';
        return '\0';
    }
}
