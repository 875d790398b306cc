using App.Text;
using DaldaRia.Core.Config;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Notifications;
using DaldaRia.Core.SmartCard;

namespace DaldaRia.Core.Operations;

public sealed class PsvCloser
{
    private readonly CalderaClient _client;
    private readonly SignerHost _signer;
    private readonly FileLog _log;

    public PsvCloser(CalderaClient client, SignerHost signer, FileLog log)
    {
        _client = client;
        _signer = signer;
        _log = log;
    }

    public static PsvCloseDecision Decide(char side, decimal? psv, decimal range, BookRow? book,
        IEnumerable<(decimal Price, decimal Qty)> ownOpposite)
    {
        if (psv is not { } p)
            return new PsvCloseDecision(false, null, null, null, null,
                Lang.T(StringTable.GetString455(), StringTable.GetString456()));

        var user = side == 'A' ? p + range : p - range;
        var name = side == 'A'
            ? Lang.T(StringTable.GetString459(), StringTable.GetString460())
            : Lang.T(StringTable.GetString457(), StringTable.GetString458());
        var opp = side == 'A'
            ? Lang.T(StringTable.GetString463(), StringTable.GetString464())
            : Lang.T(StringTable.GetString461(), StringTable.GetString462());
        var best = side == 'A' ? book?.AskPrice : book?.BidPrice;
        if (best is not { } b)
            return new PsvCloseDecision(false, null, p, user, null,
                Lang.T(StringTable.GetString465() + opp + StringTable.GetString466(),
                       StringTable.GetString467() + opp + StringTable.GetString468()));

        var inRange = side == 'A' ? b > user : b < user;
        if (inRange)
            return new PsvCloseDecision(false, null, p, user, b,
                Lang.T($"{StringTable.GetString469()}{opp}{StringTable.CachedText114()}{ItNumber.Format(b)}{StringTable.GetString470()}{ItNumber.Format(p)}{StringTable.CachedText141()}{name}{StringTable.CachedText114()}{ItNumber.Format(user)}{StringTable.CachedText67()}",
                       $"{StringTable.GetString471()}{opp}{StringTable.CachedText114()}{ItNumber.Format(b)}{StringTable.GetString472()}{ItNumber.Format(p)}{StringTable.CachedText141()}{name}{StringTable.CachedText114()}{ItNumber.Format(user)}{StringTable.CachedText67()}"));

        var opposite = ownOpposite
            .Where(o => side == 'A' ? o.Price <= user : o.Price >= user)
            .ToList();

        if (opposite.Count == 0)
            return new PsvCloseDecision(true, user, p, user, b,
                Lang.T($"{StringTable.GetString469()}{opp}{StringTable.CachedText114()}{ItNumber.Format(b)}{StringTable.GetString473()}{ItNumber.Format(p)}{StringTable.CachedText141()}{name}{StringTable.CachedText114()}{ItNumber.Format(user)}{StringTable.CachedText67()}",
                       $"{StringTable.GetString471()}{opp}{StringTable.CachedText114()}{ItNumber.Format(b)}{StringTable.GetString474()}{ItNumber.Format(p)}{StringTable.CachedText141()}{name}{StringTable.CachedText114()}{ItNumber.Format(user)}{StringTable.CachedText67()}"));

        if (opposite.Any(o => o.Price == b))
            return new PsvCloseDecision(false, null, p, user, b,
                Lang.T(StringTable.GetString475() + ItNumber.Format(b) + StringTable.GetString476(),
                       StringTable.GetString477() + ItNumber.Format(b) + StringTable.GetString478()));

        return new PsvCloseDecision(true, b, p, user, b,
            Lang.T($"{StringTable.GetString479()}{ItNumber.Format(b)}{StringTable.GetString480()}{ItNumber.Format(user)}{StringTable.GetString481()}{ItNumber.Format(p)}{StringTable.CachedText67()}",
                   $"{StringTable.GetString482()}{ItNumber.Format(b)}{StringTable.GetString483()}{ItNumber.Format(user)}{StringTable.GetString484()}{ItNumber.Format(p)}{StringTable.CachedText67()}"));
    }

    public async Task<List<(OpenOrder Order, PsvCloseDecision Decision)>> PlanAsync(
        IReadOnlyList<OpenOrder> targets, IReadOnlyList<OpenOrder> ownOpen, decimal range,
        CancellationToken ct = default)
    {
        var book = await CalderaApi.GetBookAsync(_client.Main, ct);
        var matches = await CalderaApi.GetMatchesAsync(_client.Main, DateTime.Today, DateTime.Today, ct);
        return targets.Select(o => (o, Decide(o.Side, ClosingPrices.At(o.Product, DateTime.Today, matches).Price, range,
                book.FirstOrDefault(b => b.Product == o.Product),
                ownOpen.Where(q => q.Product == o.Product && q.Side != '\0' && q.Side != o.Side && q.PriceValue is { })
                       .Select(q => (q.PriceValue!.Value, q.Qty ?? 0))))).ToList();
    }

    public async Task<(List<string> Log, int Manual)> ApplyAsync(
        IEnumerable<(OpenOrder Order, PsvCloseDecision Decision)> plan, CancellationToken ct = default)
    {
        var log = new List<string>();
        var manual = 0;
        foreach (var (o, d) in plan)
        {
            string result;
            if (d.Modify && o.Qty is { } q && o.Side != '\0')
            {
                var np = d.NewPrice!.Value;
                _log.WriteFor(o.OperatorName, $"{StringTable.CachedText205()}{Describe(o)}{StringTable.CachedText140()}{d.Reason}{StringTable.CachedText944()}{ItNumber.Format(np)}");
                var ok = await new OfferChanges(_client, _signer).ModifyAsync(o.OperatorCode, o.OfferId, o.Product,
                    o.Side, q, np, true, msg => _log.WriteFor(o.OperatorName, StringTable.CachedText939() + msg), ct);
                if (ok)
                {
                    result = Lang.T($"{Describe(o)}{StringTable.CachedText945()}{ItNumber.Format(np)}{StringTable.CachedText91()}{d.Reason}",
                                    $"{Describe(o)}{StringTable.CachedText946()}{ItNumber.Format(np)}{StringTable.CachedText91()}{d.Reason}");
                }
                else
                {
                    result = Lang.T(Describe(o) + StringTable.CachedText947() + ItNumber.Format(np) + StringTable.CachedText948(),
                                    Describe(o) + StringTable.CachedText949() + ItNumber.Format(np) + StringTable.CachedText950());
                    manual++;
                }
            }
            else
            {
                result = Lang.T(Describe(o) + StringTable.CachedText940() + d.Reason + StringTable.CachedText941(),
                                Describe(o) + StringTable.CachedText942() + d.Reason + StringTable.CachedText943());
                manual++;
            }
            _log.WriteFor(o.OperatorName, StringTable.CachedText205() + result);
            log.Add(StringTable.CachedText205() + result);
        }
        return (log, manual);
    }

    public async Task<List<OpenOrder>> ReadAllOpenAsync(CancellationToken ct = default)
    {
        var mine = new List<OpenOrder>();
        foreach (var op in _client.Operators)
        {
            var session = await _client.SessionForAsync(op.Code, ct);
            mine.AddRange(await CalderaApi.GetOpenOrdersAsync(session, op, ct));
        }
        return mine;
    }

    public async Task FollowAsync(IReadOnlyList<OfferResult> results, bool psvClose, DateTime until,
        bool noMail, CancellationToken ct = default)
    {
        var offers = results.Where(r => r.Status == StringTable.GetString421() && r.OfferId.Length > 0).ToList();
        if (offers.Count == 0) return;
        var cfg = ConfigStore.Load();
        var enabled = cfg.EffectiveMatchMails && !noMail;
        var range = cfg.EffectivePsvRange;
        var start = offers.Min(r => r.SentAt) ?? DateTime.Now;
        var farewell = offers.Max(r => r.SentAt) ?? DateTime.Now;
        var modifyUntil = farewell.AddSeconds(cfg.EffectivePsvCloseWait);
        var modifiable = psvClose
            ? offers.Where(r => r.Order.IsMarket).ToList()
            : new List<OfferResult>();
        var announce = modifiable.Count == 0;
        var ops = offers.Select(r => r.Operator).DistinctBy(o => o.Code).ToList();
        var baseline = new Dictionary<string, decimal>();
        var counts = new Dictionary<string, decimal>();

        var header = $"{StringTable.CachedText968()}{until.ToString(StringTable.CachedText969())}{(enabled ? StringTable.CachedText970() : StringTable.CachedText62())}";
        var psvNote = modifiable.Count <= 0
            ? StringTable.CachedText62()
            : $"{StringTable.CachedText971()}{ItNumber.Format(range)}{StringTable.CachedText972()}{modifyUntil.ToString(StringTable.CachedText973())}{StringTable.CachedText974()}{modifiable.Count}{StringTable.CachedText975()}";
        _log.Write(string.Concat(header, psvNote, StringTable.CachedText954()));

        while (true)
        {
            var allRead = true;

            foreach (var op in ops)
            {
                try
                {
                    var session = await _client.SessionForAsync(op.Code, ct);
                    var activity = await CalderaApi.GetDailyActivityAsync(session, op, DateTime.Today, ct);
                    var matches = activity
                        .Where(m => m.IsMatch && m.When >= start.AddMinutes(-1)).ToList();

                    foreach (var r in offers.Where(r => r.Operator.Code == op.Code))
                    {
                        baseline[r.OfferId] = matches.Where(m => m.OfferId == r.OfferId).Sum(m => m.Qty ?? 0);
                        var last = activity
                            .FirstOrDefault(m => m.OfferId == r.OfferId && m.Operation.Equals(StringTable.CachedText860(), StringComparison.OrdinalIgnoreCase))
                            ?.Qty;
                        if (last is { } l) counts[r.OfferId] = l;
                    }

                    var deal = MatchMails.Claim(matches);
                    foreach (var m in deal)
                        _log.WriteFor(op.Name, $"{StringTable.CachedText976()}{op.Name}{StringTable.CachedText114()}{m.Type}{StringTable.CachedText114()}{m.Product}{StringTable.GetString445()}{m.Quantity}{StringTable.CachedText977()}{m.Price}{StringTable.CachedText978()}{m.Time}{StringTable.GetString498()}{m.OfferId}{StringTable.CachedText67()}");

                    if (enabled && deal.Count > 0)
                        foreach (var line in await MatchMails.SendAsync(deal, ct))
                            _log.WriteFor(op.Name, StringTable.CachedText979() + line);
                }
                catch (Exception e) when (e is CalderaException or HttpRequestException)
                {
                    allRead = false;
                    _log.WriteFor(op.Name, $"{StringTable.CachedText980()}{op.Name}{StringTable.CachedText981()}{e.Message}{StringTable.CachedText890()}");
                }
            }

            if (!announce & allRead && DateTime.Now >= modifyUntil)
            {
                announce = true;
                await CloseRemainingAsync(modifiable, baseline, counts, range, noMail, ct);
            }
            if (offers.All(r => IsFullyFilled(r, baseline, counts)) & announce || DateTime.Now >= until)
                break;
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }

        var left = offers.Where(r => !IsFullyFilled(r, baseline, counts)).ToList();
        _log.Write(left.Count == 0
            ? StringTable.CachedText984()
            : $"{StringTable.CachedText982()}{DateTime.Now.ToString(StringTable.CachedText973())}{StringTable.CachedText140()}{left.Count}{StringTable.CachedText983()}"
              + string.Join(StringTable.CachedText909(), left.Select(r => $"{r.Operator.Name}{StringTable.CachedText114()}{r.Order.Product}{StringTable.CachedText114()}{DescribeFill(r, baseline, counts)}"))
              + StringTable.CachedText67());
    }

    private static bool IsFullyFilled(OfferResult r, Dictionary<string, decimal> baseline, Dictionary<string, decimal> counts)
    {
        return counts.TryGetValue(r.OfferId, out var total) && baseline.GetValueOrDefault(r.OfferId) >= total;
    }

    private static string DescribeFill(OfferResult r, Dictionary<string, decimal> baseline, Dictionary<string, decimal> counts)
    {
        return Lang.T(StringTable.GetString485() + ItNumber.Format(baseline.GetValueOrDefault(r.OfferId)) + StringTable.GetString486(),
                      StringTable.GetString487() + ItNumber.Format(baseline.GetValueOrDefault(r.OfferId)) + StringTable.GetString488())
               + (counts.TryGetValue(r.OfferId, out var total)
                   ? ItNumber.Format(total) + StringTable.GetString490()
                   : ItNumber.Format(r.Order.Quantity) + StringTable.GetString489());
    }

    private async Task CloseRemainingAsync(List<OfferResult> offers, Dictionary<string, decimal> baseline,
        Dictionary<string, decimal> counts, decimal range, bool skipReport, CancellationToken ct)
    {
        var behind = offers.Where(r => !IsFullyFilled(r, baseline, counts)).ToList();
        _log.Write($"{StringTable.CachedText951()}{ItNumber.Format(range)}{StringTable.CachedText952()}{behind.Count}{StringTable.CachedText953()}{offers.Count}{StringTable.CachedText954()}");
        if (behind.Count == 0) return;

        var lines = new List<string>();
        var manual = 0;
        try
        {
            var current = await ReadAllOpenAsync(ct);
            var targets = new List<OpenOrder>();
            foreach (var r in behind)
            {
                var order = current.FirstOrDefault(o => o.OperatorCode == r.Operator.Code && o.OfferId == r.OfferId);
                if (order != null)
                {
                    targets.Add(order);
                }
                else
                {
                    var line = Lang.T(
                        $"{r.Operator.Name}{StringTable.CachedText114()}{(r.Order.Type == 'A' ? StringTable.GetString410() : StringTable.GetString409())}{StringTable.CachedText114()}{r.Order.Product}{StringTable.GetString498()}{r.OfferId}{StringTable.CachedText955()}{StringTable.CachedText956()}{DescribeFill(r, baseline, counts)}{StringTable.CachedText957()}",
                        $"{r.Operator.Name}{StringTable.CachedText114()}{(r.Order.Type == 'A' ? StringTable.GetString415() : StringTable.GetString414())}{StringTable.CachedText114()}{r.Order.Product}{StringTable.GetString498()}{r.OfferId}{StringTable.CachedText958()}{StringTable.CachedText956()}{DescribeFill(r, baseline, counts)}{StringTable.CachedText959()}");
                    _log.WriteFor(r.Operator.Name, StringTable.CachedText205() + line);
                    lines.Add(StringTable.CachedText205() + line);
                    manual++;
                }
            }

            var plan = await PlanAsync(targets, current, range, ct);
            var (log, failed) = await ApplyAsync(plan, ct);
            lines.AddRange(log);
            manual += failed;
        }
        catch (Exception e) when (e is CalderaException or HttpRequestException)
        {
            _log.Write(StringTable.CachedText960() + e.Message + StringTable.CachedText961());
            lines.Add(Lang.T(StringTable.CachedText962() + e.Message + StringTable.CachedText963(),
                             StringTable.CachedText964() + e.Message + StringTable.CachedText965()));
            manual++;
        }

        if (!skipReport)
            await ReportAsync(Lang.T(StringTable.CachedText966(), StringTable.CachedText967()), lines, manual, range, ct);
    }

    public async Task ReportAsync(string what, IEnumerable<string> lines, int manual, decimal range,
        CancellationToken ct = default)
    {
        var body = new List<string>
        {
            Lang.T($"{StringTable.CachedText985()}{what}{StringTable.CachedText26()}{DateTime.Now.ToString(StringTable.GetString525())}{StringTable.CachedText986()}{ItNumber.Format(range)}{StringTable.CachedText987()}",
                   $"{StringTable.CachedText988()}{what}{StringTable.CachedText26()}{DateTime.Now.ToString(StringTable.GetString525())}{StringTable.CachedText986()}{ItNumber.Format(range)}{StringTable.CachedText987()}"),
            StringTable.CachedText62()
        };
        body.AddRange(lines);
        body.AddRange([StringTable.CachedText62(), Rule(range), Lang.T(StringTable.CachedText824(), StringTable.CachedText829())]);

        var subject = Lang.T(
            $"{StringTable.CachedText989()}{DateTime.Now.ToString(StringTable.CachedText93())}{StringTable.CachedText140()}{(manual > 0 ? StringTable.CachedText990() : StringTable.GetString521())}",
            $"{StringTable.CachedText991()}{DateTime.Now.ToString(StringTable.CachedText93())}{StringTable.CachedText140()}{(manual > 0 ? StringTable.CachedText992() : StringTable.GetString521())}");

        var log = _log;
        var sent = await Mailer.SendAsync(ConfigStore.Load().Mail, subject, string.Join(StringTable.GetString514(), body),
            [_log.CurrentFile], ct);
        log.Write(StringTable.CachedText790() + sent);
    }

    public static string Rule(decimal range) =>
        Lang.T($"{StringTable.GetString491()}{ItNumber.Format(range)}{StringTable.CachedText141()}{StringTable.GetString492()}{ItNumber.Format(range)}{StringTable.GetString493()}",
               $"{StringTable.GetString494()}{ItNumber.Format(range)}{StringTable.CachedText141()}{StringTable.GetString495()}{ItNumber.Format(range)}{StringTable.GetString496()}");

    public static string Describe(OpenOrder o) =>
        Lang.T($"{o.OperatorName}{StringTable.CachedText114()}{(o.Side == 'A' ? StringTable.GetString410() : o.Side == 'V' ? StringTable.GetString409() : o.Type)}{StringTable.CachedText114()}{o.Product}{StringTable.CachedText114()}{o.Quantity}{StringTable.GetString497()}{o.Price}{StringTable.GetString498()}{o.OfferId}{StringTable.CachedText67()}",
               $"{o.OperatorName}{StringTable.CachedText114()}{(o.Side == 'A' ? StringTable.GetString415() : o.Side == 'V' ? StringTable.GetString414() : o.Type)}{StringTable.CachedText114()}{o.Product}{StringTable.CachedText114()}{o.Quantity}{StringTable.GetString499()}{o.Price}{StringTable.GetString498()}{o.OfferId}{StringTable.CachedText67()}");
}
