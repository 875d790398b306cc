namespace DaldaRia.Core.Caldera;

/// <summary>One row of an order book: bid and ask quantity and price of a
/// product on a market.</summary>
public sealed record BookRow(string Product, decimal? BidQty, decimal? BidPrice,
                             decimal? AskPrice, decimal? AskQty, string MarketCode)
{
    /// <summary>
    /// Kind returns the same value as MarketCode.
    /// </summary>
    public string Kind => MarketCode;
}
