// Stand-in for GME's CALDERA platform: the seed file that fills the stand-in's memory at start.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalderaServer;

/// <summary>The JSON seed. Times are ISO ("2025-06-10T17:30:00"); in any string
/// "{today}", "{today+N}", "{today-N}" become a yyyy-MM-dd date and "{week}", "{week+N}"
/// the ISO yyyy-ww of this week (or N weeks away), so that a seed stays valid every day.</summary>
public sealed record Seed(
    string User,
    List<SeedOperator> Operators,
    string? DefaultOperator,
    DateTime? LastLogin,
    bool RequireAuthorization,
    List<SeedAuthorization>? Authorizations,
    List<SeedProduct>? Products,
    List<SeedOffer>? Offers,
    List<SeedTrade>? Trades,
    List<SeedGasDay>? GasDays)
{
    public static Seed Parse(string json, DateTime today)
    {
        json = Regex.Replace(json, @"\{(today|week)([+-]\d+)?\}", m =>
        {
            int n = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            if (m.Groups[1].Value == "today") return today.AddDays(n).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var d = today.AddDays(7 * n);
            return $"{ISOWeek.GetYear(d)}-{ISOWeek.GetWeekOfYear(d):00}";
        });
        return JsonSerializer.Deserialize<Seed>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        }) ?? throw new InvalidDataException("seed vuoto");
    }
}

/// <summary>An operator (company) the signed-in user may act for; Guarantee is its deposit in EUR.</summary>
public sealed record SeedOperator(string Code, string Name, decimal Guarantee = 0);

public sealed record SeedAuthorization(DateTime Time, string System = "MTGasWebSite", string Action = "Authorization");

/// <summary>A product of the current days: MGP-yyyy-MM-dd, MI-yyyy-MM-dd, WE-yyyy-ww, WD-yyyy-ww.
/// Without a trading window it trades all of today. Alpha goes in the warranty vectors.</summary>
public sealed record SeedProduct(string Name, DateTime? TradingStart, DateTime? TradingEnd,
    decimal? ControlPrice, decimal Alpha = 0.104m);

/// <summary>A resting offer: of another market player (any code that is not one of the user's
/// operators) or of one of the user's operators (then it is among its open orders).</summary>
public sealed record SeedOffer(string Operator, string Product, string Side, decimal Quantity, decimal Price,
    DateTime? Time, long? Id);

/// <summary>A past trade; Buyer/Seller, when one of the user's operators, give it activity rows.</summary>
public sealed record SeedTrade(string Product, decimal Quantity, decimal Price, DateTime Time,
    string? Buyer, string? Seller);

/// <summary>A gas day's balancing prices; its average price and quantity come from the trades.</summary>
public sealed record SeedGasDay(DateTime Day, decimal? MinSrg, decimal? MaxSrg);
