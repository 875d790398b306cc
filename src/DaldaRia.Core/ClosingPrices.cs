using System.Globalization;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;

namespace DaldaRia.Core;

/// <summary>Prezzo di chiusura di un prodotto in un giorno di negoziazione.</summary>
public sealed record ClosingPrice(DateTime GasDay, DateTime TradeDay, string Product, decimal? Price,
    DateTime? Time, int Trades, decimal Quantity, decimal? SimpleAverage);

/// <summary>
/// Prezzo di chiusura MGP-PSV: gli scambi del prodotto alle 17:30:00 del giorno di
/// negoziazione, altrimenti alle 17:30:01, in media ponderata per quantità; altrimenti il
/// primo scambio successivo. L'MGP-yyyy-MM-dd si negozia il giorno feriale prima del giorno
/// gas; il prodotto WE il venerdì, per sabato e domenica.
/// </summary>
public static class ClosingPrices
{
    public static readonly TimeSpan Close = new(17, 30, 0);

    public static bool IsWeekend(DateTime gasDay) =>
        gasDay.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    /// <summary>
    /// The previous weekday. A Monday gas day gives the Friday before, and so do Saturday and
    /// Sunday.
    /// </summary>
    public static DateTime TradeDayFor(DateTime gasDay)
    {
        var day = gasDay.Date.AddDays(-1);
        while (IsWeekend(day)) day = day.AddDays(-1);
        return day;
    }

    /// <summary>
    /// Weekend days use the ISO week year and number, so Saturday and Sunday of one weekend map to
    /// the same WE product.
    /// </summary>
    private static string ProductFor(DateTime gasDay) => IsWeekend(gasDay)
        ? $"WE-{ISOWeek.GetYear(gasDay)}-{ISOWeek.GetWeekOfYear(gasDay):00}"
        : $"MGP-{gasDay:yyyy-MM-dd}";

    /// <summary>
    /// At derives GasDay from the product, and this overrides it with the requested date.
    /// </summary>
    public static ClosingPrice Compute(DateTime gasDay, IEnumerable<MatchRow> matches) =>
        At(ProductFor(gasDay.Date), TradeDayFor(gasDay), matches) with { GasDay = gasDay.Date };

    public static ClosingPrice At(string product, DateTime day, IEnumerable<MatchRow> matches)
    {
        var close = day.Date + Close;
        // Only trades on the trade day at or after 17:30:00 are kept, in time order.
        var trades = matches.Where(m => m.Product == product && m.Time.Date == day.Date && m.Time >= close)
                            .OrderBy(m => m.Time).ToList();
        // First window is 17:30:00 up to 17:30:01 excluded. If empty, 17:30:00 up to 17:30:02
        // excluded. If still empty, the first later trade.
        var chosen = trades.Where(m => m.Time < close.AddSeconds(1)).ToList();
        if (chosen.Count == 0) chosen = trades.Where(m => m.Time < close.AddSeconds(2)).ToList();
        if (chosen.Count == 0) chosen = trades.Take(1).ToList();
        // Falls back to the trade day when the product yields no delivery day.
        var gasDay = GuaranteeCalculator.DeliveryDays(product).FirstOrDefault(day.Date);
        if (chosen.Count == 0)
            return new ClosingPrice(gasDay, day.Date, product, null, null, 0, 0, null);
        var qty = chosen.Sum(m => m.Quantity);
        // Weighted by quantity: 10 @ 30 and 30 @ 32 give 1260/40 = 31.5, with a simple average of
        // 31. A zero total quantity falls back to the simple average. Both are rounded to three
        // decimals.
        var price = qty > 0 ? chosen.Sum(m => m.Price * m.Quantity) / qty : chosen.Average(m => m.Price);
        return new ClosingPrice(gasDay, day.Date, product, Math.Round(price, 3), chosen[0].Time, chosen.Count, qty,
            Math.Round(chosen.Average(m => m.Price), 3));
    }
}
