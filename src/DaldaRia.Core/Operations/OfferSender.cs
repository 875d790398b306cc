/*
 * Sends a batch of offer lines to CALDERA for several operators at one scheduled time of day, then
 * reports each outcome. RunAsync resolves each order line to an operator and aborts the whole run
 * if lines of different operators would cross or if a product is missing from the book. It opens
 * sessions and the signing card, then polls the book until the send time, which is shifted by the
 * measured clock offset when one is available. At that time it prices, signs and starts uploading
 * each offer. Sells that could cross other operators' buys are held until CheckSellPathAsync and
 * SellPathFree clear them or a 3 s deadline passes. It then awaits the uploads, retrying each
 * once, waits for GME responses per operator, disposes the sessions it created and mails a summary
 * unless this is a dry run or mail is turned off.
 */
using System.Diagnostics;
using DaldaRia.Core.Config;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Notifications;
using DaldaRia.Core.Orders;
using DaldaRia.Core.SmartCard;
using DaldaRia.Core.Logging;
using DaldaRia.Core;

namespace DaldaRia.Core.Operations;

/// <summary>Invia a CALDERA tutte le offerte di più operatori alla stessa ora.</summary>
public sealed class OfferSender
{
    /// <summary>
    /// Its Main session reads the book, the clock and the open-order data used before sending, and
    /// its Operators list resolves company names.
    /// </summary>
    private readonly CalderaClient _caldera;
    /// <summary>
    /// Opened once before the send time, then used to sign each offer XML at send time.
    /// </summary>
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
        // One entry per order line, filled before the send time and updated in place through
        // Status and Note. It lives outside the try, so the summary and mail still list offers
        // after a mid-run error.
        var results = new List<OfferResult>();
        // Set only by the outer catch. When it is not null, ok is false and the message is added
        // to the mail.
        string? runError = null;
        // Read once, so every market price in this run and the mail text use the same delta.
        var delta = ConfigStore.Load().EffectivePriceDelta;   // EUR/MWh
        // Holds only sessions opened one per offer (ReuseSessions off). The finally block disposes
        // these, and no session obtained from SessionForAsync.
        var sessions = new List<CalderaSession>();
        // Starts as the plain folder mapping and is replaced once the companies are resolved.
        // ArchiveOrdersFile uses it.
        Func<string, string> nameFor = CompanyFolders.NameFor;

        try
        {
            _log.Write("=== Invio offerte: delta per gli ordini a mercato " + ItNumber.Format(delta) + " EUR/MWh ===");

            if (!opt.DryRun)
            {
                // The daily authorization is ensured before any offer goes out, but only an
                // Authorized outcome is logged.
                var (outcome, detail) = await AuthorizationService.EnsureAsync(_caldera, _signer, _log, false, ct);
                if (outcome == AuthOutcome.Authorized) _log.Write("Autorizzazione giornaliera CALDERA inviata prima delle offerte");
            }

            var pairs = orders.Select(order => (order, op: OrderFile.ResolveCompany(order.Company, _caldera.Operators, order.Row))).ToList();
            _log.SetCompanies(pairs.Select(x => x.op.Name).Distinct());
            // Matches the order's company text case-insensitively and returns the resolved
            // operator's name. When no order matches, the default tuple has a null op, so the code
            // falls back to CompanyFolders.NameFor.
            nameFor = n => pairs.FirstOrDefault(x => x.order.Company.Equals(n, StringComparison.OrdinalIgnoreCase)).op?.Name ?? CompanyFolders.NameFor(n);

            // Due righe che si incrocerebbero tra operatori diversi bloccano l'invio
            var conflicts = WashTrade.Find(pairs.Select(x =>
            {
                // Works on a clone so the caller's order lines keep their company text. WashTrade
                // then compares by operator code, so two spellings of one company count as the
                // same operator.
                var line = x.order.Clone();
                line.Company = x.op.Code;
                return line;
            }));
            // Any conflict throws before a session is opened. The outer catch turns it into
            // runError, and the text is reworded from skipped to stopped.
            if (conflicts.Count > 0)
                throw new CalderaException(WashTrade.Message(conflicts.Select(c =>
                    $"{pairs.First(x => x.op.Code == c.Company).op.Name}: {c.Product}, {WashTrade.Prices(c)}"))
                    .Replace("Skipped — ", "Sending stopped — "));

            foreach (var (order, op) in pairs)
                _log.WriteFor(op.Name, $"Ordine riga {order.Row}: {op.Name} ({op.Code}): " +
                                       $"{(order.Type == 'A' ? "ACQUISTO" : "VENDITA")} {order.Product} {ItNumber.Format(order.Quantity)} MW a " +
                                       $"{(order.Price is decimal p ? "prezzo limite " + ItNumber.Format(p) : "prezzo di mercato")}");

            // ToDictionary keys by product, so the book must not hold two rows for one product.
            var book = (await CalderaApi.GetBookAsync(_caldera.Main, ct)).ToDictionary(b => b.Product);
            // Every distinct product must be in the book, otherwise the whole run stops, not just
            // the affected lines.
            var badProducts = pairs.Select(x => x.order.Product).Distinct().Where(p => !book.ContainsKey(p)).ToList();
            if (badProducts.Count > 0)
                throw new CalderaException("Prodotti non presenti nel book CALDERA: " + string.Join(", ", badProducts));

            var products = pairs.Select(x => x.order.Product).Distinct().ToList();
            // SendAt is a time of day added to today. Without it, sendAt is now and the wait loop
            // is skipped. Example: SendAt 10:00:00 at 10:01:30 is still accepted and sends at
            // once, but at 10:02:01 it throws.
            var sendAt = opt.SendAt is { } at ? (DateTime.Today + at) : DateTime.Now;   // ora di oggi
            if (opt.SendAt.HasValue && DateTime.Now > sendAt.AddMinutes(2))
                throw new CalderaException("Orario di invio " + opt.SendAt.Value.ToString(@"hh\:mm\:ss") + " già passato da più di 2 minuti: offerte non inviate");

            if (!opt.DryRun)
            {
                // Each offer gets its session here, before the wait, so connecting is not part of
                // the timed send.
                foreach (var (order, op) in pairs)
                {
                    CalderaSession session;
                    // With ReuseSessions, offers of one operator share the session from
                    // SessionForAsync. Otherwise each offer opens its own session, which is
                    // tracked in sessions for disposal.
                    if (opt.ReuseSessions) session = await _caldera.SessionForAsync(op.Code, ct);   // una connessione per operatore
                    else sessions.Add(session = await _caldera.NewOperatorSessionAsync(op.Code, ct));
                    results.Add(new OfferResult(order, op) { Session = session });
                }
                _log.Write(opt.ReuseSessions
                    ? $"Connessioni CALDERA aperte: {results.Select(r => r.Operator.Code).Distinct().Count()} (una per operatore)"
                    : $"Connessioni CALDERA aperte: {results.Count} (una per offerta)");
                // Open returns the milliseconds it took. Zero or less is logged as a card that was
                // already open.
                long certTime = _signer.Open();
                _log.Write(certTime <= 0 ? "Smart card di firma già aperta" : $"Smart card di firma aperta in {certTime} ms");
            }
            else results.AddRange(pairs.Select(x => new OfferResult(x.order, x.op)));   // nessuna connessione eseguita

            // Sincronizzazione dell'ora di sistema con quella di CALDERA
            if (opt.SendAt is not null)
            {
                try
                {
                    // The offset is in ms and positive when the PC is ahead. Example: PC ahead by
                    // 1.5 s gives offset 1500, so CALDERA's 10:00:00 becomes 10:00:01.500 on the
                    // PC clock.
                    int offset = await CalderaApi.MeasureClockOffsetAsync(_caldera.Main, 3, ct);   // ms
                    // This throw is caught just below like a failed request, so a skew over 120 s
                    // leaves sendAt on PC time instead of stopping the run.
                    if (Math.Abs(offset) > 120_000)
                        throw new CalderaException($"Scarto dell'orologio del PC di {offset / 1000} s, oltre il massimo di 120 s");
                    sendAt = sendAt.AddMilliseconds(offset);
                    _log.Write(string.Format(ItNumber.Culture, "Orologio del PC {0} di {1:0.000} s rispetto a CALDERA: le {2} di CALDERA sono le {3:HH:mm:ss.fff} del PC",
                        offset >= 0 ? "avanti" : "indietro", Math.Abs(offset) / 1000d, opt.SendAt, sendAt));
                }
                catch (Exception ex) when (ex is CalderaException or HttpRequestException)
                { _log.Write("Sincronizzazione con l'ora di CALDERA non riuscita (" + ex.Message + "): si usa l'ora del PC"); }
            }
            _log.Write("Invio delle offerte alle " + sendAt.ToString("HH:mm:ss.fff") + " (ora del PC)");

            // Attesa fino all'ora X rileggendo il libro a ogni giro
            while (DateTime.Now < sendAt)
            {
                try
                {
                    // A failed read keeps the last good book and only logs. The loop still waits
                    // before trying again.
                    book = (await CalderaApi.GetBookAsync(_caldera.Main, ct)).ToDictionary(b => b.Product);
                    foreach (var product in products)
                        _log.Write("Book " + product + ": " + BookText(book.GetValueOrDefault(product)));
                }
                catch (Exception ex) when (ex is CalderaException or HttpRequestException)
                { _log.Write("Lettura del book non riuscita: " + ex.Message + " (nuovo tentativo al prossimo giro)"); }
                // Waits the shorter of the poll interval and the time left. Example: PollSeconds 5
                // with 2.3 s left gives 2300 ms, so the loop wakes right at sendAt.
                double poll = opt.PollSeconds * 1000d;
                var wait = sendAt - DateTime.Now;
                var delay = Math.Min(poll, wait.TotalMilliseconds);
                if (delay > 0) await Task.Delay(TimeSpan.FromMilliseconds(delay), ct);
            }
            _log.Write("Ora di invio raggiunta: firma e invio delle offerte");

            // Every t+ value and signing time in later log lines is measured from here.
            var stopwatch = Stopwatch.StartNew();   // il cronometro parte con l'invio delle offerte
            // Only market orders need a fresh book at send time. Limit-only runs keep the book
            // from the last successful read.
            if (results.Any(r => r.Order.IsMarket))
            {
                book = (await CalderaApi.GetBookAsync(_caldera.Main, ct)).ToDictionary(b => b.Product);   // serve per il riferimento
                foreach (var product in products)
                    _log.Write($"Book {product}: {BookText(book.GetValueOrDefault(product))} (letto in {stopwatch.ElapsedMilliseconds} ms)");
            }

            // Prima gli acquisti, poi le vendite; i market prima dei limiti
            var offers = results.OrderBy(r => r.Order.Type == 'A' ? 0 : 1)
                                .ThenBy(r => r.Order.Price.HasValue)
                                .ThenBy(r => r.Operator.Code)
                                .ThenBy(r => r.Order.Row)
                                .ToList();

            // Returns buys of other operators, in sending order, that could match the given order.
            // Buys of the same operator code are ignored.
            List<OfferResult> FindCrossingOffers(OfferResult reference) =>
                offers.Where(o => o.Order.Type == 'A' && o.Operator.Code != reference.Operator.Code && CouldCross(reference.Order, o.Order)).ToList();

            // Only sells with at least one such buy are held back. Every other offer is prepared
            // in the first pass.
            bool HasCrossingOffers(OfferResult offer) => offer.Order.Type == 'V' && FindCrossingOffers(offer).Count > 0;

            // Prices the offer from the current book, writes its XML under the operator's work
            // folder, signs it and starts the upload without awaiting it, so later offers are
            // signed while earlier uploads run. Any error except cancellation marks only this
            // offer ERRORE.
            async Task PrepareOfferAsync(OfferResult offer)
            {
                try
                {
                    // The book row may be null here. The reference price returned with the price
                    // is shown in the logs as the book reference.
                    var (price, reference) = Pricing.PriceFor(offer.Order, book.GetValueOrDefault(offer.Order.Product), delta);
                    offer.Price = price;
                    offer.Reference = reference;
                    if (offer.Order.Price.HasValue) offer.Note = Lang.T("prezzo limite indicato", "limit price given");
                    Directory.CreateDirectory(CompanyFolders.WorkDir(offer.Operator.Name));
                    // The file name carries the operator code and a millisecond timestamp.
                    offer.XmlFile = Path.Combine(CompanyFolders.WorkDir(offer.Operator.Name),
                        $"OFF_{offer.Operator.Code}_{DateTime.Now.ToString("yyMMddHHmmssfff")}.xml");
                    await File.WriteAllBytesAsync(offer.XmlFile,
                        CalderaXml.Offer(offer.Operator.Code, offer.Order.Type, offer.Order.Product, offer.Order.Quantity,
                                      offer.Price.Value, DateTime.Today), ct);
                    // A dry run stops after writing the XML, and its status SIMULATA counts as
                    // success in the summary.
                    if (opt.DryRun) offer.Status = "SIMULATA";   // nessuna firma, nessun invio
                    else
                    {
                        long signStart = stopwatch.ElapsedMilliseconds;
                        offer.Payload = _signer.SignFile(offer.XmlFile);
                        long signEnd = stopwatch.ElapsedMilliseconds;
                        // CheckSellPathAsync searches CALDERA activity from 3 s before this
                        // moment.
                        offer.SentAt = DateTime.Now;
                        // The task is stored and awaited only in the outcome loop below.
                        offer.UploadTask = CalderaApi.UploadSignedAsync(offer.Session,
                            Path.GetFileName(offer.XmlFile) + ".p7m", offer.Payload, null, ct);
                        offer.Status = "IN INVIO";
                        offer.Note = $"firma in {signEnd - signStart} ms";
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    offer.Status = "ERRORE";
                    offer.Note = ex.Message;
                }
                _log.WriteFor(offer.Operator.Name,
                    $"  {DescribeOffer(offer)} -> {(offer.Status == "IN INVIO" ? "firmata, invio in corso" : offer.Status)}, t+" +
                    $"{stopwatch.Elapsed.TotalSeconds.ToString("0.000", ItNumber.Culture)} s  {offer.Note}");
            }

            // Buys and sells without crossing buys go first, in sorted order. Held sells follow,
            // each one after the buys that could cross it.
            var crossSells = offers.Where(HasCrossingOffers).ToList();
            foreach (var offer in offers.Except(crossSells))
                await PrepareOfferAsync(offer);

            // Una vendita che incrocerebbe acquisti di altri operatori parte solo a via libera
            foreach (var sell in crossSells)
            {
                // Only buys whose upload actually started need clearing. If none did, or in a dry
                // run, the sell is prepared at once.
                var sent = FindCrossingOffers(sell).Where(o => o.Status == "IN INVIO").ToList();
                if (!opt.DryRun && sent.Count > 0)
                {
                    _log.WriteFor(sell.Operator.Name,
                        $"  {sell.Operator.Name}: vendita {sell.Order.Product} in attesa degli acquisti già inviati di " +
                        $"{string.Join(", ", sent.Select(o => o.Operator.Name).Distinct())} (via libera atteso al massimo 3 s)");
                    // The check runs at least once, then every 250 ms until it clears or 3 s pass.
                    // A failed check counts as blocked, with its message as the reason.
                    var deadline = DateTime.Now.AddSeconds(3);
                    (bool Free, string Reason, BookRow? Book) check = (false, "", null);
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
                        // A held sell is never written, signed or sent. continue skips
                        // PrepareOfferAsync.
                        sell.Status = "TRATTENUTA";
                        sell.Note = Lang.T("Vendita non inviata: " + check.Reason + " (incrocerebbe acquisti di società proprie, ORD088)", "Sell not sent: " + check.Reason + " (it would cross buys of own companies, ORD088)");
                        _log.WriteFor(sell.Operator.Name,
                            $"  {DescribeOffer(sell)} -> non inviata, t+{stopwatch.Elapsed.TotalSeconds.ToString("0.000", ItNumber.Culture)} s  {sell.Note}");
                        continue;
                    }
                    // The row read during the check replaces the book entry, so the sell is priced
                    // from the book that cleared it.
                    if (check.Book is not null) book[sell.Order.Product] = check.Book;
                    _log.WriteFor(sell.Operator.Name,
                        $"  {sell.Operator.Name}: vendita {sell.Order.Product} via libera a t+" +
                        $"{stopwatch.Elapsed.TotalSeconds.ToString("0.000", ItNumber.Culture)} s, book {BookText(book.GetValueOrDefault(sell.Order.Product))}");
                }
                await PrepareOfferAsync(sell);
            }

            // Esito degli invii: un file non inviato si ritenta una volta
            foreach (var offer in results.Where(r => r.Status == "IN INVIO"))
            {
                // Awaited in the original order of the lines, not in sending order.
                var upload = await offer.UploadTask;
                // One retry reuses the same payload, under the file name reported by the first
                // attempt.
                if (upload.NotSent)
                {
                    _log.WriteFor(offer.Operator.Name, $"  {offer.Operator.Name}: {upload.Esito} - file non ricevuto da CALDERA, nuovo invio");
                    upload = await CalderaApi.UploadSignedAsync(offer.Session, upload.FileName, offer.Payload, null, ct);
                    if (upload.NotSent)
                    {
                        // A second failure gives ERRORE with CALDERA's outcome text, and the offer
                        // gets no pending outcome.
                        offer.Status = "ERRORE";
                        offer.Note = upload.Esito;
                        continue;
                    }
                }
                offer.Status = "INVIATA";
                offer.Note = offer.Order.Price.HasValue ? Lang.T("prezzo limite indicato", "limit price given") : "";
                // An upload that is not confirmed still counts as INVIATA, and the outcome text is
                // appended to the note.
                if (!upload.Confirmed)
                    offer.Note = string.Join("; ", new[] { offer.Note, upload.Esito }.Where(t => t.Length > 0));
                // The message id and file name are what the GME wait uses to match a response.
                offer.PendingOutcome = new PendingResult(upload.MessageId, upload.FileName);
                _log.WriteFor(offer.Operator.Name,
                    $"  {DescribeOffer(offer)} -> caricata come {upload.FileName}, messaggio " +
                    $"{(upload.MessageId.Length > 0 ? upload.MessageId : "n.d.")}, t+" +
                    $"{stopwatch.Elapsed.TotalSeconds.ToString("0.000", ItNumber.Culture)} s  {offer.Note}");
            }

            if (!opt.DryRun)
            {
                // The orders file is archived whenever a real run gets this far, whatever the
                // individual outcomes.
                ArchiveOrdersFile(opt.OrdersFile, nameFor);
                // Responses are awaited per operator on the session of the group's first offer.
                // The numeric limits differ between shared and per-offer sessions.
                foreach (var group in results.Where(r => r.Status == "INVIATA").GroupBy(r => r.Operator.Code))
                {
                    var pending = group.Select(r => r.PendingOutcome).ToList();
                    await GmeResults.WaitAsync(group.First().Session, pending, _log,
                        opt.ReuseSessions ? 10 : 6, opt.ReuseSessions ? 600 : 1000, 25, ct);
                    foreach (var r in group)
                    {
                        var response = r.PendingOutcome.Response;
                        // A null response means the wait ended without one for this message.
                        if (response is null)
                        {
                            r.Status = "SENZA ESITO";
                            r.Note = string.Join("; ", new[] { r.Note, Lang.T("nessuna risposta dal GME", "no response from GME") }.Where(t => t.Length > 0));
                        }
                        else if (response.Accepted)
                        {
                            r.Status = "ACCETTATA";
                            // The accepted offer's GME reference is kept as OfferId.
                            r.OfferId = response.RefId;
                        }
                        else
                        {
                            r.Status = "RIFIUTATA";
                            r.Note = (response.Reason + " " + response.ReasonText).Trim();
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any error except cancellation ends the try here and still reaches the summary and
            // mail. Cancellation skips both after the finally has disposed the sessions.
            _log.Write("ERRORE: " + ex.Message);
            runError = ex.Message;
        }
        finally { foreach (var session in sessions) session.Dispose(); }

        _log.Write("=== Esito delle offerte ===");
        // Line(true) is the mail form, and Line(false) is the form written to each operator's log.
        var lines = results.Select(r => r.Line(true)).ToList();
        foreach (var r in results)
            _log.WriteFor(r.Operator.Name, "  " + r.Line(false));
        var finalStatus = opt.DryRun ? "SIMULATA" : "ACCETTATA";
        // Success needs every line at SIMULATA in a dry run or ACCEPTED otherwise. Example: 3
        // lines with 2 accepted and 1 RIFIUTATA give ok false and the subject "ATTENZIONE: 2/3".
        // An empty batch is never ok.
        int accepted = results.Count(r => r.Status == finalStatus);
        bool ok = runError is null && results.Count > 0 && accepted == results.Count;
        // Returns the same ok without mailing. A dry run never mails, even without --no-mail.
        if (opt.NoMail || opt.DryRun)
        {
            _log.Write("Mail non inviata (" + (opt.DryRun ? "simulazione, nessuna offerta inviata" : "opzione --no-mail") + ")");
            return (ok, results);
        }

        // Lang.T chooses between the Italian and English text.
        var subject = Lang.T(
            $"[CALDERA] Invio offerte del {DateTime.Now.ToString("dd/MM/yyyy")}: " +
            (ok ? $"OK {accepted}/{results.Count} accettate"
                : $"ATTENZIONE: {accepted}/{results.Count} accettate"),
            $"[CALDERA] Offers sent on {DateTime.Now.ToString("dd/MM/yyyy")}: " +
            (ok ? $"OK {accepted}/{results.Count} accepted"
                : $"WARNING: {accepted}/{results.Count} accepted"));
        var body = new List<string>
        {
            Lang.T($"Invio offerte del {DateTime.Now.ToString("dd/MM/yyyy")} ({opt.Description ?? "ordini programmati"}):",
                   $"Offers sent on {DateTime.Now.ToString("dd/MM/yyyy")} ({opt.Description ?? "scheduled orders"}):"),
            ""
        };
        body.AddRange(lines);
        // A blank line separates the run error from the per-offer lines.
        if (runError is not null)
            body.AddRange(["", Lang.T("ERRORE: " + runError, "ERROR: " + runError)]);
        body.AddRange([
            "",
            Lang.T($"Ordini a prezzo di mercato, delta in EUR/MWh (acquisto = miglior vendita + {ItNumber.Format(delta)}; vendita = miglior acquisto - {ItNumber.Format(delta)}).",
                   $"Market-price orders, delta in EUR/MWh (buy = best ask + {ItNumber.Format(delta)}; sell = best bid - {ItNumber.Format(delta)})."),
            Lang.T("Log in allegato.", "Log attached.")]);
        // The mail settings come from a fresh config read, and the current log file is attached.
        // The mail result is only logged and does not change ok.
        var mailResult = await Mailer.SendAsync(ConfigStore.Load().Mail, subject, string.Join("\r\n", body), [_log.CurrentFile], ct);
        _log.Write("Mail: " + mailResult);
        return (ok, results);
    }

    /// <summary>Archivia il file degli ordini nelle cartelle degli operatori.</summary>
    private void ArchiveOrdersFile(string? path, Func<string, string> nameFor)
    {
        // No path or a missing file archives nothing.
        if (path == null || !File.Exists(path)) return;
        var archiveName = $"{Path.GetFileNameWithoutExtension(path)}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}";
        // Each archived copy is logged under the name of the folder it landed in.
        foreach (var archived in CompanyFolders.ArchiveOrders(path, archiveName, nameFor))
            _log.WriteFor(Path.GetFileName(Path.GetDirectoryName(archived))!, "Ordini archiviati in " + archived);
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
        // Only own buys priced at or above the sell price block it. Example: sell at 100 with own
        // buys at 99 and 101 is blocked by 101 alone, and is free if the book bid is above 101
        // (say 102) with bid quantity at least the sell quantity. A missing book row or bid means
        // blocked, and a missing bid quantity counts as 0.
        var blocking = ownBuys.Where(o => o.Price >= sellPrice).ToList();
        if (blocking.Count == 0) return true;
        return book?.BidPrice is decimal b && b > blocking.Max(o => o.Price) && book.BidQty.GetValueOrDefault() >= sellQty;
    }

    /// <summary>Controlla se gli acquisti già inviati lasciano libero il prezzo della vendita.</summary>
    private async Task<(bool Free, string Reason, BookRow? Book)> CheckSellPathAsync(
        OfferResult offer, List<OfferResult> sentBuys, decimal priceDelta, CancellationToken cancellation)
    {
        // While any of these uploads is still running, the answer is blocked and the book is not
        // read.
        if (sentBuys.Any(o => o.UploadTask is { IsCompleted: false }))
            return (false, "acquisti propri ancora in caricamento", null);
        var bookRow = (await CalderaApi.GetBookAsync(_caldera.Main, cancellation)).FirstOrDefault(b => b.Product == offer.Order.Product);
        // Priced the same way as PrepareOfferAsync will price the sell, but from this fresh row.
        decimal sellPrice = Pricing.PriceFor(offer.Order, bookRow, priceDelta).Limit;
        var ownBuys = new List<(decimal Price, decimal Qty)>();
        foreach (var other in sentBuys)
        {
            // Activity is taken from 3 s before the buy was sent, or from 3 s ago if SentAt is
            // missing.
            var since = (other.SentAt ?? DateTime.Now).AddSeconds(-3);
            var activity = (await CalderaApi.GetDailyActivityAsync(other.Session, other.Operator, DateTime.Today, cancellation))
                .Where(a => a.Product == other.Order.Product && a.Side == 'A' && a.When >= since).ToList();
            var ordered = activity.Where(a => a.Operation.Equals("inserita", StringComparison.OrdinalIgnoreCase)).Sum(a => a.Qty.GetValueOrDefault());
            // No inserted quantity yet means CALDERA does not show the buy, so the path cannot be
            // judged and counts as blocked.
            if (ordered == 0m)
                return (false, "acquisto di " + other.Operator.Name + " non ancora registrato nell'attività di CALDERA", bookRow);
            var traded = activity.Where(a => a.IsMatch).Sum(a => a.Qty.GetValueOrDefault());
            var closed = activity.Any(a => a.Operation.StartsWith("revocata", StringComparison.OrdinalIgnoreCase) ||
                                           a.Operation.StartsWith("cancellata", StringComparison.OrdinalIgnoreCase));
            // A buy that is fully matched, revoked or cancelled no longer stands in the sell's
            // way.
            if (traded >= ordered || closed) continue;   // acquisto già eseguito o ritirato
            var openOrders = await CalderaApi.GetOpenOrdersAsync(other.Session, other.Operator, cancellation);
            // Only this operator's priced open buys on the same product are added. Unpriced orders
            // are left out.
            ownBuys.AddRange(openOrders.Where(o => o.Product == other.Order.Product && o.Side == 'A' && o.PriceValue.HasValue)
                                       .Select(o => (o.PriceValue!.Value, o.Qty.GetValueOrDefault())));
        }
        return SellPathFree(sellPrice, offer.Order.Quantity, bookRow, ownBuys)
            ? (true, "", bookRow)
            : (false, "acquisti propri aperti a " + string.Join(", ", ownBuys.Select(o => ItNumber.Format(o.Price))) + ", pari o sopra il prezzo di vendita " + ItNumber.Format(sellPrice), bookRow);
    }

    /// <summary>
    /// Reads as bid quantity x price / ask price x quantity, with "n.d." for any missing value.
    /// </summary>
    private static string BookText(BookRow? b) => b is null
        ? "prodotto non presente nel book"
        : $"bid {FormatPrice(b.BidQty)} x {FormatPrice(b.BidPrice)} / ask {FormatPrice(b.AskPrice)} x {FormatPrice(b.AskQty)}";

    private static string DescribeOffer(OfferResult r) =>
        $"{r.Operator.Name} {(r.Order.Type == 'A' ? "acquisto" : "vendita")} {r.Order.Product}" +
        $": {ItNumber.Format(r.Order.Quantity)} MW a {FormatPrice(r.Price)} (rif. book {FormatPrice(r.Reference)})";

    /// <summary>
    /// Used for every optional price, so a null shows as "n.d." instead of an empty value.
    /// </summary>
    internal static string FormatPrice(decimal? value) => value is decimal v ? ItNumber.Format(v) : "n.d.";
}
