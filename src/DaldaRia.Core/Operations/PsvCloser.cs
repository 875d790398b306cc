/*
 * Moves market offers that have not filled within a configured wait to a price bounded by the
 * 17:30 PSV plus or minus a range, and follows accepted offers until they fill or a deadline
 * passes. FollowAsync polls each operator's daily activity every five seconds, keeping matched and
 * inserted quantities per OfferId in two dictionaries and sending match mails. Once the wait after
 * the last send has passed with a fully successful read, it calls CloseRemainingAsync exactly
 * once. That method re-reads open orders, PlanAsync pairs each order with a Decide verdict,
 * ApplyAsync amends or counts it as manual, and ReportAsync mails the outcome.
 */
using DaldaRia.Core.Config;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Notifications;
using DaldaRia.Core.SmartCard;

namespace DaldaRia.Core.Operations;

public sealed class PsvCloser
{
    /// <summary>
    /// CalderaClient supplies the main session for book and trade reads, plus per-operator sessions
    /// for activity and open orders.
    /// </summary>
    private readonly CalderaClient _client;
    private readonly SignerHost _signer;
    private readonly FileLog _log;

    public PsvCloser(CalderaClient client, SignerHost signer, FileLog log)
    {
        _client = client;
        _signer = signer;
        _log = log;
    }

    /// <summary>
    /// Pure decision for one order. Side 'A' uses the ask and a ceiling of PSV + range; any other
    /// side uses the bid and a floor of PSV - range. Every early return is a verdict with no
    /// amendment, and its Reason text ends up in the report.
    /// </summary>
    public static PsvCloseDecision Decide(char side, decimal? psv, decimal range, BookRow? book,
        IEnumerable<(decimal Price, decimal Qty)> ownOpposite)
    {
        if (psv is not { } p)
            return new PsvCloseDecision(false, null, null, null, null,
                Lang.T("PSV delle 17:30 non disponibile (nessuno scambio del prodotto)", "17:30 PSV not available (no trades of the product)"));

        // Example: buy, PSV 30, range 2 gives a limit of 32; sell, PSV 30, range 2 gives a limit
        // of 28.
        var limit = side == 'A' ? p + range : p - range;
        var name = side == 'A'
            ? Lang.T("limite acquisto", "buy limit")
            : Lang.T("limite vendita", "sell limit");
        var opp = side == 'A'
            ? Lang.T("miglior vendita", "best ask")
            : Lang.T("miglior acquisto", "best bid");
        // A missing book row and a missing price on the relevant side both end up in the "no
        // price" verdict.
        var best = side == 'A' ? book?.AskPrice : book?.BidPrice;
        if (best is not { } b)
            return new PsvCloseDecision(false, null, p, limit, null,
                Lang.T("Nessun prezzo di " + opp + " nel book",
                       "No " + opp + " price in the book"));

        // A best price exactly on the limit counts as in range. For the buy example, an ask of 32
        // passes and 32.01 is refused.
        var outOfRange = side == 'A' ? b > limit : b < limit;
        if (outOfRange)
            return new PsvCloseDecision(false, null, p, limit, b,
                Lang.T($"Book: {opp} {ItNumber.Format(b)} fuori dal range (PSV {ItNumber.Format(p)}, {name} {ItNumber.Format(limit)})",
                       $"Book: {opp} {ItNumber.Format(b)} outside the range (PSV {ItNumber.Format(p)}, {name} {ItNumber.Format(limit)})"));

        // Only own opposite offers the amended order could reach at its limit are considered. For
        // a buy with limit 32, own sells at 31.8 are kept and own sells at 33 are dropped.
        var opposite = ownOpposite
            .Where(o => side == 'A' ? o.Price <= limit : o.Price >= limit)
            .ToList();

        // With no reachable own offers, the order goes to the full limit, which can sweep several
        // book levels.
        if (opposite.Count == 0)
            return new PsvCloseDecision(true, limit, p, limit, b,
                Lang.T($"Book: {opp} {ItNumber.Format(b)} entro il range (PSV {ItNumber.Format(p)}, {name} {ItNumber.Format(limit)})",
                       $"Book: {opp} {ItNumber.Format(b)} within the range (PSV {ItNumber.Format(p)}, {name} {ItNumber.Format(limit)})"));

        // If an own offer sits at the best price itself, any marketable amendment would hit it
        // first, so the order is left for manual closing.
        if (opposite.Any(o => o.Price == b))
            return new PsvCloseDecision(false, null, p, limit, b,
                Lang.T("Offerte di società dell'utente al miglior prezzo " + ItNumber.Format(b) + " (rischio di abbinamento tra società proprie)",
                       "Offers of the user's companies at the best price " + ItNumber.Format(b) + " (risk of a match between own companies)"));

        // Own offers lie inside the limit but not at the best price. Pricing at the best price
        // fills only that level and never reaches them. Example: ask 31.5, own sell 31.8, limit 32
        // gives an amendment to 31.5.
        return new PsvCloseDecision(true, b, p, limit, b,
            Lang.T($"Al miglior prezzo del book {ItNumber.Format(b)} e non al limite {ItNumber.Format(limit)}, per non abbinarsi con offerte proprie (PSV {ItNumber.Format(p)})",
                   $"At the best book price {ItNumber.Format(b)} rather than the limit {ItNumber.Format(limit)}, so as not to match own offers (PSV {ItNumber.Format(p)})"));
    }

    /// <summary>
    /// Reads the book and today's trades once from the main session and evaluates every target
    /// against that single snapshot.
    /// </summary>
    public async Task<List<(OpenOrder Order, PsvCloseDecision Decision)>> PlanAsync(
        IReadOnlyList<OpenOrder> targets, IReadOnlyList<OpenOrder> ownOpen, decimal range,
        CancellationToken ct = default)
    {
        var book = await CalderaApi.GetBookAsync(_client.Main, ct);
        var matches = await CalderaApi.GetMatchesAsync(_client.Main, DateTime.Today, DateTime.Today, ct);
        // The PSV is taken from today's trades for the product. Own opposite offers are open
        // orders on the same product with a known side opposite to the target and a price; a
        // missing quantity becomes 0. The target itself is excluded because its side is the same.
        return targets.Select(o => (o, Decide(o.Side, ClosingPrices.At(o.Product, DateTime.Today, matches).Price, range,
                book.FirstOrDefault(b => b.Product == o.Product),
                ownOpen.Where(q => q.Product == o.Product && q.Side != '\0' && q.Side != o.Side && q.PriceValue is { })
                       .Select(q => (q.PriceValue!.Value, q.Qty ?? 0))))).ToList();
    }

    /// <summary>
    /// Returns one text line per plan entry and the number of entries still needing manual action.
    /// </summary>
    public async Task<(List<string> Log, int Manual)> ApplyAsync(
        IEnumerable<(OpenOrder Order, PsvCloseDecision Decision)> plan, CancellationToken ct = default)
    {
        var log = new List<string>();
        var manual = 0;
        foreach (var (o, d) in plan)
        {
            string result;
            // Even a positive verdict is treated as manual when the order lacks a quantity or a
            // side, since an amendment needs both.
            if (d.Modify && o.Qty is { } q && o.Side != '\0')
            {
                var newPrice = d.NewPrice!.Value;
                _log.WriteFor(o.OperatorName, $"  {Describe(o)}: {d.Reason} -> modifica al prezzo {ItNumber.Format(newPrice)}");
                // A new OfferChanges is created for each order. Its progress messages go to the
                // operator's log, indented under the order line.
                var ok = await new OfferChanges(_client, _signer).ModifyAsync(o.OperatorCode, o.OfferId, o.Product,
                    o.Side, q, newPrice, true, msg => _log.WriteFor(o.OperatorName, "    " + msg), ct);
                if (ok)
                {
                    result = Lang.T($"{Describe(o)}: modificata a {ItNumber.Format(newPrice)} - {d.Reason}",
                                    $"{Describe(o)}: amended to {ItNumber.Format(newPrice)} - {d.Reason}");
                }
                else
                {
                    result = Lang.T(Describe(o) + ": modifica a " + ItNumber.Format(newPrice) + " NON riuscita. Chiudere a mano.",
                                    Describe(o) + ": amendment to " + ItNumber.Format(newPrice) + " FAILED. Close it by hand.");
                    // A failed amendment and a refused verdict both increase the manual count,
                    // which drives the report subject.
                    manual++;
                }
            }
            else
            {
                result = Lang.T(Describe(o) + ": non modificata - " + d.Reason + ". Chiudere a mano.",
                                Describe(o) + ": not amended - " + d.Reason + ". Close it by hand.");
                manual++;
            }
            _log.WriteFor(o.OperatorName, "  " + result);
            log.Add("  " + result);
        }
        return (log, manual);
    }

    /// <summary>
    /// Opens or reuses one session per configured operator, in turn. An error from any operator
    /// propagates and the partial list is discarded.
    /// </summary>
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

    /// <summary>
    /// Blocks until all tracked offers are fully filled and the closing step has run, or until the
    /// until time passes. Cancellation surfaces through the awaited calls.
    /// </summary>
    public async Task FollowAsync(IReadOnlyList<OfferResult> results, bool psvClose, DateTime until,
        bool noMail, CancellationToken ct = default)
    {
        // Only accepted offers with an OfferId are tracked. If there are none, nothing is logged
        // or closed.
        var offers = results.Where(r => r.Status == "ACCETTATA" && r.OfferId.Length > 0).ToList();
        if (offers.Count == 0) return;
        var cfg = ConfigStore.Load();
        var enabled = cfg.EffectiveMatchMails && !noMail;
        var range = cfg.EffectivePsvRange;
        // Missing send times fall back to the current time. The earliest send time bounds which
        // matches count, and the latest one starts the closing wait.
        var start = offers.Min(r => r.SentAt) ?? DateTime.Now;
        var lastSent = offers.Max(r => r.SentAt) ?? DateTime.Now;
        var modifyUntil = lastSent.AddSeconds(cfg.EffectivePsvCloseWait);
        // Only market orders are eligible for closing. With psvClose off, the list is empty and
        // closingDone starts true.
        var modifiable = psvClose
            ? offers.Where(r => r.Order.IsMarket).ToList()
            : new List<OfferResult>();
        var closingDone = modifiable.Count == 0;
        var ops = offers.Select(r => r.Operator).DistinctBy(o => o.Code).ToList();
        var matched = new Dictionary<string, decimal>();
        var offered = new Dictionary<string, decimal>();

        var header = $"== Controllo abbinamenti fino alle {until.ToString("HH:mm:ss")}{(enabled ? ", con mail a ogni abbinamento" : "")}";
        var psvNote = modifiable.Count <= 0
            ? ""
            : $"; chiusura nel range PSV ± {ItNumber.Format(range)} EUR/MWh dalle {modifyUntil.ToString("HH:mm:ss")} per {modifiable.Count} offerte a mercato";
        _log.Write(string.Concat(header, psvNote, " =="));

        while (true)
        {
            var allRead = true;

            foreach (var op in ops)
            {
                try
                {
                    var session = await _client.SessionForAsync(op.Code, ct);
                    var activity = await CalderaApi.GetDailyActivityAsync(session, op, DateTime.Today, ct);
                    // The one-minute margin lets matches stamped slightly before the recorded send
                    // time still count.
                    var matches = activity
                        .Where(m => m.IsMatch && m.When >= start.AddMinutes(-1)).ToList();

                    foreach (var r in offers.Where(r => r.Operator.Code == op.Code))
                    {
                        // The total is recomputed from scratch each round, so repeated polling
                        // never double-counts. If an operator's read fails, its previous totals
                        // stay in place.
                        matched[r.OfferId] = matches.Where(m => m.OfferId == r.OfferId).Sum(m => m.Qty ?? 0);
                        // The offered quantity comes from the first "inserita" activity row for
                        // the OfferId. Without that row, the offer can never count as fully
                        // filled.
                        var last = activity
                            .FirstOrDefault(m => m.OfferId == r.OfferId && m.Operation.Equals("inserita", StringComparison.OrdinalIgnoreCase))
                            ?.Qty;
                        if (last is { } l) offered[r.OfferId] = l;
                    }

                    // Claim picks which matches are reported. The loop logs and mails only those,
                    // so a match is not announced on every poll.
                    var deal = MatchMails.Claim(matches);
                    foreach (var m in deal)
                        _log.WriteFor(op.Name, $"  ABBINAMENTO {op.Name} {m.Type} {m.Product}: {m.Quantity} MW a {m.Price} il {m.Time} (OfferId {m.OfferId})");

                    if (enabled && deal.Count > 0)
                        foreach (var line in await MatchMails.SendAsync(deal, ct))
                            _log.WriteFor(op.Name, "  " + line);
                }
                catch (Exception e) when (e is CalderaException or HttpRequestException)
                {
                    // A failed read for any operator holds back the closing step until a round in
                    // which every operator is read.
                    allRead = false;
                    _log.WriteFor(op.Name, $"  Attività di {op.Name} non letta: {e.Message} (nuovo tentativo al prossimo giro)");
                }
            }

            // This runs at most once, because closingDone is set before the call, even if closing
            // later fails inside.
            if (!closingDone && allRead && DateTime.Now >= modifyUntil)
            {
                closingDone = true;
                await CloseRemainingAsync(modifiable, matched, offered, range, noMail, ct);
            }
            // && binds tighter than ||, so the loop stops on full fill plus finished closing, or
            // on the deadline regardless of closing.
            if (offers.All(r => IsFullyFilled(r, matched, offered)) && closingDone || DateTime.Now >= until)
                break;
            // Task.Delay throws when ct is cancelled, which ends the loop without the final
            // summary.
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }

        var left = offers.Where(r => !IsFullyFilled(r, matched, offered)).ToList();
        _log.Write(left.Count == 0
            ? "Fine controllo abbinamenti: tutte le offerte risultano abbinate per intero."
            : $"Fine controllo abbinamenti alle {DateTime.Now.ToString("HH:mm:ss")}: {left.Count} offerte non abbinate per intero ("
              + string.Join("; ", left.Select(r => $"{r.Operator.Name} {r.Order.Product} {DescribeFill(r, matched, offered)}"))
              + ")");
    }

    /// <summary>
    /// True only when an inserted quantity is known and the matched total reaches it. Example:
    /// offered 10, matched 10 is filled; matched 9.5 is not.
    /// </summary>
    private static bool IsFullyFilled(OfferResult r, Dictionary<string, decimal> matched, Dictionary<string, decimal> offered)
    {
        return offered.TryGetValue(r.OfferId, out var total) && matched.GetValueOrDefault(r.OfferId) >= total;
    }

    /// <summary>
    /// When the inserted quantity is unknown, the order's own quantity is shown with an "(ord.)"
    /// marker instead.
    /// </summary>
    private static string DescribeFill(OfferResult r, Dictionary<string, decimal> matched, Dictionary<string, decimal> offered)
    {
        return Lang.T("abbinati " + ItNumber.Format(matched.GetValueOrDefault(r.OfferId)) + " MW su ",
                      "matched " + ItNumber.Format(matched.GetValueOrDefault(r.OfferId)) + " MW of ")
               + (offered.TryGetValue(r.OfferId, out var total)
                   ? ItNumber.Format(total) + " MW"
                   : ItNumber.Format(r.Order.Quantity) + " MW (ord.)");
    }

    /// <summary>
    /// Receives only the market offers eligible for closing. skipReport carries the caller's noMail
    /// flag.
    /// </summary>
    private async Task CloseRemainingAsync(List<OfferResult> offers, Dictionary<string, decimal> matched,
        Dictionary<string, decimal> offered, decimal range, bool skipReport, CancellationToken ct)
    {
        // Fill state is judged from the dictionaries as of the last polling round, not re-read
        // here.
        var behind = offers.Where(r => !IsFullyFilled(r, matched, offered)).ToList();
        _log.Write($"== Chiusura nel range PSV ± {ItNumber.Format(range)} EUR/MWh: {behind.Count} offerte a mercato non chiuse su {offers.Count} ==");
        if (behind.Count == 0) return;

        var lines = new List<string>();
        var manual = 0;
        try
        {
            var current = await ReadAllOpenAsync(ct);
            var targets = new List<OpenOrder>();
            foreach (var r in behind)
            {
                // Offers are matched to live orders by operator code and OfferId. An offer absent
                // from the open list is reported for checking by hand, not amended.
                var order = current.FirstOrDefault(o => o.OperatorCode == r.Operator.Code && o.OfferId == r.OfferId);
                if (order != null)
                {
                    targets.Add(order);
                }
                else
                {
                    var line = Lang.T(
                        $"{r.Operator.Name} {(r.Order.Type == 'A' ? "ACQUISTO" : "VENDITA")} {r.Order.Product} (OfferId {r.OfferId}: non è più tra le offerte aperte; {DescribeFill(r, matched, offered)}. Verificare a mano.",
                        $"{r.Operator.Name} {(r.Order.Type == 'A' ? "BUY" : "SELL")} {r.Order.Product} (OfferId {r.OfferId}: no longer among the open offers; {DescribeFill(r, matched, offered)}. Check it by hand.");
                    _log.WriteFor(r.Operator.Name, "  " + line);
                    lines.Add("  " + line);
                    manual++;
                }
            }

            // The full open list is passed as own orders, so offers of every configured operator
            // are protected from self-matching.
            var plan = await PlanAsync(targets, current, range, ct);
            var (log, failed) = await ApplyAsync(plan, ct);
            lines.AddRange(log);
            manual += failed;
        }
        catch (Exception e) when (e is CalderaException or HttpRequestException)
        {
            _log.Write("Chiusura nel range PSV non eseguita, dati CALDERA non letti (" + e.Message + "): chiudere a mano.");
            lines.Add(Lang.T("  Offerte aperte, book o lista scambi non letti (" + e.Message + "): chiudere a mano le offerte rimaste.",
                             "  Open offers, book or trade list not read (" + e.Message + "): close the remaining offers by hand."));
            // A read failure counts as one manual item, however many offers remain, so the subject
            // still reports offers to close by hand.
            manual++;
        }

        if (!skipReport)
            await ReportAsync(Lang.T("degli ordini programmati a mercato", "of the scheduled market orders"), lines, manual, range, ct);
    }

    public async Task ReportAsync(string what, IEnumerable<string> lines, int manual, decimal range,
        CancellationToken ct = default)
    {
        var body = new List<string>
        {
            Lang.T($"Chiusura {what} ({DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")}, range PSV ± {ItNumber.Format(range)} EUR/MWh)",
                   $"Closing {what} ({DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")}, range PSV ± {ItNumber.Format(range)} EUR/MWh)"),
            ""
        };
        body.AddRange(lines);
        // The collection expression appends a blank line, the pricing rule for this range, and the
        // note about the attached log.
        body.AddRange(["", Rule(range), Lang.T("Log in allegato.", "Log attached.")]);

        // The subject reads OK only when the manual count is zero.
        var subject = Lang.T(
            $"[CALDERA] Chiusura nel range PSV del {DateTime.Now.ToString("dd/MM/yyyy")}: {(manual > 0 ? "OFFERTE DA CHIUDERE A MANO" : "OK")}",
            $"[CALDERA] PSV range close of {DateTime.Now.ToString("dd/MM/yyyy")}: {(manual > 0 ? "OFFERS TO CLOSE BY HAND" : "OK")}");

        // Mail settings are reloaded from configuration at send time, and the current log file is
        // attached. The result text is logged, not checked.
        var sent = await Mailer.SendAsync(ConfigStore.Load().Mail, subject, string.Join("\r\n", body),
            [_log.CurrentFile], ct);
        _log.Write("Mail: " + sent);
    }

    public static string Rule(decimal range) =>
        Lang.T($"Regola: acquisto non sopra il PSV delle 17:30 + {ItNumber.Format(range)}, vendita non sotto il PSV delle 17:30 - {ItNumber.Format(range)} EUR/MWh.",
               $"Rule: buy not above the 17:30 PSV + {ItNumber.Format(range)}, sell not below the 17:30 PSV - {ItNumber.Format(range)} EUR/MWh.");

    /// <summary>
    /// A side that is neither 'A' nor 'V' falls back to the order's Type text in the label.
    /// </summary>
    public static string Describe(OpenOrder o) =>
        Lang.T($"{o.OperatorName} {(o.Side == 'A' ? "ACQUISTO" : o.Side == 'V' ? "VENDITA" : o.Type)} {o.Product} {o.Quantity} MW a {o.Price} (OfferId {o.OfferId})",
               $"{o.OperatorName} {(o.Side == 'A' ? "BUY" : o.Side == 'V' ? "SELL" : o.Type)} {o.Product} {o.Quantity} MW at {o.Price} (OfferId {o.OfferId})");
}
