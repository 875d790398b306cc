/*
 * Checks the reading side against a CalderaStandIn built from Seed. CalderaReadTests runs the
 * agent process for prova-login, prova-chiusura and confronta-psv through Run, which gives each
 * run its own data root and card folder. CalderaGridTests calls CalderaApi in-process through
 * InProcess.Start and TestHome.Root. Both classes share Seed and the product names, so every
 * price, quantity and guarantee in the asserts traces back to that JSON. Seed times written as
 * {today} or {today-1} follow the current day, while the 2025 trades have fixed dates.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Config;
using DaldaRia.Core.SmartCard;

namespace DaldaRia.Tests;

/// <summary>The reading commands (prova-login, prova-chiusura, confronta-psv) as agent processes
/// against the CALDERA stand-in, each with a data root and a card of its own.</summary>
public class CalderaReadTests
{
    /// <summary>
    /// CalderaGridTests and CalderaSendTests refer to these names, so they must keep matching the
    /// product names written in Seed.
    /// </summary>
    internal const string Mgp = "MGP-2030-01-03", We = "WE-2030-01";

    // MGP book: bid 30,9 (EDISON 8 + OP1 5), ask 31,2 (ENI 10; OP2 at 32). Today's 17:30:00 trades: 3 @ 30, 1 @ 34.
    // confronta-psv: MGP-2025-12-05 traded on Thu 04/12/2025, WE-2025-49 (06-07/12) on Fri 05/12/2025.
    internal const string Seed = """
    {
      "user":"Mario Rossi",
      "operators":[{"code":"OP1","name":"Alfa Gas S.p.A.","guarantee":100000},
                   {"code":"OP2","name":"Beta Energia S.r.l.","guarantee":50000}],
      "authorizations":[{"time":"{today}T07:45:00"}],
      "products":[{"name":"MGP-2030-01-03","controlPrice":35}, {"name":"WE-2030-01","controlPrice":33,"alpha":0.11}],
      "offers":[
        {"operator":"ENI","product":"MGP-2030-01-03","side":"V","quantity":10,"price":31.2},
        {"operator":"EDISON","product":"MGP-2030-01-03","side":"A","quantity":8,"price":30.9},
        {"operator":"OP1","product":"MGP-2030-01-03","side":"A","quantity":5,"price":30.9,"time":"{today}T09:00:00","id":1001},
        {"operator":"OP1","product":"WE-2030-01","side":"V","quantity":1,"price":40,"time":"{today}T09:05:00","id":1002},
        {"operator":"OP2","product":"MGP-2030-01-03","side":"V","quantity":4,"price":32,"time":"{today}T09:10:00","id":1003}],
      "trades":[
        {"product":"MGP-2030-01-03","quantity":3,"price":30,"time":"{today}T17:30:00","buyer":"OP2"},
        {"product":"MGP-2030-01-03","quantity":1,"price":34,"time":"{today}T17:30:00"},
        {"product":"MGP-2030-01-03","quantity":6,"price":29.5,"time":"{today-1}T17:30:00","seller":"OP1"},
        {"product":"MGP-2025-12-05","quantity":1,"price":99,"time":"2025-12-03T17:30:00"},
        {"product":"MGP-2025-12-05","quantity":5,"price":28,"time":"2025-12-04T17:20:00"},
        {"product":"MGP-2025-12-05","quantity":4,"price":30,"time":"2025-12-04T17:26:00"},
        {"product":"MGP-2025-12-05","quantity":6,"price":31,"time":"2025-12-04T17:29:30"},
        {"product":"MGP-2025-12-05","quantity":2,"price":32,"time":"2025-12-04T17:30:00"},
        {"product":"MGP-2025-12-05","quantity":3,"price":40,"time":"2025-12-04T17:31:00"},
        {"product":"WE-2025-49","quantity":2,"price":27,"time":"2025-12-05T17:10:00"},
        {"product":"WE-2025-49","quantity":10,"price":27.5,"time":"2025-12-05T17:30:01"}],
      "gasDays":[{"day":"2025-12-06","minSrg":26.1,"maxSrg":29.9}]
    }
    """;

    /// <summary>
    /// Each call builds its own CalderaStandIn and two fresh folders: home as the data root and
    /// card as the card's HOME. The optional prepare callback gets home and runs after
    /// configuration and card insertion, just before the agent process starts. A non-zero exit
    /// fails the test.
    /// </summary>
    private static (int Code, string Output) Run(Action<string>? prepare, params string[] args)
    {
        // Disposed when Run returns, which is after the agent process has finished with it.
        using var caldera = new CalderaStandIn(Seed);
        string home = TestHome.NewFolder(), card = TestHome.NewFolder();
        caldera.Configure(home);
        Harness.InsertCard(home, card);
        // The confronta-psv test uses this to write a recorded book file under home before the
        // agent reads it.
        prepare?.Invoke(home);
        var run = Harness.AgentWithCard(home, card, args);
        // The agent's output is the failure message, so a non-zero exit shows what the command
        // printed.
        Assert.True(run.Code == 0, run.Output);
        return run;
    }

    [Fact]
    public void ProvaLogin_PrintsCompaniesBookOpenOrdersActivityCapacityAndClock()
    {
        // No prepare step: the login report depends only on Seed.
        var output = Run(null, "prova-login").Output;
        Assert.Matches(@"Login OK in \d+ ms: Mario Rossi, societa': Alfa Gas S\.p\.A\., Beta Energia S\.r\.l\.", output);
        Assert.Contains("Book: 2 prodotti", output);
        // Today's activity: the inserts, and OP2's trade of today (OP1's of yesterday is another day).
        // Capacity: deposit - buy MW*24*max(price, control) - sell MW*24*days*(alpha*control + max(0, control - price)).
        Assert.Contains($"Alfa Gas S.p.A.: 2 aperte, 2 attivita', capienza {100000 - 5 * 24 * 35m - 48 * 0.11m * 33:0.00}", output);
        // OP2's sell of 4 MW on one day at 32: 0,104×35 + (35−32) = 6,64, and 4 × 24 × 6,64 =
        // 637,44, so capacity is 49362,56. Seed sets no alpha for MGP; 0,104 is the figure the
        // grid test reads back.
        Assert.Contains($"Beta Energia S.r.l.: 1 aperte, 2 attivita', capienza {50000 - 4 * 24 * (0.104m * 35 + 3):0.00}", output);
        // Group 2 is the whole-second part of the offset, so "0" means the PC and the server clock
        // agree to within one second, in either direction.
        var clock = Regex.Match(output, @"Orologio: PC (avanti|indietro) di (\d+)[.,]\d\d s");
        Assert.True(clock.Success && clock.Groups[2].Value == "0", output);
    }

    [Fact]
    public void ProvaChiusura_PlansEveryOpenOfferOnTodaysPsvAndTheBook()
    {
        // --range 0,5 puts the limits half a unit either side of the PSV.
        var output = Run(null, "prova-chiusura", "--range", "0,5").Output;
        // PSV (3 @ 30 + 1 @ 34) / 4 = 31: buy limit 31,5 above the ask 31,2; sell limit 30,5 below the bid 30,9,
        // where OP1's own buy stands; the WE product has no trade.
        Assert.Contains("Offerte aperte: 3; range PSV +/- 0,5", output);
        // 31 + 0,5 = 31,5 is at or above the best ask 31,2, so OP1's buy at 30,9 would be moved to
        // 31,5.
        Assert.Contains($"Alfa Gas S.p.A. ACQUISTO {Mgp} 5 MW a 30,9 (OfferId 1001): MODIFICHEREBBE a 31,5 - Book: miglior vendita 31,2 entro il range (PSV 31,", output);
        // 31 − 0,5 = 30,5 is below the best bid 30,9, but that bid includes OP1's 1001, an offer
        // of the user's own companies, so OP2's sell is left alone.
        Assert.Contains($"Beta Energia S.r.l. VENDITA {Mgp} 4 MW a 32 (OfferId 1003): nessuna modifica - Offerte di società dell'utente al miglior prezzo 30,9 ", output);
        // No WE trade exists in Seed, so there is no PSV and the offer is not planned.
        Assert.Contains($"Alfa Gas S.p.A. VENDITA {We} 1 MW a 40 (OfferId 1002): nessuna modifica - PSV delle 17:30 non disponibile", output);
    }

    [Fact]
    public void ConfrontaPsv_PrintsRuleLastTradeVwapAndRecordedBookMidPerGasDay()
    {
        // Formats a December 2025 day the way the command's --dal/--al options and its first
        // column take it.
        static string D(int day) => $"{new DateTime(2025, 12, day):dd/MM/yyyy}";
        var output = Run(home =>
        {
            // The file name carries the trading date 04/12, which is the date the 05/12 gas-day
            // row pairs its book mid with.
            var book = Path.Combine(home, "Book1730", "book1730_20251204.csv");
            Directory.CreateDirectory(Path.GetDirectoryName(book)!);
            // Written with dots and semicolons; the command prints the mid, (30,5 + 31,25) / 2 =
            // 30,875, with a comma.
            File.WriteAllText(book, "ora;prodotto;quantita acquisto;prezzo acquisto;prezzo vendita;quantita vendita\n" +
                                    "17:30:00.120;MGP-2025-12-05;5;30.5;31.25;7\n");
        }, "confronta-psv", "--dal", D(4), "--al", D(8)).Output;
        // Trimming drops any \r, so the compare does not depend on the agent's line endings.
        var lines = output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // 04/12 and 08/12 have no product with trades in Seed, so every cell after the product is
        // empty. For 05/12 the VWAP window keeps the 17:26, 17:29:30 and 17:30:00 trades: 370 / 12
        // = 30,833. The 17:20 and 17:31 trades fall outside it, and the 99 of 03/12 is another
        // day. The WE rows have no book file, so the last cell stays empty.
        Assert.Equal([
            "giorno gas;prodotto;regola 17:30:00;ultimo <=17:30;VWAP 17:25-17:30;media book 17:30",
            $"{D(4)};MGP-2025-12-04;;;;",
            // Thu 04/12: the 17:30:00 trade 32; VWAP (4*30 + 6*31 + 2*32) / 12; book mid (30,5 + 31,25) / 2
            $"{D(5)};MGP-2025-12-05;32;32;30,833;30,875",
            // Fri 05/12 for the weekend: no 17:30:00 trade, so the 17:30:01 one; last by 17:30 the 17:10 one
            $"{D(6)};WE-2025-49;27,5;27;;",
            $"{D(7)};WE-2025-49;27,5;27;;",
            $"{D(8)};MGP-2025-12-08;;;;"], lines);
    }
}

/// <summary>CalderaApi reading the stand-in's grids in-process, with TestHome.Root's card.</summary>
[Collection("TestHome")]
public class CalderaGridTests
{
    /// <summary>
    /// Same names as the read tests, since both classes use the same Seed.
    /// </summary>
    const string Mgp = CalderaReadTests.Mgp, We = CalderaReadTests.We;

    [Fact]
    public async Task CalderaApi_ReadsEveryGridIntoItsFields_RefusedSwitchThrows()
    {
        // Start writes its configuration into TestHome.Root, which is what the parameterless
        // ConfigStore.Load below reads.
        using var caldera = InProcess.Start(CalderaReadTests.Seed);
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        var (main, today) = (client.Main, DateTime.Today);

        // MGP: bid qty 13 = 8 + OP1's 5, both at 30,9; the ask is 31,2 for 10, and OP2's 32 is not
        // the best. WE has no buy, so the bid fields are null and the ask is OP1's 1 MW at 40.
        Assert.Equal([new BookRow(Mgp, 13, 30.9m, 31.2m, 10, "MGP"), new BookRow(We, null, null, 40, 1, "WE")],
            await CalderaApi.GetBookAsync(main));
        // Only today's two 17:30 trades; yesterday's 29,5 is outside the range. The rows are
        // sorted by price because their order from the grid is not asserted.
        Assert.Equal([new MatchRow(Mgp, 3, 30, today.AddHours(17.5)), new MatchRow(Mgp, 1, 34, today.AddHours(17.5))],
            (await CalderaApi.GetMatchesAsync(main, today, today)).OrderBy(m => m.Price));
        // WE-2025-49's trades: (2*27 + 10*27,5) / 12
        Assert.Equal(new GasDayInfo("06/12/2025", "27,417", "12", "26,1", "29,9"), Assert.Single(await CalderaApi.GetGasDayInfoAsync(main)));

        var products = await CalderaApi.GetProductsAsync(main, today);
        // The MGP product trades from today 00:00:00 to 23:59:59, which is one second before
        // midnight.
        Assert.Equal(new ProductInfo(Mgp, today, today.AddDays(1).AddSeconds(-1), "03/01/2030", "03/01/2030", 1, 35), products[Mgp]);
        // No product of Seed is traded two days ahead.
        Assert.Empty(await CalderaApi.GetProductsAsync(main, today.AddDays(2)));
        var (control, alpha) = await CalderaApi.GetWarrantyVectorsAsync(main);
        // Both vectors are keyed by delivery start date: 03/01/2030 for the MGP product,
        // 06/01/2030 for the WE one.
        Assert.Equal((35m, 0.104m, 33m, 0.11m), (control["03/01/2030"], alpha["03/01/2030"], control["06/01/2030"], alpha["06/01/2030"]));

        var op1 = client.Operator("OP1");
        var open = await CalderaApi.GetOpenOrdersAsync(main, op1);
        // OP1's two seeded offers, in id order; OP2's 1003 is not listed under OP1.
        Assert.Equal(["1001", "1002"], open.Select(o => o.OfferId));
        // Built with InvariantCulture so the slashes stay literal whatever the machine's culture.
        Assert.Equal(("OP1", Mgp, 'A', (decimal?)5, (decimal?)30.9m, today.ToString("dd/MM/yyyy 09:00:00", CultureInfo.InvariantCulture), "Attiva"),
            (open[0].OperatorCode, open[0].Product, open[0].Side, open[0].Qty, open[0].PriceValue, open[0].Date, open[0].Status));
        var g = await CalderaApi.GetGuaranteeAsync(main, op1);
        // The same 4374,24 as the login test. Guarantee holds this need, Capacity holds 100000
        // minus it, and Exposure holds the deposit.
        decimal need = 5 * 24 * 35m + 48 * 0.11m * 33;
        Assert.Equal(((decimal?)need, (decimal?)(100000 - need), (decimal?)100000), (g.Guarantee, g.Capacity, g.Exposure));
        // 7,75 h is Seed's 07:45 authorisation.
        Assert.Equal(new AuthRow("Mario Rossi", today.AddHours(7.75), "MTGasWebSite", "Authorization"),
            Assert.Single(await CalderaApi.GetAuthRowsAsync(main)));

        // OP2's session: its order, its day's activity (the insert, then the trade it bought).
        var op2 = client.Operator("OP2");
        // main serves OP1's reads; OP2's grids need a session of their own.
        var s2 = await client.SessionForAsync("OP2");
        Assert.Equal("1003", Assert.Single(await CalderaApi.GetOpenOrdersAsync(s2, op2)).OfferId);
        var act = await CalderaApi.GetDailyActivityAsync(s2, op2, today);
        Assert.Equal(2, act.Count);
        // The insert of 1003 at 09:10.
        Assert.Equal(("inserita", "1003", 'V', (decimal?)4, (decimal?)32, today.AddHours(9).AddMinutes(10), false),
            (act[0].Operation, act[0].OfferId, act[0].Side, act[0].Qty, act[0].PriceValue, act[0].When, act[0].IsMatch));
        // OP2 bought 3 @ 30 at 17:30, so the side is A and the row is a match with id "1".
        Assert.Equal(("Beta Energia S.r.l.", "1", 'A', (decimal?)3, (decimal?)30, today.AddHours(17.5), true),
            (act[1].OperatorName, act[1].MatchId, act[1].Side, act[1].Qty, act[1].PriceValue, act[1].When, act[1].IsMatch));

        // A message and its response: a signed revocation of an offer OP1 does not have.
        var xml = Path.Combine(TestHome.NewFolder(), "REV_OP1_999.xml");
        // Offer 999 does not exist, so the revocation is uploaded and then refused.
        File.WriteAllBytes(xml, CalderaXml.Revoke("OP1", "999"));
        using var signer = new SignerHost();
        var upload = await CalderaApi.UploadSignedAsync(main, "REV_OP1_999.xml.p7m", signer.SignFile(xml));
        // The upload is today's only message; its InId is the MessageId the upload returned.
        var message = Assert.Single(await CalderaApi.GetMessagesAsync(main, today));
        Assert.Equal((upload.MessageId, "Revoca", "REV_OP1_999.xml.p7m"), (message.InId, message.Subject, message.FileName));
        var response = await CalderaApi.GetResponseAsync(main, message.OutId);
        // Status "1" with reason OF130 is the refusal, and its text names the missing offer.
        Assert.Equal(("1", "OF130", true), (response.Status, response.Reason, response.ReasonText.Contains("999")));

        // OP9 is not among Seed's operators, so no session can be opened and the exception names
        // the code.
        var refused = await Assert.ThrowsAsync<CalderaException>(() => client.SessionForAsync("OP9"));
        Assert.Contains("OP9", refused.Message);
    }
}
