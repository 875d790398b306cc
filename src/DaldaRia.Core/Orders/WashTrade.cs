/*
 * Finds orders that would trade against the same company's own orders, and builds the refusal
 * texts shown for them, each given to Lang.T in English and Polish. Find groups order lines by
 * trimmed, case-folded company and product and reports a buy/sell pair whose prices cross;
 * FindInLines parses raw CSV lines first and then calls Find. FindAgainstOpen checks each repriced
 * order against the company's open offers and a book snapshot, carrying quantity already taken
 * from one order to the next within a call. The message texts are built as Headline, then the
 * list, then Refusal, which ends with NothingSent; Body strips Headline off again.
 */
using DaldaRia.Core.Caldera;

namespace DaldaRia.Core.Orders;

public static class WashTrade
{
    public static List<Conflict> Find(IEnumerable<OrderLine> orders)
    {
        var conflicts = new List<Conflict>();
        // Because the key is trimmed and upper-cased, " acme" and "ACME" fall into one group,
        // while the Conflict keeps the first line's spelling.
        foreach (var group in orders.GroupBy(o => (o.Company.Trim().ToUpperInvariant(), o.Product.Trim().ToUpperInvariant())))
        {
            // Every buy 'A' is paired with every sell 'V' in the group, and a missing price counts
            // as crossing. So a buy at 10 conflicts with a sell at 10 or an unpriced sell, but not
            // with a sell at 10.5. Only the first pair is kept, so a group gives at most one
            // Conflict.
            var pair = group.Where(o => o.Type == 'A')
                .SelectMany(buy => group, (buy, sell) => (buy, sell))
                .Where(p => p.sell.Type == 'V')
                .Where(p => p.buy.Price is null || p.sell.Price is null || p.sell.Price <= p.buy.Price)
                .FirstOrDefault();
            // When no pair matches, the default tuple has a null buy.
            if (pair.buy is not null)
                conflicts.Add(new Conflict(group.First().Company, group.First().Product,
                    pair.buy.Price, pair.sell.Price));
        }
        return conflicts;
    }

    /// <summary>The conflict is on the order's company and product.</summary>
    public static bool Involves(Conflict c, OrderLine order) =>
        SameText(c.Company, order.Company) && SameText(c.Product, order.Product);

    /// <summary>
    /// A null price is shown as a market order.
    /// </summary>
    public static string Prices(Conflict c) =>
        Lang.T("Buy " + (c.BuyPrice is { } b ? ItNumber.Format(b) : "at market") +
            " vs sell " + (c.SellPrice is { } s ? ItNumber.Format(s) : "at market"),
            "Kupno " + (c.BuyPrice is { } pb ? ItNumber.Format(pb) : "po rynku") +
            " vs sprzedaż " + (c.SellPrice is { } ps ? ItNumber.Format(ps) : "po rynku"));

    public static List<Conflict> FindInLines(IEnumerable<string> csvLines)
    {
        // The given lines carry no header, so OrderFile.Header is put first.
        var lines = new List<string> { OrderFile.Header };
        lines.AddRange(csvLines);
        return Find(OrderFile.Parse(lines));
    }

    public static List<OpenConflict> FindAgainstOpen(IEnumerable<(OrderLine Line, decimal? NewPrice)> orders,
        IEnumerable<OpenOrder> open, IEnumerable<BookRow>? book = null)
    {
        var conflicts = new List<OpenConflict>();
        var opens = open.ToList();
        var bookRows = (book ?? []).ToList();
        var consumed = new Dictionary<(string Company, string Product, char Side), decimal>();
        foreach (var (line, newPrice) in orders)
        {
            // Orders with no new price are skipped.
            if (newPrice is not { } p) continue;
            // Only the company's open offers on the same product, on the opposite side and with a
            // parseable price, are kept. A quantity that does not parse counts as 0.
            var others = opens.Where(o => SameText(o.OperatorCode, line.Company)
                    && SameText(o.Product, line.Product))
                .Select(o => (Offer: o, Side: o.Side, Price: ItNumber.Parse(o.Price), Qty: ItNumber.Parse(o.Quantity) ?? 0))
                .Where(x => x.Side is 'A' or 'V' && x.Side != line.Type && x.Price is not null)
                .ToList();
            // This is the first offer in list order that the new price reaches. For example, a buy
            // at 10 is hit by an open sell at 9.5 or 10.
            var worst = others.FirstOrDefault(x => line.Type == 'A' ? x.Price <= p : x.Price >= p);
            if (worst.Offer is null) continue;
            var row = bookRows.FirstOrDefault(r => SameText(r.Product, line.Product));
            var best = line.Type == 'A' ? row?.AskPrice : row?.BidPrice;
            // If the new price also reaches the book's best opposite price, the book quantity
            // there, minus the company's own offers at that exact price, counts as other traders'
            // quantity, floored at 0. For example, an ask of 500 at 10 with 200 of the company's
            // own gives 300. Otherwise it is 0.
            var othersQty = best is { } b && (line.Type == 'A' ? b <= p : b >= p)
                ? Math.Max(0, ((line.Type == 'A' ? row?.AskQty : row?.BidQty) ?? 0)
                    - others.Where(x => x.Price == best).Sum(x => x.Qty)) : 0;
            // The same normalised key lets later orders in the call see what earlier ones took. If
            // 300 is available and a first buy takes 200, the next one gets only 100.
            var taken = (Company: line.Company.Trim().ToUpperInvariant(), line.Product.Trim().ToUpperInvariant(), line.Type);
            othersQty = Math.Max(0, othersQty - consumed.GetValueOrDefault(taken));
            consumed[taken] = consumed.GetValueOrDefault(taken) + Math.Min(othersQty, line.Quantity);
            conflicts.Add(new OpenConflict(line.Company, line.Product, line.Type, line.Quantity, p,
                worst.Offer.OfferId, worst.Price!.Value, best, othersQty));
        }
        return conflicts;
    }

    public static string Message(IEnumerable<string> conflicts) =>
        Headline + " " +
        Lang.T("These orders would fill against your own offers (ORD088):", "Te zlecenia wejdą w twoje własne oferty (ORD088):") +
        string.Join("; ", conflicts.Select(c => "• " + c)) + " " +
        Lang.T("Skipped — change their price or remove your own offer first, then try again.",
            "Pominięto — zmień ich cenę albo najpierw usuń własną ofertę i spróbuj ponownie.") +
        Refusal();

    public static string OpenMessage(IEnumerable<string> conflicts) =>
        Headline + " " +
        Lang.T("These orders would fill against the market as it stands (ORD088):", "Te zlecenia wejdą w rynek taki, jaki jest (ORD088):") +
        string.Join("; ", conflicts.Select(c => "• " + c)) + " " +
        Lang.T("Skipped — your order is better than the best open price, so it would fill against someone else. " +
            "Change the price, cover the quantity, remove your own offer, or wait for the book to change, then try again.",
            "Pominięto — Twoje zlecenie jest lepsze niż najlepsza otwarta cena, więc wejdzie u kogoś innego. " +
            "Zmień cenę, zabezpiecz ilość, usuń własną ofertę albo poczekaj, aż książka się zmieni, i spróbuj ponownie.") +
        Refusal();

    public static string Headline
        => Lang.T(@"❛ You can't trade with yourself. ❜", @"❛ Nie handlujesz ze sobą. ❜");

    private static string Refusal()
        => Lang.T(" (CALDERA refuses: ORD088_WASH_TRADE) ", " (CALDERA odmawia: ORD088_WASH_TRADE) ") + NothingSent;

    public static string Body(string message) =>
        message.StartsWith(Headline) ? message[Headline.Length..].TrimStart() : message;

    public static string CoveredWarning =>
        Lang.T("+ covered from your own offers (ORD088)", "+ pokryte z własnych ofert (ORD088)");

    public static string NothingSent
        => Lang.T("Nothing was sent.", "Nie wysłano niczego.");

    /// <summary>Subject identity, not case.</summary>
    internal static bool SameText(string a, string b) =>
        a.Trim().Equals(b.Trim(), StringComparison.OrdinalIgnoreCase);

    public sealed record Conflict(string Company, string Product, decimal? BuyPrice, decimal? SellPrice);

    public sealed record OpenConflict(string Company, string Product, char NewType, decimal NewQty,
        decimal NewPrice, string OfferId, decimal OpenPrice, decimal? BestPrice, decimal OthersQty)
    {
        /// <summary>
        /// Covered means other traders' quantity at the best price covers the whole new order.
        /// </summary>
        public bool Covered => OthersQty >= NewQty;
    }
}
