/*
 * Runs autorizza, invia, modifica and revoca through Core in-process against a CalderaStandIn
 * built from this file's Seed. InProcess.Start points TestHome.Root at that instance, adds the
 * price delta, PSV range, wait and optional SMTP settings, and inserts a card whose HOME is
 * TestHome.Home. Each test then connects a CalderaClient, opens a SignerHost and drives
 * AuthorizationService, OfferSender, PsvCloser, OfferChanges or GmeResults. Results are checked
 * through CalderaApi's grids, the SmtpSink's messages, the log lines and the archive folders. All
 * tests share TestHome.Root through the "TestHome" collection, so each one rewrites its
 * configuration through Start before connecting.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using DaldaRia.Core;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Config;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Operations;
using DaldaRia.Core.Orders;
using DaldaRia.Core.SmartCard;

namespace DaldaRia.Tests;

/// <summary>TestHome.Root pointed at a new CALDERA stand-in, with a new card, for Core in-process.</summary>
internal static class InProcess
{
    /// <summary>
    /// The type initializer loads the native card library from the test output folder once, before
    /// any Start call brings up signing in this process.
    /// </summary>
    static InProcess() => NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "bit4xpki.dll"));

    /// <summary>authorised: this market session's authorisation already recorded in config.json.</summary>
    public static CalderaStandIn Start(string seed, SmtpSink? mail = null, bool authorised = true)
    {
        var caldera = new CalderaStandIn(seed);
        // The raw fragment starts with a comma, so its keys are appended to the configuration
        // Configure writes. mail?.ConfigJson adds the SMTP keys, or nothing when mail is null.
        // With authorised, auth_sessione holds the current market session, so no new authorisation
        // is needed.
        caldera.Configure(TestHome.Root, ""","delta_prezzo":"0.1","range_psv":"0.5","attesa_chiusura_s":1""" + mail?.ConfigJson
            + (authorised ? $""","auth_sessione":"{Schedule.MarketSession(DateTime.Now)}" """ : ""));
        // The card lives in this process's HOME, which is why CardPinTests can unprotect a PIN
        // written by InsertCard.
        Harness.InsertCard(TestHome.Root, TestHome.Home);
        return caldera;
    }
}

/// <summary>autorizza, invia, modifica, revoca: what the commands call after the licence check,
/// in-process against the CALDERA stand-in and an SMTP sink.</summary>
[Collection("TestHome")]
public class CalderaSendTests
{
    /// <summary>
    /// Closed's trading window in Seed ends yesterday at 17:30, so sends on it are refused.
    /// </summary>
    const string Mgp = CalderaReadTests.Mgp, We = CalderaReadTests.We, Closed = "MGP-2030-01-02";

    // MGP book: ask 31,2 (10) then 31,6 (5), bid 30,9; WE bid 40,5 (5). Today's 17:30:00 trade: PSV 31,4.
    // OP1 rests 1001 and 1002 since yesterday. The last login: LASTLOGIN, an authorisation days before.
    static readonly string Seed = """
    {
      "user":"Mario Rossi",
      "operators":[{"code":"OP1","name":"Alfa Gas S.p.A.","guarantee":1000000},
                   {"code":"OP2","name":"Beta Energia S.r.l.","guarantee":1000000}],
      "lastLogin":"LASTLOGIN",
      "authorizations":[{"time":"{today-3}T08:00:00"}],
      "products":[{"name":"MGP-2030-01-03","controlPrice":35}, {"name":"WE-2030-01","controlPrice":33},
                    {"name":"MGP-2030-01-02","tradingStart":"{today-2}T09:00:00","tradingEnd":"{today-1}T17:30:00"}],
      "offers":[
        {"operator":"ENI","product":"MGP-2030-01-03","side":"V","quantity":10,"price":31.2},
        {"operator":"ENI","product":"MGP-2030-01-03","side":"V","quantity":5,"price":31.6},
        {"operator":"EDISON","product":"MGP-2030-01-03","side":"A","quantity":8,"price":30.9},
        {"operator":"EDISON","product":"WE-2030-01","side":"A","quantity":5,"price":40.5},
        {"operator":"OP1","product":"MGP-2030-01-03","side":"A","quantity":2,"price":29,"time":"{today-1}T12:00:00","id":1001},
        {"operator":"OP1","product":"MGP-2030-01-03","side":"A","quantity":3,"price":28.5,"time":"{today-1}T12:00:00","id":1002}],
      "trades":[{"product":"MGP-2030-01-03","quantity":4,"price":31.4,"time":"{today}T17:30:00"}]
    }
    """.Replace("LASTLOGIN", DateTime.Now.AddHours(-6).AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:00", CultureInfo.InvariantCulture));

    /// <summary>
    /// Opens, or reuses, the operator's session before reading its open orders.
    /// </summary>
    static async Task<List<OpenOrder>> OpenOrders(CalderaClient client, string code) =>
        await CalderaApi.GetOpenOrdersAsync(await client.SessionForAsync(code), client.Operator(code));

    static async Task<List<CalderaMessage>> Messages(CalderaClient client, string code) =>
        await CalderaApi.GetMessagesAsync(await client.SessionForAsync(code), DateTime.Today);

    /// <summary>
    /// The GUID in the name keeps files from different tests apart. The invia test later looks up
    /// archives by this name without its extension.
    /// </summary>
    static string OrdersFile(params string[] lines)
    {
        var file = Path.Combine(AppPaths.Orders, $"ordini_{Guid.NewGuid():N}.csv");
        // A fresh data root may have no orders folder yet; the call does nothing if it exists.
        Directory.CreateDirectory(AppPaths.Orders);
        File.WriteAllLines(file, [OrderFile.Header, .. lines]);
        return file;
    }

    [Fact]
    public async Task Autorizza_OncePerMarketSession_ThenAlreadyDone_WithForceSendsAgain()
    {
        // authorised: false leaves auth_sessione unset, so EnsureAsync has to decide from the
        // server's rows.
        using var caldera = InProcess.Start(Seed, authorised: false);
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        using var signer = new SignerHost();
        var log = new FileLog("caldera_auth");
        // Seed holds one authorisation row, dated three days ago.
        async Task<int> Rows() => (await CalderaApi.GetAuthRowsAsync(client.Main)).Count;

        // The seed's authorisation predates the last login: a new one is signed, uploaded and listed.
        Assert.Equal(AuthOutcome.Authorized, (await AuthorizationService.EnsureAsync(client, signer, log)).Outcome);
        // The new row makes 2, and config.json now records the current market session.
        Assert.Equal((2, Schedule.MarketSession(DateTime.Now)), (await Rows(), ConfigStore.Load().AuthSession));

        // Same market session, already in config.json: nothing is uploaded.
        var (again, detail) = await AuthorizationService.EnsureAsync(client, signer, log);
        Assert.Equal(AuthOutcome.AlreadyAuthorized, again);
        // Expects the session date of the moment six hours back, the same shift Seed's LASTLOGIN
        // uses.
        Assert.StartsWith("Utente già abilitato per la sessione di mercato del " + DateTime.Now.AddHours(-6).ToString("dd/MM/yyyy"), detail[0]);
        // Not recorded on this PC: GME's row since the last login says it is done, nothing sent.
        ConfigStore.Update(c => c.AuthSession = null);
        Assert.Equal(AuthOutcome.AlreadyRegistered, (await AuthorizationService.EnsureAsync(client, signer, log)).Outcome);
        Assert.Equal(2, await Rows());

        // force signs and uploads even though the session is already authorised, so the count
        // becomes 3.
        Assert.Equal(AuthOutcome.Authorized, (await AuthorizationService.EnsureAsync(client, signer, log, force: true)).Outcome);
        Assert.Equal(3, await Rows());
    }

    [Fact]
    public async Task Invia_SendsMarketAndLimitAtTheTime_ArchivesAndMails_FollowClosesInPsvRange_RecordsBook()
    {
        using var mail = new SmtpSink();
        using var caldera = InProcess.Start(Seed, mail);
        var file = OrdersFile($"Alfa Gas S.p.A.;{Mgp};A;12;", $"OP2;{We};V;3;40");
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        using var signer = new SignerHost();
        var log = new FileLog("caldera_offers");
        // Time of day rounded up to the next whole second, plus 3 s. For example, 10:15:07,4 gives
        // 10:15:11, and SendAt becomes 10:15:16. The recording thus runs before the send.
        var bookAt = TimeSpan.FromSeconds(Math.Ceiling((DateTime.Now - DateTime.Today).TotalSeconds) + 3);

        // As InviaAsync: the 17:30 book recorded while the send waits, then the matches followed.
        var book = Book1730.RecordAsync(client.Main, DateTime.Today, bookAt, log.Write);
        var (ok, results) = await new OfferSender(client, signer, log).RunAsync(OrderFile.Read(file),
            new OfferRunOptions { OrdersFile = file, SendAt = bookAt.Add(TimeSpan.FromSeconds(5)), Description = "prova" });
        // The closer follows the results until 45 seconds from now, so the test cannot wait
        // forever on matches.
        await Task.WhenAll(book, new PsvCloser(client, signer, log).FollowAsync(results, true, DateTime.Now.AddSeconds(45), false));

        // The market buy at the ask 31,2 + delta 0,1, the limit sell at 40: both accepted with their ids.
        Assert.True(ok);
        // The market buy is priced at ask 31,2 + delta 0,1 = 31,3, with 31,2 kept as its
        // reference. The limit sell keeps its own 40 and has no reference.
        Assert.Equal([("ACCETTATA", (decimal?)31.3m, (decimal?)31.2m), ("ACCETTATA", 40m, null)], results.Select(r => (r.Status, r.Price, r.Reference)));
        var buy = results[0];
        // 10 matched at ENI's 31,2; the 2 left open modified to PSV 31,4 + range 0,5 and matched at ENI's 31,6.
        var act = await CalderaApi.GetDailyActivityAsync(await client.SessionForAsync("OP1"), client.Operator("OP1"), DateTime.Today);
        // 31,9 = PSV 31,4 + range 0,5. The 2 MW left open then match the next ask, 31,6.
        Assert.Equal([("inserita", 12m, 31.3m), ("abbinata", 10m, 31.2m), ("modificata", 2m, 31.9m), ("abbinata", 2m, 31.6m)],
            act.Where(a => a.OfferId == buy.OfferId).Select(a => (a.Operation, a.Qty!.Value, a.PriceValue!.Value)));
        // OP2's 3 MW sell at 40 met the WE bid at 40,5, so nothing of OP2 stays open.
        Assert.Empty(await OpenOrders(client, "OP2"));

        var day = DateTime.Now.ToString("dd/MM/yyyy");
        // One summary mail; 2/2 counts the accepted lines out of those sent.
        var outcome = Assert.Single(mail.Messages, m => m.Subject == $"[CALDERA] Invio offerte del {day}: OK 2/2 accettate");
        Assert.Contains($"Alfa Gas S.p.A.: ACQUISTO {Mgp} 12 MW a 31,3 (rif. book 31,2) -> ACCETTATA - OfferId {buy.OfferId}", outcome.TextBody!);
        // One mail per match, in match order. The second MGP fill comes last because it follows
        // the closer's modification.
        Assert.Equal([$"[CALDERA] Abbinamento - Alfa Gas S.p.A. ACQUISTO {Mgp} 10 MW, prezzo medio 31,2",
                      $"[CALDERA] Abbinamento - Beta Energia S.r.l. VENDITA {We} 3 MW, prezzo medio 40,5",
                      $"[CALDERA] Abbinamento - Alfa Gas S.p.A. ACQUISTO {Mgp} 2 MW, prezzo medio 31,6"],
            mail.Messages.Select(m => m.Subject).Where(s => s.Contains("Abbinamento")));
        Assert.Contains(mail.Messages, m => m.Subject == $"[CALDERA] Chiusura nel range PSV del {day}: OK");

        // The orders file, archived line by line in each company's folder.
        Assert.False(File.Exists(file));
        // The archive name is the orders file's name plus a suffix, and line [1] is the first line
        // after the header. Each company's line is kept exactly as written, including OP2 given by
        // code.
        string Archived(string company) => File.ReadAllText(Assert.Single(
            Directory.GetFiles(CompanyFolders.ArchiveDir(company), Path.GetFileNameWithoutExtension(file) + "_*.txt")));
        Assert.Equal(["Alfa Gas S.p.A.;MGP-2030-01-03;A;12;", "OP2;WE-2030-01;V;3;40"],
            new[] { "Alfa Gas S.p.A.", "Beta Energia S.r.l." }.Select(c => Archived(c).Split('\n')[1].Trim()));

        // The book as it stood before the send (read within the second, or the next on a slow machine).
        var recorded = Book1730.Read(DateTime.Today, Mgp, bookAt) ?? Book1730.Read(DateTime.Today, Mgp, bookAt.Add(TimeSpan.FromSeconds(1)));
        // The bid and ask from before the send, untouched by the 31,3 buy.
        Assert.Equal(((decimal?)30.9m, (decimal?)31.2m), (recorded?.Buy, recorded?.Sell));
    }

    [Fact]
    public async Task Modifica_Accepted_NewPriceAndQuantityInOpenOrders()
    {
        using var mail = new SmtpSink();
        using var caldera = InProcess.Start(Seed, mail);
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        using var signer = new SignerHost();

        // 1001 goes from 2 @ 29 to 4 @ 29,5.
        Assert.True(await new OfferChanges(client, signer).ModifyAsync("OP1", "1001", Mgp, 'A', 4, 29.5m));
        var offer = Assert.Single(await OpenOrders(client, "OP1"), o => o.OfferId == "1001");
        Assert.Equal(((decimal?)4, (decimal?)29.5m), (offer.Qty, offer.PriceValue));
        // With mail configured, the change sends exactly one mail.
        var subject = Assert.Single(mail.Messages).Subject!;
        Assert.True(subject.StartsWith("[CALDERA] 1001 ") && subject.EndsWith(" - OK"), subject);
    }

    [Fact]
    public async Task Revoca_TwoOffers_BothAcceptedAndGone()
    {
        using var caldera = InProcess.Start(Seed);
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        using var signer = new SignerHost();

        // noMail: true, so Start is called without a sink.
        Assert.True(await new OfferChanges(client, signer).RevokeAsync("OP1", ["1001", "1002"], noMail: true));
        Assert.Empty(await OpenOrders(client, "OP1"));

        // A file sent again under the same name: each send's result is followed by its own message id.
        var session = await client.SessionForAsync("OP1");
        var xml = Path.Combine(TestHome.NewFolder(), "REV_OP1_1001.xml");
        File.WriteAllBytes(xml, CalderaXml.Revoke("OP1", "1001"));
        var p7m = signer.SignFile(xml);
        // 1001 was revoked above, so this upload and the repeat under the same name are both
        // refused.
        var first = await CalderaApi.UploadSignedAsync(session, "REV_OP1_1001.xml.p7m", p7m);
        await CalderaApi.UploadSignedAsync(session, first.FileName, p7m);
        // Built from the first upload. The check is that WaitAsync keeps this MessageId rather
        // than taking the later message with the same file name.
        var pending = new PendingResult(first.MessageId, first.FileName);
        await GmeResults.WaitAsync(session, [pending], new FileLog("caldera_revoke"));
        Assert.Equal((first.MessageId, false), (pending.MessageId, pending.Response!.Accepted));
    }

    [Fact]
    public async Task Invia_CrossingLinesOfOneOperatorNamedTwoWays_StopTheWholeSend()
    {
        using var caldera = InProcess.Start(Seed);
        // "Alfa Gas S.p.A." and "OP1" name the same operator, and its buy at 31 is at or above its
        // sell at 30.
        var file = OrdersFile($"Alfa Gas S.p.A.;{Mgp};A;5;31", $"OP1;{Mgp};V;5;30", $"OP2;{We};V;1;44");
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        using var signer = new SignerHost();
        var log = new FileLog("caldera_offers");
        var lines = new List<string>();
        // Collects every log line so the ORD088 reason can be found below.
        log.LineWritten += lines.Add;

        var (ok, results) = await new OfferSender(client, signer, log).RunAsync(OrderFile.Read(file),
            new OfferRunOptions { OrdersFile = file, NoMail = true });
        // A crossing pair stops the whole send: no results, the orders file stays in place, and no
        // message is uploaded for either operator.
        Assert.False(ok);
        Assert.Empty(results);
        Assert.Contains(lines, l => l.Contains("ORD088") && l.Contains($"Alfa Gas S.p.A.: {Mgp}, Buy 31 vs sell 30"));
        Assert.True(File.Exists(file));
        Assert.Empty(await Messages(client, "OP1"));
        Assert.Empty(await Messages(client, "OP2"));
    }

    [Fact]
    public async Task Invia_SellCrossingAnotherOperatorsOpenBuyIsHeld_OfferOnClosedProductRefusedWithReason()
    {
        using var caldera = InProcess.Start(Seed);
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        using var signer = new SignerHost();

        // Parse reads the lines in memory, so no orders file is written or archived here.
        var (ok, results) = await new OfferSender(client, signer, new FileLog("caldera_offers")).RunAsync(
            OrderFile.Parse([OrderFile.Header, $"OP1;{Mgp};A;5;31", $"OP2;{Mgp};V;3;30,5", $"OP1;{Closed};A;1;30"]),
            new OfferRunOptions { NoMail = true });

        // false because not every line was accepted.
        Assert.False(ok);
        var (buy, sell, closed) = (results[0], results[1], results[2]);
        // OP1's buy at 31 rests as the best bid (ask 31,2): OP2's sell at 30,5 would match it, so it is not sent.
        Assert.Equal(("ACCETTATA", true), (buy.Status, buy.OfferId.Length > 0));
        // Held before sending: the sell at 30,5 would meet OP1's resting bid at 31.
        Assert.Equal("TRATTENUTA", sell.Status);
        Assert.Contains("pari o sopra il prezzo di vendita 30,5", sell.Note);
        Assert.Contains("ORD088", sell.Note);
        Assert.Empty(await Messages(client, "OP2"));
        // Trading of the closed product ended yesterday: refused, GME's code and reason in the note.
        Assert.Equal(("RIFIUTATA", ""), (closed.Status, closed.OfferId));
        Assert.StartsWith($"OF110 Prodotto {Closed} non negoziabile", closed.Note);
    }
}
