/*
 * Sends offer revocations and modifications for one operator. Each request is built as XML in the
 * company work folder, signed into .p7m bytes and uploaded over the operator's session. The GME
 * response is then awaited through a PendingResult and logged, and unless suppressed the outcome
 * is e-mailed with the log file attached. RevokeAsync uploads one message per offer id and waits
 * on all of them in a single GmeResults.WaitAsync call, while ModifyAsync does the same for one
 * offer. Both methods use the injected client for operator lookup and sessions and the injected
 * signer for signing.
 */
using System.Diagnostics;
using DaldaRia.Core.Logging;

namespace DaldaRia.Core.Operations;

/// <summary>
/// Offer modifications and revocations: each request is written as XML, signed, uploaded,
/// the GME results are awaited and the outcome is logged and e-mailed.
/// </summary>
public sealed class OfferChanges(Caldera.CalderaClient client, SmartCard.SignerHost signer)
{
    private readonly Caldera.CalderaClient _client = client;
    private readonly SmartCard.SignerHost _signer = signer;

    /// <summary>Offer revocation of the listed offer ids.</summary>
    /// <param name="operatorCode">Operator code.</param>
    /// <param name="offerIds">GME offer ids to revoke - one REV message per element.</param>
    /// <param name="noMail">Skip the e-mail (only the console/file log).</param>
    /// <param name="onLog">Live log line callback.</param>
    public async Task<bool> RevokeAsync(string operatorCode, IReadOnlyList<string> offerIds,
        bool noMail = false, Action<string>? onLog = null, CancellationToken ct = default)
    {
        var log = new FileLog("caldera_revoke");
        // The callback is attached before the first Write, so the caller also receives the header
        // line.
        if (onLog is not null) log.LineWritten += onLog;
        // The operator is resolved outside the try block, so a lookup failure reaches the caller
        // directly and no mail is sent.
        var op = _client.Operator(operatorCode);
        log.SetCompanies(op.Name);
        var sw = Stopwatch.StartNew();
        log.Write($"== REVOKE OFFER ==== ids: {string.Join(", ", offerIds)}   -> {op.Name} ({op.Code}) ============================");
        var details = new List<string>();
        // Failures are counted in three places: per-id upload errors, missing or rejected
        // responses, and a fatal error. The method returns true only when none occurred.
        var failures = 0;
        try
        {
            // If getting the session fails, the outer catch counts one failure, while the mail
            // subject still uses the full offerIds.Count.
            var session = await _client.SessionForAsync(op.Code, ct);
            // One signed XML per offer id; the results of all of them are awaited together.
            var pendingByOfferId = new List<(string OfferId, PendingResult Pending)>();
            // With an empty list the loop and the wait are skipped, and the method returns true
            // with a subject of "OK 0 of 0".
            foreach (var offerId in offerIds)
            {
                try
                {
                    var dir = CompanyFolders.WorkDir(op.Name);
                    // Putting the offer id and a millisecond timestamp in the name keeps each
                    // revocation file distinct within one run.
                    var xmlFile = Path.Combine(dir, $"REV_{op.Code}_{offerId}_{DateTime.Now:yyMMddHHmmssfff}.xml");
                    Directory.CreateDirectory(dir);
                    await File.WriteAllBytesAsync(xmlFile, Caldera.CalderaXml.Revoke(op.Code, offerId), ct);
                    // Signing reads the file just written, so the write must finish first.
                    var p7m = _signer.SignFile(xmlFile);
                    var res = await Caldera.CalderaApi.UploadSignedAsync(session,
                        Path.GetFileName(xmlFile) + ".p7m", p7m, ct: ct);
                    // A NotSent result gets one retry under the FileName returned by the first
                    // upload. A second NotSent throws with Esito, and the per-id catch records it.
                    if (res.NotSent)
                    {
                        res = await Caldera.CalderaApi.UploadSignedAsync(session, res.FileName, p7m, ct: ct);
                        if (res.NotSent) throw new Caldera.CalderaException(res.Esito);
                    }
                    // An empty MessageId is shown as "not assigned", and an unconfirmed upload
                    // shows Esito. Either way the upload is still queued for result polling.
                    log.Write($"  {offerId}: REV sent (id {(res.MessageId.Length > 0 ? res.MessageId : "not assigned")}), {(res.Confirmed ? "OK" : res.Esito)}");
                    pendingByOfferId.Add((offerId, new PendingResult(res.MessageId, res.FileName)));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    var detail = Lang.T($"Offer {offerId}: {ex.Message}", $"Offer {offerId} - ERROR: {ex.Message}");
                    log.Write($"  {detail}");
                    details.Add($"  {detail}");
                    // A failed id never enters pendingByOfferId, so it is not counted a second
                    // time in the result loop.
                    failures++;
                }
            }
            // This captures the time taken to submit the uploads only, while sw keeps running
            // through the wait; the closing line reports both times.
            var submitted = sw.Elapsed;
            if (pendingByOfferId.Count > 0)
                await GmeResults.WaitAsync(session,
                    [.. pendingByOfferId.Select(p => p.Pending)],
                    log, 10, 600, 30, ct);
            foreach (var (offerId, pending) in pendingByOfferId)
            {
                // WaitAsync fills Response on the shared PendingResult objects, and null means no
                // answer arrived during the wait.
                var resp = pending.Response;
                string detail;
                if (resp is null) detail = Lang.T($"Offer {offerId}: NO response received from GME.", $"Offer {offerId}: NO RESPONSE FROM GME.");
                else if (!resp.Accepted) detail = Lang.T($"Offer {offerId}: REV NOT accepted ({resp.Reason}): {resp.ReasonText}", $"Offer {offerId}: REV NOT ACCEPTED ({resp.Reason}): {resp.ReasonText}");
                else detail = Lang.T($"Offer {offerId}: REV ACCEPTED.", $"Offer {offerId}: REV ACCEPTED.");
                // For example, with three ids where one upload throws, one is rejected and one is
                // accepted, failures ends at 2 and the method returns false.
                if (resp is null || !resp.Accepted) failures++;
                log.Write($"  {detail}");
                details.Add($"  {detail}");
            }
            log.Write($"-- cycle complete in {submitted.TotalSeconds:0}s (results {sw.Elapsed.TotalSeconds:0}s) --");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.Write($"  {ex.Message}");
            details.Add(Lang.T($"  Fatal error: {ex.Message}", $"  FATAL ERROR: {ex.Message}"));
            failures++;
        }
        // Mail is also sent after a fatal error, and its body lists whatever details were
        // collected before it.
        if (!noMail)
        {
            // The total counts every requested id, including any that were never uploaded.
            var total = offerIds.Count;
            var subject = Lang.T(
                $"[CALDERA] {DateTime.Now:dd/MM/yyyy HH:mm} - {op.Name}: {(failures == 0 ? $"OK {total} of {total} revoche accettate" : "revoca con errori")}",
                $"[CALDERA] {DateTime.Now:dd/MM/yyyy HH:mm} - {op.Name}: {(failures == 0 ? $"OK {total} of {total} CANCELLATIONS ACCEPTED" : "CANCELLATION WITH ERRORS")}");
            var body = new List<string>
            {
                Lang.T($"Revoca offerte - {DateTime.Now:dd/MM/yyyy HH:mm} - società {op.Name} ({op.Code}):",
                       $"OFFER CANCELLATION - {DateTime.Now:dd/MM/yyyy HH:mm} - COMPANY {op.Name} ({op.Code}):"),
                ""
            };
            body.AddRange(details);
            body.Add("");
            body.Add(Lang.T("Offer modification/cancellation, no personal data handled.", "OFFER MODIFICATION/CANCELLATION. NO PERSONAL DATA."));
            // The current log file is attached, and the mailer's result is then written to the
            // log.
            var emailed = await Notifications.Mailer.SendAsync(Config.ConfigStore.Load().Mail,
                subject, string.Join("\r\n", body), [log.CurrentFile], ct);
            log.Write($"  E-mail: {emailed}");
        }
        // True means every id was uploaded and accepted, with no fatal error.
        return failures == 0;
    }

    /// <summary>
    /// Offer modification: sends a new offer for the given id with the new quantity and price.
    /// </summary>
    /// <param name="operatorCode">Operator code.</param>
    /// <param name="offerId">GME offer id to modify.</param>
    /// <param name="product">Product code.</param>
    /// <param name="type">'A' for purchase, any other value for sale.</param>
    /// <param name="quantity">Quantity in MWh.</param>
    /// <param name="price">Price per MWh.</param>
    /// <param name="noMail">Skip the e-mail (only the console/file log).</param>
    /// <param name="onLog">Live log line callback.</param>
    public async Task<bool> ModifyAsync(string operatorCode, string offerId, string product, char type,
        decimal quantity, decimal price, bool noMail = false,
        Action<string>? onLog = null, CancellationToken ct = default)
    {
        var log = new FileLog("caldera_modify");
        if (onLog is not null) log.LineWritten += onLog;
        var op = _client.Operator(operatorCode);
        log.SetCompanies(op.Name);
        var sw = Stopwatch.StartNew();
        // A type of 'A' is logged as PURCH, and any other character as SALE.
        log.Write($"== MODIFY OFFER ==== id: {offerId}   {(type == 'A' ? "PURCH" : "SALE")} {product} {Caldera.ItNumber.Format(quantity)} MWh @ {Caldera.ItNumber.Format(price)} el/MWh   -> {op.Name} ({op.Code}) ============================");
        // Every path through the try and catch sets status and detail, except cancellation, which
        // escapes before the mail is sent.
        string status = "";
        string detail = "";
        try
        {
            var session = await _client.SessionForAsync(op.Code, ct);
            var dir = CompanyFolders.WorkDir(op.Name);
            // Unlike revocation files, the name carries no offer id, so the millisecond timestamp
            // alone keeps it distinct.
            var xmlFile = Path.Combine(dir, $"MOD_{op.Code}_{DateTime.Now:yyMMddHHmmssfff}.xml");
            Directory.CreateDirectory(dir);
            await File.WriteAllBytesAsync(xmlFile,
                Caldera.CalderaXml.Offer(op.Code, type, product, quantity, price, DateTime.Today, offerId), ct);
            var p7m = _signer.SignFile(xmlFile);
            var res = await Caldera.CalderaApi.UploadSignedAsync(session,
                Path.GetFileName(xmlFile) + ".p7m", p7m, ct: ct);
            // This uses the same single retry as revocation: resend under the returned FileName,
            // and throw if it is still NotSent.
            if (res.NotSent)
            {
                res = await Caldera.CalderaApi.UploadSignedAsync(session, res.FileName, p7m, ct: ct);
                if (res.NotSent) throw new Caldera.CalderaException(res.Esito);
            }
            log.Write($"  OFF sent (id {(res.MessageId.Length > 0 ? res.MessageId : "not assigned")}), {(res.Confirmed ? "OK" : res.Esito)}");
            var pending = new PendingResult(res.MessageId, res.FileName);
            // Only this one pending result is awaited, with the same wait arguments that
            // RevokeAsync uses.
            await GmeResults.WaitAsync(session, new[] { pending }, log, 10, 600, 30, ct);
            // Status becomes ERRORE when there is no response, OK when accepted, and NO when
            // rejected. An accepted response whose RefId differs from offerId is reported as an id
            // assigned by GME.
            var resp = pending.Response;
            (status, detail) = resp is null
                ? ("ERRORE", Lang.T("NO response received from GME.", "NO RESPONSE FROM GME."))
                : resp.Accepted
                    ? ("OK", Lang.T($"OFFER ACCEPTED - id {resp.RefId}{(resp.RefId == offerId ? "" : " (RENEW assigned by GME)")}.", $"OFFER ACCEPTED - id {resp.RefId}{(resp.RefId == offerId ? "" : " (RESET ASSIGNED BY GME)")}."))
                    : ("NO", Lang.T($"OFFER NOT accepted ({resp.Reason}): {resp.ReasonText}", $"OFFER NOT ACCEPTED ({resp.Reason}): {resp.ReasonText}"));
            log.Write(detail);
            log.Write($"-- cycle complete in {sw.Elapsed.TotalSeconds:0}s --");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            (status, detail) = ("ERRORE", Lang.T($"FATAL ERROR: {ex.Message}", $"FATAL ERROR: {ex.Message}"));
            // A fatal error still sets status and detail, so the mail subject and body can report
            // it.
            log.Write(detail);
        }
        if (!noMail)
        {
            // The body language is chosen through Lang.IsEnglish, and the subject maps status
            // through OfferResult.StatusEnglish for the English variant.
            var body = !Lang.IsEnglish
                ? string.Join("\r\n",
                    $"Time:     {DateTime.Now:dd/MM/yyyy HH:mm} - DaldaRia",
                    "",
                    $"Company:  {op.Name} ({op.Code})",
                    $"Request:  {offerId}",
                    $"  {(type == 'A' ? "PURCH" : "SALE")}   {product}   {Caldera.ItNumber.Format(quantity)} MWh   {Caldera.ItNumber.Format(price)}",
                    "",
                    $"  {detail}",
                    "",
                    "Offer modification/cancellation, no personal data handled.")
                : string.Join("\r\n",
                    $"TIME:     {DateTime.Now:dd/MM/yyyy HH:mm} - DaldaRia",
                    "",
                    $"COMPANY:  {op.Name} ({op.Code})",
                    $"Request:  {offerId}",
                    $"  {(type == 'A' ? "PURCHASE" : "SALE")}   {product}   {Caldera.ItNumber.Format(quantity)} MWh   {Caldera.ItNumber.Format(price)}",
                    "",
                    $"  {detail}",
                    "",
                    "OFFER MODIFICATION/CANCELLATION. NO PERSONAL DATA.");
            var emailed = await Notifications.Mailer.SendAsync(Config.ConfigStore.Load().Mail,
                Lang.T($"[CALDERA] {offerId} {DateTime.Now:dd/MM/yyyy HH:mm} - {status}", $"[CALDERA] {offerId} {DateTime.Now:dd/MM/yyyy HH:mm} - {OfferResult.StatusEnglish(status)}"),
                body, [log.CurrentFile], ct);
            log.Write($"  E-mail: {emailed}");
        }
        // The method returns true only when GME accepted the modification.
        return status == "OK";
    }
}
