using System.Globalization;
using DaldaRia.Core;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Operations;

namespace DaldaRia.Tests;

public class PsvRulesTests
{
    /// <summary>
    /// The default trade day. 2025-01-03 is a Friday, so a Monday gas day closes on this day.
    /// </summary>
    static readonly DateTime Friday = new(2025, 1, 3);

    /// <summary>
    /// Builds a match dated day plus time of day, with quantity 10 unless given.
    /// </summary>
    static MatchRow Trade(string product, string time, decimal price, decimal qty = 10m, DateTime? day = null) =>
        new(product, qty, price, (day ?? Friday) + TimeSpan.Parse(time, CultureInfo.InvariantCulture));

    // ---- ClosingPrices.Compute ----

    [Fact]
    public void Compute_weights_the_trades_of_the_closing_second()
    {
        // Only the two 17:30:00 trades of this product on Friday count. The others are before the
        // second, after it, another product or Thursday.
        const string p = "MGP-2025-01-06";
        var r = ClosingPrices.Compute(new DateTime(2025, 1, 6), [
            Trade(p, "17:29:59", 99m),
            Trade(p, "17:30:00", 30m, 10m),
            Trade(p, "17:30:00.900", 31m, 30m),
            Trade(p, "17:30:01", 99m),
            Trade("MGP-2025-01-07", "17:30:00", 99m),
            Trade(p, "17:30:00", 99m, day: Friday.AddDays(-1)),
        ]);
        // Weighted price is (30×10 + 31×30) / 40 = 1230 / 40 = 30.75. The plain mean is (30 + 31)
        // / 2 = 30.5.
        Assert.Equal((30.75m, 2, 40m, 30.5m), (r.Price, r.Trades, r.Quantity, r.SimpleAverage));
        // Time is the start of the closing second on the trade day, not the time of a trade.
        Assert.Equal(Friday + ClosingPrices.Close, r.Time);
    }

    /// <summary>
    /// First row: 32 and 34 at quantity 10 each give 33; the 17:30:05 trade lies outside that
    /// second. Second row: only the single first later trade counts. Third row: a null price and
    /// zero trades.
    /// </summary>
    [Theory]
    [InlineData("17:30:01=32;17:30:01.5=34;17:30:05=40", 33.0, 2)] // nothing at 17:30:00: the next second
    [InlineData("17:31:10=33;17:32:00=34", 33.0, 1)]               // later still: the first later trade
    [InlineData("17:29:00=33", null, 0)]                           // nothing from 17:30 on
    public void Compute_falls_back_to_the_next_second_then_the_first_later_trade(string trades, double? price, int count)
    {
        // Each entry is "time=price", and every trade has quantity 10.
        var matches = trades.Split(';').Select(t => t.Split('='))
            .Select(t => Trade("MGP-2025-01-06", t[0], decimal.Parse(t[1], CultureInfo.InvariantCulture))).ToList();
        var r = ClosingPrices.Compute(new DateTime(2025, 1, 6), matches);
        Assert.Equal(((decimal?)price, count), (r.Price, r.Trades));
    }

    [Theory]
    [InlineData("2025-01-07", "MGP-2025-01-07", "2025-01-06")] // Tuesday: traded Monday
    [InlineData("2025-01-06", "MGP-2025-01-06", "2025-01-03")] // Monday: traded Friday
    [InlineData("2025-01-04", "WE-2025-01", "2025-01-03")]     // Saturday: WE traded Friday
    [InlineData("2025-01-05", "WE-2025-01", "2025-01-03")]     // Sunday too
    public void Compute_picks_product_and_trade_day_for_the_gas_day(string gasDay, string product, string tradeDay)
    {
        var trade = DateTime.Parse(tradeDay, CultureInfo.InvariantCulture);
        var r = ClosingPrices.Compute(DateTime.Parse(gasDay, CultureInfo.InvariantCulture), [
            Trade(product, "17:30:00", 30m, day: trade),
            Trade(product, "17:30:00", 99m, day: trade.AddDays(-1)),
        ]);
        // The 99 trade on the day before the trade day must be left out, so the price stays 30.
        Assert.Equal((DateTime.Parse(gasDay, CultureInfo.InvariantCulture), trade, product, (decimal?)30m), (r.GasDay, r.TradeDay, r.Product, r.Price));
    }

    // ---- PsvCloser.Decide (PSV 30, range 0,03: buy limit 30,03, sell limit 29,97) ----

    static BookRow Book(double? bid, double? ask) => new("MGP-2025-01-06", 50m, (decimal?)bid, (decimal?)ask, 50m, "MGP");

    /// <summary>
    /// Each own offer has quantity 5. An empty string gives no offers, because of
    /// RemoveEmptyEntries.
    /// </summary>
    static IEnumerable<(decimal, decimal)> Own(string prices) =>
        prices.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => (decimal.Parse(p, CultureInfo.InvariantCulture), 5m));

    [Theory]
    [InlineData('A', null, 29.9, 30.02)] // no PSV yet
    [InlineData('A', 30.0, 29.9, null)]  // no ask to close a buy against
    [InlineData('V', 30.0, null, 30.1)]  // no bid to close a sell against
    public void Decide_does_nothing_without_psv_or_best_price(char side, double? psv, double? bid, double? ask)
    {
        var d = PsvCloser.Decide(side, (decimal?)psv, 0.03m, Book(bid, ask), []);
        Assert.False(d.Modify);
        Assert.Null(d.NewPrice);
        Assert.Null(d.Best);
    }

    [Theory]
    [InlineData('A', 30.05, "", false, null)]       // ask beyond PSV + range
    [InlineData('A', 30.02, "", true, 30.03)]       // in range: move to the limit
    [InlineData('A', 30.02, "30.05", true, 30.03)]  // own sell beyond the limit does not matter
    [InlineData('A', 30.02, "30.03", true, 30.02)]  // own sell within the limit: stop at the best ask
    [InlineData('A', 30.02, "30.02", false, null)]  // own sell is the best ask: would trade with itself
    [InlineData('V', 29.95, "", false, null)]       // bid beyond PSV - range
    [InlineData('V', 29.98, "", true, 29.97)]
    [InlineData('V', 29.98, "29.97", true, 29.98)]
    [InlineData('V', 29.98, "29.98", false, null)]
    public void Decide_moves_within_the_range_without_crossing_own_offers(char side, double best, string own,
        bool modify, double? newPrice)
    {
        // The other side of the book is set away from the limit, so only best decides.
        var book = side == 'A' ? Book(29.9, best) : Book(best, 30.1);
        var d = PsvCloser.Decide(side, 30m, 0.03m, book, Own(own));
        Assert.Equal((modify, (decimal?)newPrice, (decimal?)best), (d.Modify, d.NewPrice, d.Best));
        // The limit is reported even when no move is made.
        Assert.Equal(side == 'A' ? 30.03m : 29.97m, d.Limit);
    }

    // ---- OfferSender.SellPathFree (sell 10 at 30) ----

    [Theory]
    [InlineData("", null, 0, true)]             // no own buys
    [InlineData("29.9", null, 0, true)]         // own buys below the sell
    [InlineData("30", null, 0, false)]          // own buy at the sell price, no book
    [InlineData("30", 30.1, 10, true)]          // bid above every own buy with enough quantity
    [InlineData("30", 30.1, 9, false)]          // bid above, quantity short
    [InlineData("30;30.2", 30.1, 50, false)]    // bid not above the highest own buy
    [InlineData("30", 30.0, 50, false)]         // bid equal to the own buy
    public void SellPathFree_only_when_no_own_buy_can_take_the_sell(string ownBuys, double? bid, int bidQty, bool free)
    {
        // A null bid means no book at all. The ask of 31 plays no part in a sell.
        var book = bid is null ? null : Book(bid, 31) with { BidQty = bidQty };
        Assert.Equal(free, OfferSender.SellPathFree(30m, 10m, book, Own(ownBuys)));
    }
}
