/*
 * Tests the pure order rules: parsing order CSV files, finding sells that could trade against the
 * same company's buys, pricing market orders from the book, computing guarantee exposure, and
 * reading and checking schedule times and file names. No test shares files or state, so none needs
 * the TestHome collection. Line, Book and Calc build the inputs, most of them around one daily
 * product.
 */
using System.Globalization;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;

namespace DaldaRia.Tests;

public class OrderRulesTests
{
    /// <summary>
    /// A one-day product code. Calc keys its product info by it, and the exposure cases take one
    /// delivery day from it.
    /// </summary>
    const string Day = "MGP-2025-01-02";

    /// <summary>
    /// Quantity is fixed at 10, and a null price means a market order. Prices come as double
    /// because attribute arguments cannot be decimal.
    /// </summary>
    static OrderLine Line(char type, double? price, string company = "ACME", string product = Day) =>
        new(company, product, type, 10m, (decimal?)price);

    // ---- OrderFile.Parse ----

    [Fact]
    public void Parse_reads_rows_and_skips_blank_comment_and_nameless_lines()
    {
        // The second line has a BOM, a quoted company, a padded product and lowercase "acquisto"
        // for 'A'. The blank line, the ";nota" line with no company and the line with two empty
        // quoted names are skipped. "Vendita" reads as 'V', and its empty price as null.
        var rows = OrderFile.Parse(new[]
        {
            OrderFile.Header,
            "\uFEFF\"ACME\"; MGP-2025-01-02 ;acquisto;1000;25.5",
            "",
            ";nota",
            "\"\";\"\";A;1;1",
            "Beta;WE-2025-02;Vendita;3;",
        });
        Assert.Equal(2, rows.Count);
        // The last field is the spreadsheet row. The header is row 1, so the first data line is
        // row 2 and the Beta line, sixth in the input, is row 6.
        Assert.Equal(new OrderLine("ACME", "MGP-2025-01-02", 'A', 1000m, 25.5m, 2), rows[0]);
        Assert.Equal(new OrderLine("Beta", "WE-2025-02", 'V', 3m, null, 6), rows[1]);
        // Empty input gives an empty list, not an exception.
        Assert.Empty(OrderFile.Parse(Array.Empty<string>()));
    }

    [Theory]
    [InlineData(';')]
    [InlineData(',')]
    public void Parse_takes_the_delimiter_from_the_header(char d)
    {
        // The delimiter is read from the header, so the data row is built with the same character.
        var row = Assert.Single(OrderFile.Parse(new[] { OrderFile.Header.Replace(';', d), $"ACME{d}{Day}{d}V{d}5{d}30" }));
        Assert.Equal(new OrderLine("ACME", Day, 'V', 5m, 30m, 2), row);
    }

    [Theory]
    [InlineData("X", "5", "30")]       // operation neither A nor V
    [InlineData("A", "0", "30")]       // quantity not positive
    [InlineData("A", "-4", "30")]
    [InlineData("A", "tanti", "30")]   // quantity not a number
    [InlineData("A", "1,5", "30")]     // quantity not whole
    [InlineData("V", "5", "0")]        // price not positive
    [InlineData("V", "5", "caro")]     // price not a number
    public void Parse_rejects_a_bad_row_naming_its_row(string op, string qty, string price)
    {
        var lines = new List<string> { OrderFile.Header, $"ACME;{Day};A;1;30" };
        lines.AddRange(Enumerable.Repeat("", 9));
        // Header is row 1, the good row is row 2 and the nine blanks are rows 3 to 11. Blank lines
        // still count, which puts the bad row at 12.
        lines.Add($"ACME;{Day};{op};{qty};{price}"); // spreadsheet row 12
        var ex = Assert.Throws<FormatException>(() => OrderFile.Parse(lines));
        Assert.Contains("12", ex.Message);
    }

    // ---- WashTrade.Find ----

    [Theory]
    [InlineData(30.0, 30.0, true)]   // sell at the buy price
    [InlineData(30.0, 29.0, true)]   // sell below the buy
    [InlineData(null, 40.0, true)]   // market buy
    [InlineData(30.0, null, true)]   // market sell
    [InlineData(30.0, 31.0, false)]  // sell above the buy never crosses
    public void WashTrade_finds_a_sell_at_or_below_an_own_buy(double? buy, double? sell, bool conflict)
    {
        // The third line, a buy at 1, must not add a conflict. Exactly one is expected, and it
        // carries the first buy's price.
        var found = WashTrade.Find([Line('A', buy), Line('V', sell), Line('A', 1)]);
        Assert.Equal(conflict, found.Count == 1);
        if (conflict)
            Assert.Equal(new WashTrade.Conflict("ACME", Day, (decimal?)buy, (decimal?)sell), found[0]);
    }

    [Theory]
    [InlineData(" acme ", "mgp-2025-01-02", 1)] // same company and product, other case and spaces
    [InlineData("OTHER", Day, 0)]
    [InlineData("ACME", "MGP-2025-01-03", 0)]
    public void WashTrade_groups_by_company_and_product(string company, string product, int conflicts)
    {
        // Company and product must match after trimming and ignoring case to be grouped together.
        Assert.Equal(conflicts, WashTrade.Find([Line('A', 30), Line('V', 29, company, product)]).Count);
    }

    // ---- Pricing.PriceFor ----

    static readonly BookRow Book = new(Day, 5m, 30m, 30.5m, 7m, "MGP");

    /// <summary>
    /// Book has bid 30 and ask 30.5. A market buy gets 30.5 + 0.05 = 30.55, and a market sell gets
    /// 30.0 − 0.05 = 29.95. The second item returned is the book price used.
    /// </summary>
    [Theory]
    [InlineData('A', 30.55, 30.5)] // ask + delta
    [InlineData('V', 29.95, 30.0)] // bid - delta
    public void PriceFor_moves_a_market_order_from_the_book_by_delta(char type, double limit, double book)
    {
        Assert.Equal(((decimal)limit, (decimal?)book), Pricing.PriceFor(Line(type, null), Book, 0.05m));
    }

    [Fact]
    public void PriceFor_keeps_the_users_limit_price()
    {
        // A limit price is kept as is, the book is not needed, and the book price returned is
        // null.
        Assert.Equal((31.2m, (decimal?)null), Pricing.PriceFor(Line('A', 31.2), null, 0.05m));
    }

    [Theory]
    [InlineData('A', false, true)]  // no book row
    [InlineData('A', true, false)]  // no ask to buy from
    [InlineData('V', true, false)]  // no bid to sell to
    public void PriceFor_refuses_a_market_order_without_a_book_price(char type, bool hasBook, bool withPrices)
    {
        // The with expression clears both prices, so the book row exists but has no side to trade
        // against.
        var book = hasBook ? (withPrices ? Book : Book with { BidPrice = null, AskPrice = null }) : null;
        Assert.Throws<InvalidOperationException>(() => Pricing.PriceFor(Line(type, null), book, 0.05m));
    }

    // ---- GuaranteeCalculator.Exposure ----

    static GuaranteeCalculator Calc(decimal? controlPrice, decimal vat = 0m, bool alpha = true) => new(
        new Dictionary<string, ProductInfo> { [Day] = new(Day, null, null, "2025-01-02", "2025-01-02", 1, controlPrice) },
        new Dictionary<string, decimal>(),
        alpha ? new Dictionary<string, decimal> { ["2025-01-02"] = 0.2m } : new Dictionary<string, decimal>(),
        vat);

    // 10 MW x 24 h = 240 MWh; control price B = 30, alpha 0.2
    [Theory]
    [InlineData('A', 35.0, 8400.0)]  // Q x limit when above B
    [InlineData('A', 25.0, 7200.0)]  // Q x B when above the limit
    [InlineData('A', null, 7200.0)]  // market: limit taken as B
    [InlineData('V', 25.0, 2640.0)]  // Q x (alpha B + B - limit)
    [InlineData('V', 35.0, 1440.0)]  // Q x alpha B
    [InlineData('V', null, 1440.0)]
    public void Exposure_of_buy_and_sell_against_the_control_price(char type, double? price, double expected)
    {
        // Q = 10 × 24 = 240 MWh and B = 30. Buy at 35: 240 × 35 = 8400. Buy at 25: 240 × 30 =
        // 7200. Sell at 25: 240 × (0.2 × 30 + 30 − 25) = 2640. Sell at 35: 240 × 6 = 1440.
        Assert.Equal((decimal)expected, Calc(30m).Exposure(type, 10m, (decimal?)price, Day));
    }

    [Theory]
    [InlineData(30.0, 7200.0)] // no control price: B is the limit
    [InlineData(null, null)]   // nor a limit: unknown
    public void Exposure_without_control_price_falls_back_to_the_limit(double? price, double? expected)
    {
        // A control price of 0 counts as missing. A limit of 30 gives 240 × 30 = 7200, and with no
        // limit the result is null.
        Assert.Equal((decimal?)expected, Calc(0m).Exposure('A', 10m, (decimal?)price, Day));
    }

    [Fact]
    public void Exposure_adds_VAT_and_uses_the_default_alpha()
    {
        // There is no alpha for the day, so DefaultAlpha applies. VAT 0.22 multiplies the result
        // by 1.22, and selling at B leaves only the alpha × B term.
        Assert.Equal(240m * GuaranteeCalculator.DefaultAlpha * 30m * 1.22m,
            Calc(30m, 0.22m, alpha: false).Exposure('V', 10m, 30m, Day));
    }

    [Theory]
    [InlineData("MGP-2025-01-02", 1)]
    [InlineData("WE-2025-02", 2)]
    [InlineData("WD-2025-02", 5)]
    [InlineData("OTC-XYZ", 1)]
    public void Exposure_takes_the_delivery_days_from_the_product_code(string product, int days)
    {
        var calc = new GuaranteeCalculator(new Dictionary<string, ProductInfo>(), new Dictionary<string, decimal>(),
            new Dictionary<string, decimal>());
        // With no product info, the days come from the code prefix: MGP 1, WE 2, WD 5, anything
        // else 1. The expected value is 1 × 24 × days × 10.
        Assert.Equal(1m * 24 * days * 10m, calc.Exposure('A', 1m, 10m, product));
    }

    // ---- Schedule ----

    [Theory]
    [InlineData("9:05", "09:05:00")]
    [InlineData(" 17.29.58 ", "17:29:58")]
    [InlineData("17:29:58", "17:29:58")]
    [InlineData("24:00", null)]
    [InlineData("12:60", null)]
    [InlineData("domani", null)]
    public void ParseTime_reads_hours_minutes_and_optional_seconds(string text, string? expected)
    {
        // Accepts '.' as separator, surrounding spaces and one-digit hours. Rejects 24:00, minute
        // 60 and non-times with null.
        Assert.Equal(expected is null ? null : TimeSpan.Parse(expected, CultureInfo.InvariantCulture), Schedule.ParseTime(text));
    }

    [Theory]
    [InlineData("08:02", null, false)]   // less than 3 minutes after now (08:00)
    [InlineData("08:03", null, true)]
    [InlineData("09:58", null, false)]   // morning reserved window
    [InlineData("10:05", null, true)]    // window end is open
    [InlineData("17:31", null, false)]   // evening reserved window
    [InlineData("15:00", "15:02", false)] // too close to another chosen time
    [InlineData("15:00", "15:03", true)]
    [InlineData("15:00", "15:00", true)] // the time itself does not count
    public void ValidateCustomTime_checks_lead_reserved_windows_and_distance(string time, string? other, bool ok)
    {
        var others = other is null ? [] : new[] { TimeSpan.Parse(other) };
        // Now is 08:00, so 08:02 fails the lead. 09:58 and 17:31 fall in reserved windows, and
        // 10:05 is just past a window end. Another time 2 minutes away is too close, while 3
        // minutes or the same time passes.
        var error = Schedule.ValidateCustomTime(TimeSpan.Parse(time), new DateTime(2025, 1, 2, 8, 0, 0), others);
        Assert.Equal(ok, error is null);
    }

    [Theory]
    [InlineData("ordini_20250102_172958.csv", "2025-01-02 17:29:58", false)]
    [InlineData("ORDINI_20250102_090000_INVIO.csv", "2025-01-02 09:00:00", true)]
    [InlineData("ordini_20250102.csv", null, false)]
    [InlineData("ordini_20250102_172958.csv.bak", null, false)]
    public void ParseCustomFileName_reads_day_time_and_launch_suffix(string name, string? when, bool launched)
    {
        var parsed = Schedule.ParseCustomFileName(name);
        // The prefix is read ignoring case, and the _INVIO suffix marks the file as launched. A
        // missing time or an extra extension gives null.
        Assert.Equal(when is null ? null : (DateTime.Parse(when, CultureInfo.InvariantCulture), launched), parsed);
    }

    [Theory]
    [InlineData("2025-01-02 05:59", "20250101")]
    [InlineData("2025-01-02 06:00", "20250102")]
    [InlineData("2025-01-02 23:30", "20250102")]
    public void MarketSession_is_the_day_six_hours_earlier(string now, string session)
    {
        // The session is the date six hours earlier, so 05:59 on the 2nd still belongs to the 1st.
        Assert.Equal(session, Schedule.MarketSession(DateTime.Parse(now, CultureInfo.InvariantCulture)));
    }
}
