using DaldaRia.Core.Caldera;

namespace DaldaRia.Core.Orders;

public static class Pricing
{
    // Limit price for an order line: the user's price, or for a market order the
    // book price moved by delta (ask + delta to buy, bid − delta to sell).
    public static (decimal Limit, decimal? ExactBook) PriceFor(OrderLine o, BookRow? book, decimal delta)
    {
        // A user price is returned as-is: delta is ignored and no book is needed.
        if (o.Price is decimal p) return (p, null); // user specified a limit price
        if (book is null) throw new InvalidOperationException("Prodotto " + o.Product + " non presente nel book: prezzo di mercato non calcolabile");
        if (o.Type == 'A')
        {
            var ask = book.AskPrice ?? throw new InvalidOperationException("Nessuna offerta in vendita nel book: prezzo di acquisto a mercato non calcolabile");
            // Example: ask 50 and delta 2 give limit 52 with ExactBook 50. To sell at bid 48 the
            // limit is 46.
            return (ask + delta, ask);
        }
        var bid = book.BidPrice ?? throw new InvalidOperationException("Nessuna offerta in acquisto nel book: prezzo di vendita a mercato non calcolabile");
        return (bid - delta, bid);
    }
}
