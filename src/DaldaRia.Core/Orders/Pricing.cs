using App.Text;
using DaldaRia.Core.Caldera;

namespace DaldaRia.Core.Orders;

public static class Pricing
{
    // Limit price for an order line: the user's price, or for a market order the
    // book price moved by delta (ask + delta to buy, bid − delta to sell).
    public static (decimal Limit, decimal? ExactBook) PriceFor(OrderLine o, BookRow? book, decimal delta)
    {
        if (o.Price is decimal p) return (p, null); // user specified a limit price
        if (book is null) throw new InvalidOperationException(StringTable.CachedText349() + o.Product + StringTable.CachedText350());
        if (o.Type == 'A')
        {
            var ai = book.AskPrice ?? throw new InvalidOperationException(StringTable.CachedText351());
            return (ai + delta, ai);
        }
        var bi = book.BidPrice ?? throw new InvalidOperationException(StringTable.CachedText352());
        return (bi - delta, bi);
    }
}
