using System.Globalization;
using System.Text.RegularExpressions;
using DaldaRia.Core.Caldera;

namespace DaldaRia.Core.Orders;

// Guarantee for one order, VAT included:
//   Q = quantity_MW × 24h × DaysInProduct
//   buy  (A): Q × MAX(limit, B)
//   sell (V): Q × (αg × B + MAX(0, B − limit))
// where B = the product's control price when positive, else the limit price,
// and an absent limit price is taken as B.
// αg comes from CALDERA's warranty vectors for the product's delivery start, falling back to DefaultAlpha.
public sealed partial class GuaranteeCalculator
{
    public const decimal DefaultAlpha = 0.104m;

    private readonly IReadOnlyDictionary<string, ProductInfo> _products;
    private readonly IReadOnlyDictionary<string, decimal> _controlPrices;
    private readonly IReadOnlyDictionary<string, decimal> _alphas;
    private readonly decimal _vat;

    public GuaranteeCalculator(IReadOnlyDictionary<string, ProductInfo> products,
        IReadOnlyDictionary<string, decimal> controlPrices,
        IReadOnlyDictionary<string, decimal> alphas, decimal vat = 0m)
    {
        _products = products;
        _controlPrices = controlPrices;
        _alphas = alphas;
        _vat = vat;
    }

    /// <summary>
    /// Returns null when neither a control price nor a limit price is known. Example: buy 10 MW for
    /// one day at limit 100 with control price 90 gives Q = 240 and 240 × 100 = 24000. With vat
    /// 0.22 that becomes 29280. The matching sell gives 240 × (0.104 × 90 + 0) = 2246.4 before VAT.
    /// </summary>
    public decimal? Exposure(char type, decimal quantityMw, decimal? price, string product)
    {
        var (days, start, cp) = Info(product);
        decimal b;
        // `is > 0` rejects null, zero and negative control prices alike.
        if (cp is > 0) b = cp.Value; // control price of the product
        else if (price is decimal p) b = p; // fallback when no control price is known
        else return null;
        var bLimit = price ?? b;                         // limit price; absent ⇒ market order
        // Alphas are keyed by the dd/MM/yyyy delivery start; a missing or non-positive entry falls
        // back to DefaultAlpha.
        decimal alpha = start is not null && _alphas.TryGetValue(start, out var a) && a > 0 ? a : DefaultAlpha;
        var q = quantityMw * 24m * days;
        var guarantee = type == 'A'
            ? q * Math.Max(bLimit, b)                     // buy
            : q * (alpha * b + Math.Max(0m, b - bLimit)); // sell
        return guarantee * (1 + _vat); // guarantee total including VAT
    }

    // Days, delivery start date and control price from the product data;
    // otherwise days and start from the product code, and the average of the
    // positive control prices known for those days.
    public (int Days, string? Start, decimal? ControlPrice) Info(string product)
    {
        // Product data is used only when it gives Days > 0.
        if (_products.TryGetValue(product, out var p) && p.Days > 0) return (p.Days, p.DeliveryStart, p.ControlPrice);
        var d = DeliveryDays(product);
        var prices = d.Select(x => x.ToString("dd/MM/yyyy")).Where(_controlPrices.ContainsKey).Select(x => _controlPrices[x]).Where(x => x > 0).ToList();
        // A product with no delivery days still counts as one day, with no start date and no
        // control price.
        return (Math.Max(1, d.Count), d.Count > 0 ? d[0].ToString("dd/MM/yyyy") : null, prices.Count > 0 ? prices.Average() : null);
    }

    // Calendar days a product covers:
    //   MGP/MI daily products 1 day;
    //   WE/WD weekly products either Saturday–Sunday or Monday–Friday.
    public static List<DateTime> DeliveryDays(string product)
    {
        var d1 = DailyRe().Match(product);
        if (d1.Success) return [new(int.Parse(d1.Groups[2].Value), int.Parse(d1.Groups[3].Value), int.Parse(d1.Groups[4].Value))];
        var wm = WeeklyRe().Match(product);
        if (!wm.Success) return new List<DateTime>(); // other products: no delivery days
        // ISOWeek.ToDateTime throws for a week number the year does not have, just as the daily
        // DateTime constructor throws for an impossible month or day.
        var monday = ISOWeek.ToDateTime(int.Parse(wm.Groups[2].Value), int.Parse(wm.Groups[3].Value), DayOfWeek.Monday);
        return wm.Groups[1].Value == "WE"
            ? [monday.AddDays(5), monday.AddDays(6)]
            : Enumerable.Range(0, 5).Select(i => monday.AddDays(i)).ToList();
    }

    [GeneratedRegex(@"^(MGP|MI)-(\d{4})-(\d{2})-(\d{2})$")]
    private static partial Regex DailyRe();
    [GeneratedRegex(@"^(WE|WD)-(\d{4})-(\d{1,2})$")]
    private static partial Regex WeeklyRe();
}
