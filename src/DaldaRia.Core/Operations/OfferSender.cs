using System.Diagnostics;
using DaldaRia.Core.Config;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Notifications;
using DaldaRia.Core.Orders;
using DaldaRia.Core.SmartCard;
using DaldaRia.Core.Logging;
using DaldaRia.Core;
using static App.Text.StringTable;

namespace DaldaRia.Core.Operations;

/// <summary>Invia a CALDERA tutte le offerte di più operatori alla stessa ora.</summary>
public sealed class OfferSender
{
    private readonly CalderaClient _caldera;
    private readonly SignerHost _signer;
    private readonly FileLog _log;

    public OfferSender(CalderaClient client, SignerHost signer, FileLog log)
    {
        _caldera = client;
        _signer = signer;
        _log = log;
    }

    /// <summary>Esegue l'invio. Ritorna il successo totale e l'elenco degli esiti.</summary>
    public async Task<(bool ok, List<OfferResult> results)> RunAsync(
        IReadOnlyList<OrderLine> orders, OfferRunOptions opt, CancellationToken ct = default)
    {
        var results = new List<OfferResult>();
        string? runError = null;
        var delta = ConfigStore.Load().EffectivePriceDelta;   // centesimi
        var sessions = new List<CalderaSession>();
        Func<string, string> nameFor = CompanyFolders.NameFor;

        try
        {
            _log.Write(CachedText863() + ItNumber.Format(delta) + CachedText864());

            if (!opt.DryRun)
            {
                var (outcome, log) = await AuthorizationService.EnsureAsync(_caldera, _signer, _log, false, ct);
                if (outcome == AuthOutcome.Authorized) _log.Write(CachedText865());
            }

            var pairs = orders.Select(g => (g, op: OrderFile.ResolveCompany(g.Company, _caldera.Operators, g.Row))).ToList();
            _log.SetCompanies(pairs.Select(x => x.op.Name).Distinct());
            nameFor = n => pairs.FirstOrDefault(x => x.g.Company.Equals(n, StringComparison.OrdinalIgnoreCase)).op?.Name ?? CompanyFolders.NameFor(n);

            // Due righe che si incrocerebbero tra operatori diversi bloccano l'invio
            var conflicts = WashTrade.Find(pairs.Select(x =>
            {
                var line = x.g.Clone();
                line.Company = x.op.Code;
                return line;
            }));
            if (conflicts.Count > 0)
                throw new CalderaException(WashTrade.Message(conflicts.Select(c =>
                    $"{pairs.First(x => x.op.Code == c.Company).op.Name}{CachedText140()}{c.Product}{CachedText141()}{WashTrade.Prices(c)}"))
                    .Replace(GetString386(), GetString389()));

            foreach (var (g, op) in pairs)
                _log.WriteFor(op.Name, $"{CachedText866()}{g.Row}{CachedText140()}{op.Name}{CachedText26()}{op.Code}{CachedText835()}" +
                                       $"{(g.Type == 'A' ? GetString410() : GetString409())}{CachedText114()}{g.Product}{CachedText114()}{ItNumber.Format(g.Quantity)}{CachedText114()}{GetString446()}" +
                                       $"{(g.Price is decimal p ? CachedText868() + ItNumber.Format(p) : CachedText867())}");

            var book = (await CalderaApi.GetBookAsync(_caldera.Main, ct)).ToDictionary(b => b.Product);
            var badProducts = pairs.Select(x => x.g.Product).Distinct().Where(p => !book.ContainsKey(p)).ToList();
            if (badProducts.Count > 0)
                throw new CalderaException(CachedText869() + string.Join(CachedText141(), badProducts));

            var products = pairs.Select(x => x.g.Product).Distinct().ToList();
            var sendAt = opt.SendAt is { } at ? (DateTime.Today + at) : DateTime.Now;   // ora di oggi
            if (opt.SendAt.HasValue && DateTime.Now > sendAt.AddMinutes(2))
                throw new CalderaException(CachedText870() + opt.SendAt.Value.ToString(CachedText360()) + CachedText871());

            if (!opt.DryRun)
            {
                foreach (var (g, op) in pairs)
                {
                    CalderaSession session;
                    if (opt.ReuseSessions) session = await _caldera.SessionForAsync(op.Code, ct);   // una connessione per operatore
                    else sessions.Add(session = await _caldera.NewOperatorSessionAsync(op.Code, ct));
                    results.Add(new OfferResult(g, op) { Session = session });
                }
                _log.Write(opt.ReuseSessions
                    ? $"{CachedText872()}{results.Select(r => r.Operator.Code).Distinct().Count()}{CachedText874()}"
                    : $"{CachedText872()}{results.Count}{CachedText873()}");
                long certTime = _signer.Open();
                _log.Write(certTime <= 0 ? CachedText875() : $"{CachedText876()}{certTime}{CachedText877()}");
            }
            else results.AddRange(pairs.Select(x => new OfferResult(x.g, x.op)));   // nessuna connessione eseguita

            // Sincronizzazione dell'ora di sistema con quella di CALDERA
            if (opt.SendAt is not null)
            {
                try
                {
                    int offset = await CalderaApi.MeasureClockOffsetAsync(_caldera.Main, 3, ct);   // ms
                    if (Math.Abs(offset) > 120_000)
                        throw new CalderaException($"{CachedText878()}{offset / 1000}{CachedText879()}");
                    sendAt = sendAt.AddMilliseconds(offset);
                    _log.Write(string.Format(ItNumber.Culture, CachedText880(),
                        offset >= 0 ? CachedText882() : CachedText881(), Math.Abs(offset) / 1000d, opt.SendAt, sendAt));
                }
                catch (Exception ex) when (ex is CalderaException or HttpRequestException)
                { _log.Write(CachedText883() + ex.Message + CachedText884()); }
            }
            _log.Write(CachedText885() + sendAt.ToString(CachedText886()) + CachedText887());

            // Attesa fino all'ora X rileggendo il libro a ogni giro
            while (DateTime.Now < sendAt)
            {
                try
                {
                    book = (await CalderaApi.GetBookAsync(_caldera.Main, ct)).ToDictionary(b => b.Product);
                    foreach (var product in products)
                        _log.Write(CachedText888() + product + CachedText140() + BookText(book.GetValueOrDefault(product)));
                }
                catch (Exception ex) when (ex is CalderaException or HttpRequestException)
                { _log.Write(CachedText889() + ex.Message + CachedText890()); }
                double poll = opt.PollSeconds * 1000d;
                var wait = sendAt - DateTime.Now;
                var delay = Math.Min(poll, wait.TotalMilliseconds);
                if (delay > 0) await Task.Delay(TimeSpan.FromMilliseconds(delay), ct);
            }
            _log.Write(CachedText891());

            var stopwatch = Stopwatch.StartNew();   // il cronometro parte con l'invio delle offerte
            if (results.Any(r => r.Order.IsMarket))
            {
                book = (await CalderaApi.GetBookAsync(_caldera.Main, ct)).ToDictionary(b => b.Product);   // serve per il riferimento
                foreach (var product in products)
                    _log.Write($"{CachedText888()}{product}{CachedText140()}{BookText(book.GetValueOrDefault(product))}{CachedText892()}{stopwatch.ElapsedMilliseconds}{CachedText893()}");
            }

            // Prima gli acquisti, poi le vendite; i market prima dei limiti
            var offers = results.OrderBy(r => r.Order.Type == 'A' ? 0 : 1)
                                .ThenBy(r => r.Order.Price.HasValue)
                                .ThenBy(r => r.Operator.Code)
                                .ThenBy(r => r.Order.Row)
                                .ToList();

            List<OfferResult> FindCrossingOffers(OfferResult reference) =>
                offers.Where(o => o.Order.Type == 'A' && o.Operator.Code != reference.Operator.Code && CouldCross(reference.Order, o.Order)).ToList();

            bool HasCrossingOffers(OfferResult offer) => offer.Order.Type == 'V' && FindCrossingOffers(offer).Count > 0;

            async Task PrepareOfferAsync(OfferResult offer)
            {
                try
                {
                    var (price, reference) = Pricing.PriceFor(offer.Order, book.GetValueOrDefault(offer.Order.Product), delta);
                    offer.Price = price;
                    offer.Reference = reference;
                    if (offer.Order.Price.HasValue) offer.Note = Lang.T(CachedText907(), CachedText908());
                    Directory.CreateDirectory(CompanyFolders.WorkDir(offer.Operator.Name));
                    offer.StatusDetail = Path.Combine(CompanyFolders.WorkDir(offer.Operator.Name),
                        $"{CachedText168()}{offer.Operator.Code}{CachedText58()}{DateTime.Now.ToString(CachedText803())}{CachedText756()}");
                    await File.WriteAllBytesAsync(offer.StatusDetail,
                        CalderaXml.Offer(offer.Operator.Code, offer.Order.Type, offer.Order.Product, offer.Order.Quantity,
                                      offer.Price.Value, DateTime.Today), ct);
                    if (opt.DryRun) offer.Status = CachedText916();   // nessuna firma, nessun invio
                    else
                    {
                        long signStart = stopwatch.ElapsedMilliseconds;
                        offer.Payload = _signer.SignFile(offer.StatusDetail);
                        long signEnd = stopwatch.ElapsedMilliseconds;
                        offer.SentAt = DateTime.Now;
                        offer.UploadTask = CalderaApi.UploadSignedAsync(offer.Session,
                            Path.GetFileName(offer.StatusDetail) + CachedText136(), offer.Payload, null, ct);
                        offer.Status = GetString417();
                        offer.Note = $"{Lq()}{signEnd - signStart}{LR()}";
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    offer.Status = GetString419();
                    offer.Note = ex.Message;
                }
                _log.WriteFor(offer.Operator.Name,
                    $"{CachedText205()}{DescribeOffer(offer)}{CachedText145()}{(offer.Status == GetString417() ? Lr() : offer.Status)}{CachedText912()}" +
                    $"{stopwatch.Elapsed.TotalSeconds.ToString(CachedText814(), ItNumber.Culture)}{CachedText902()}{offer.Note}");
            }

            var crossSells = offers.Where(HasCrossingOffers).ToList();
            foreach (var offer in offers.Except(crossSells))
                await PrepareOfferAsync(offer);

            // Una vendita che incrocerebbe acquisti di altri operatori parte solo a via libera
            foreach (var sell in crossSells)
            {
                var sent = FindCrossingOffers(sell).Where(o => o.Status == GetString417()).ToList();
                if (!opt.DryRun && sent.Count > 0)
                {
                    _log.WriteFor(sell.Operator.Name,
                        $"{CachedText205()}{sell.Operator.Name}{CachedText894()}{sell.Order.Product}{CachedText895()}" +
                        $"{string.Join(CachedText141(), sent.Select(o => o.Operator.Name).Distinct())}{CachedText114()}" + CachedText896());
                    var deadline = DateTime.Now.AddSeconds(3);
                    (bool Free, string Reason, BookRow? Book) check = (false, CachedText62(), null);
                    while (true)
                    {
                        try { check = await CheckSellPathAsync(sell, sent, delta, ct); }
                        catch (Exception ex) when (ex is CalderaException or HttpRequestException)
                        { check = (false, ex.Message, null); }
                        if (check.Free || DateTime.Now >= deadline) break;
                        await Task.Delay(250, ct);
                    }
                    if (!check.Free)
                    {
                        sell.Status = GetString416();
                        sell.Note = Lang.T(CachedText897() + check.Reason + CachedText898(), CachedText899() + check.Reason + CachedText900());
                        _log.WriteFor(sell.Operator.Name,
                            $"{CachedText205()}{DescribeOffer(sell)}{CachedText901()}{stopwatch.Elapsed.TotalSeconds.ToString(CachedText814(), ItNumber.Culture)}{CachedText902()}{sell.Note}");
                        continue;
                    }
                    if (check.Book is not null) book[sell.Order.Product] = check.Book;
                    _log.WriteFor(sell.Operator.Name,
                        $"{CachedText205()}{sell.Operator.Name}{CachedText894()}{sell.Order.Product}{CachedText903()}" +
                        $"{stopwatch.Elapsed.TotalSeconds.ToString(CachedText814(), ItNumber.Culture)}{CachedText904()}{CachedText905()}{BookText(book.GetValueOrDefault(sell.Order.Product))}");
                }
                await PrepareOfferAsync(sell);
            }

            // Esito degli invii: un file non inviato si ritenta una volta
            foreach (var offer in results.Where(r => r.Status == GetString417()))
            {
                var upload = await offer.UploadTask;
                if (upload.NotSent)
                {
                    _log.WriteFor(offer.Operator.Name, $"{CachedText205()}{offer.Operator.Name}{CachedText140()}{upload.Esito}{CachedText906()}");
                    upload = await CalderaApi.UploadSignedAsync(offer.Session, upload.FileName, offer.Payload, null, ct);
                    if (upload.NotSent)
                    {
                        offer.Status = GetString419();
                        offer.Note = upload.Esito;
                        continue;
                    }
                }
                offer.Status = GetString418();
                offer.Note = offer.Order.Price.HasValue ? Lang.T(CachedText907(), CachedText908()) : CachedText62();
                if (!upload.Confirmed)
                    offer.Note = string.Join(CachedText909(), new[] { offer.Note, upload.Esito }.Where(t => t.Length > 0));
                offer.PendingOutcome = new PendingResult(upload.MessageId, upload.FileName);
                _log.WriteFor(offer.Operator.Name,
                    $"{CachedText205()}{DescribeOffer(offer)}{CachedText910()}{upload.FileName}{CachedText911()}" +
                    $"{(upload.MessageId.Length > 0 ? upload.MessageId : CachedText367())}{CachedText912()}" +
                    $"{stopwatch.Elapsed.TotalSeconds.ToString(CachedText814(), ItNumber.Culture)}{CachedText902()}{offer.Note}");
            }

            if (!opt.DryRun)
            {
                ArchiveOrdersFile(opt.OrdersFile, nameFor);
                foreach (var group in results.Where(r => r.Status == GetString418()).GroupBy(r => r.Operator.Code))
                {
                    var pending = group.Select(r => r.PendingOutcome).ToList();
                    await GmeResults.WaitAsync(group.First().Session, pending, _log,
                        opt.ReuseSessions ? 10 : 6, opt.ReuseSessions ? 600 : 1000, 25, ct);
                    foreach (var r in group)
                    {
                        var ws = r.PendingOutcome.Response;
                        if (ws is null)
                        {
                            r.Status = GetString420();
                            r.Note = string.Join(CachedText909(), new[] { r.Note, Lang.T(CachedText913(), CachedText914()) }.Where(t => t.Length > 0));
                        }
                        else if (ws.Accepted)
                        {
                            r.Status = GetString421();
                            r.OfferId = ws.RefId;
                        }
                        else
                        {
                            r.Status = GetString422();
                            r.Note = (ws.Reason + CachedText114() + ws.ReasonText).Trim();
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Write(CachedText816() + ex.Message);
            runError = ex.Message;
        }
        finally { foreach (var session in sessions) session.Dispose(); }

        _log.Write(CachedText915());
        var lines = results.Select(r => r.Line(true)).ToList();
        foreach (var r in results)
            _log.WriteFor(r.Operator.Name, CachedText205() + r.Line(false));
        var finalStatus = opt.DryRun ? CachedText916() : GetString421();
        int measured = results.Count(r => r.Status == finalStatus);
        bool ok = runError is null && results.Count > 0 && measured == results.Count;
        if (opt.NoMail || opt.DryRun)
        {
            _log.Write(CachedText917() + (opt.DryRun ? CachedText919() : CachedText918()) + CachedText67());
            return (ok, results);
        }

        var subject = Lang.T(
            $"{CachedText920()}{DateTime.Now.ToString(CachedText93())}{CachedText140()}" +
            (ok ? $"{CachedText850()}{measured}{GetString532()}{results.Count}{CachedText922()}"
                : $"{CachedText921()}{measured}{GetString532()}{results.Count}{CachedText922()}"),
            $"{CachedText923()}{DateTime.Now.ToString(CachedText93())}{CachedText140()}" +
            (ok ? $"{CachedText850()}{measured}{GetString532()}{results.Count}{CachedText925()}"
                : $"{CachedText924()}{measured}{GetString532()}{results.Count}{CachedText925()}"));
        var body = new List<string>
        {
            Lang.T($"{CachedText926()}{DateTime.Now.ToString(CachedText93())}{CachedText26()}{opt.Description ?? CachedText927()}{CachedText857()}",
                   $"{CachedText928()}{DateTime.Now.ToString(CachedText93())}{CachedText26()}{opt.Description ?? CachedText929()}{CachedText857()}"),
            CachedText62()
        };
        body.AddRange(lines);
        if (runError is not null)
            body.AddRange([CachedText62(), Lang.T(CachedText816() + runError, CachedText817() + runError)]);
        body.AddRange([
            CachedText62(),
            Lang.T($"{CachedText930()}{ItNumber.Format(delta)}{CachedText909()}{CachedText931()}{ItNumber.Format(delta)}{CachedText64()}",
                   $"{CachedText932()}{ItNumber.Format(delta)}{CachedText909()}{CachedText933()}{ItNumber.Format(delta)}{CachedText64()}"),
            Lang.T(CachedText824(), CachedText829())]);
        var mailResult = await Mailer.SendAsync(ConfigStore.Load().Mail, subject, string.Join(GetString514(), body), [_log.CurrentFile], ct);
        _log.Write(CachedText790() + mailResult);
        return (ok, results);
    }

    /// <summary>Archivia il file degli ordini nelle cartelle degli operatori.</summary>
    private void ArchiveOrdersFile(string? path, Func<string, string> nameFor)
    {
        if (path == null || !File.Exists(path)) return;
        var archiveName = $"{Path.GetFileNameWithoutExtension(path)}{CachedText58()}{DateTime.Now.ToString(GetString437())}";
        foreach (var archived in CompanyFolders.ArchiveOrders(path, archiveName, nameFor))
            _log.WriteFor(Path.GetFileName(Path.GetDirectoryName(archived))!, GetString438() + archived);
    }

    /// <summary>Vero se la vendita può incrociare l'acquisto: stesso prodotto e prezzi compatibili (o non indicati).</summary>
    public static bool CouldCross(OrderLine sell, OrderLine buy) =>
        sell.Type == 'V' && buy.Type == 'A' && sell.Product == buy.Product &&
        (sell.Price is null || buy.Price is null || sell.Price <= buy.Price);

    /// <summary>Il sell ha via libera se nessun acquisto proprio sta a un prezzo pari o superiore,
    /// oppure se il bid del libro li supera tutti con quantità sufficiente.</summary>
    public static bool SellPathFree(decimal sellPrice, decimal sellQty, BookRow? book,
                                    IEnumerable<(decimal Price, decimal Qty)> ownBuys)
    {
        var closer = ownBuys.Where(o => o.Price >= sellPrice).ToList();
        if (closer.Count == 0) return true;
        return book?.BidPrice is decimal b && b > closer.Max(o => o.Price) ? book.BidQty.GetValueOrDefault() >= sellQty
                                                                             : false;
    }

    /// <summary>Controlla se gli acquisti già inviati lasciano libero il prezzo della vendita.</summary>
    private async Task<(bool Free, string Reason, BookRow? Book)> CheckSellPathAsync(
        OfferResult offer, List<OfferResult> offers, decimal priceDelta, CancellationToken cancellation)
    {
        if (offers.Any(o => o.UploadTask is { IsCompleted: false }))
            return (false, CachedText934(), null);
        var bookRow = (await CalderaApi.GetBookAsync(_caldera.Main, cancellation)).FirstOrDefault(b => b.Product == offer.Order.Product);
        decimal sellPrice = Pricing.PriceFor(offer.Order, bookRow, priceDelta).Item1;
        var ownBuys = new List<(decimal, decimal)>();
        foreach (var other in offers)
        {
            var since = (other.SentAt ?? DateTime.Now).AddSeconds(-3);
            var activity = (await CalderaApi.GetDailyActivityAsync(other.Session, other.Operator, DateTime.Today, cancellation))
                .Where(a => a.Product == other.Order.Product && a.Side == 'A' && a.When >= since).ToList();
            var ordered = activity.Where(a => a.Operation.Equals(CachedText860(), StringComparison.OrdinalIgnoreCase)).Sum(a => a.Qty.GetValueOrDefault());
            if (ordered == 0m)
                return (false, CachedText935() + other.Operator.Name + CachedText936(), bookRow);
            var traded = activity.Where(a => a.IsMatch).Sum(a => a.Qty.GetValueOrDefault());
            var closed = activity.Any(a => a.Operation.StartsWith(CachedText861(), StringComparison.OrdinalIgnoreCase) ||
                                           a.Operation.StartsWith(CachedText862(), StringComparison.OrdinalIgnoreCase));
            if (traded >= ordered || closed) continue;   // acquisto già eseguito o ritirato
            var openOrders = await CalderaApi.GetOpenOrdersAsync(other.Session, other.Operator, cancellation);
            ownBuys.AddRange(openOrders.Where(o => o.Product == other.Order.Product && o.Side == 'A' && o.PriceValue.HasValue)
                                       .Select(o => (o.PriceValue!.Value, o.Qty.GetValueOrDefault())));
        }
        return SellPathFree(sellPrice, offer.Order.Quantity, bookRow, ownBuys)
            ? (true, CachedText62(), bookRow)
            : (false, CachedText937() + string.Join(CachedText141(), ownBuys.Select(o => ItNumber.Format(o.Item1))) + CachedText938() + ItNumber.Format(sellPrice), bookRow);
    }

    private static string BookText(BookRow? b) => b is null
        ? GetString442()
        : $"{GetString439()}{FormatPrice(b.BidQty)}{GetString440()}{FormatPrice(b.BidPrice)}{GetString441()}{FormatPrice(b.AskPrice)}{GetString440()}{FormatPrice(b.AskQty)}";

    private static string DescribeOffer(OfferResult r) =>
        $"{r.Operator.Name}{CachedText114()}{(r.Order.Type == 'A' ? GetString444() : GetString443())}{CachedText114()}{r.Order.Product}" +
        $"{GetString445()}{ItNumber.Format(r.Order.Quantity)}{CachedText114()}{GetString446()}{FormatPrice(r.Price)}{GetString447()}{FormatPrice(r.Reference)}{CachedText67()}";

    internal static string FormatPrice(decimal? value) => value is decimal v ? ItNumber.Format(v) : CachedText367();
}
