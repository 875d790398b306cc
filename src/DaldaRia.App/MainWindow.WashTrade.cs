/*
 * Checks orders about to be sent against the sending companies' own open offers on the opposite
 * side. It re-reads the book and, once per company, the open offers, falling back to the last live
 * snapshot when a read fails. It then hands each order, priced against that book, to the
 * wash-trade check. The result is (false, null) when nothing conflicts. It is blocked, with an
 * error dialog, if any conflict is uncovered. Otherwise it is not blocked but carries warning text
 * listing the conflicts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DaldaRia.Core;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;


namespace DaldaRia.App;

public partial class MainWindow : Window
{
    /// <summary>Controlla gli ordini da inviare contro le offerte aperte proprie
    /// di segno opposto, rileggendo book e offerte aperte (o usando l'ultima
    /// lettura se non riescono).</summary>
    private async Task<(bool Blocked, string? Warning)> WashTradeConflictAsync(List<string> csv)
    {
        // Prepends the header so the bare order rows parse as a whole order file.
        var lines = OrderFile.Parse(new[] { OrderFile.Header }.Concat(csv).ToList());
        List<BookRow> book;
        try
        {
            // A fresh book is read so conflicts and reference prices reflect the market right
            // before sending.
            book = await CalderaApi.GetBookAsync(_client.Main);
        }
        catch (Exception ex) when (ex is CalderaException or HttpRequestException or TaskCanceledException)
        {
            // Only these three exception types fall back to the snapshot; any other exception
            // propagates to the caller.
            book = _live.Snapshot.Book;
            Log($"Book non riletto ({ex.Message}): controllo sull'ultima lettura");
        }
        var open = new List<OpenOrder>();
        // Companies are deduplicated, so each session and open-offer list is read at most once,
        // however many rows share a company.
        foreach (var code in lines.Select(l => l.Company).Distinct())
        {
            // First throws if no operator has this code, so every row's company must be a
            // configured operator.
            var op = _client.Operators.First(o => o.Code == code);
            try
            {
                var session = await _client.SessionForAsync(code);
                open.AddRange(await CalderaApi.GetOpenOrdersAsync(session, op));
            }
            catch (Exception ex) when (ex is CalderaException or HttpRequestException or TaskCanceledException)
            {
                // The fallback keeps only this company's offers from the snapshot, matching what
                // the live read would have returned.
                open.AddRange(_live.Snapshot.Open.Where(o => o.OperatorCode == code));
                Log($"Transazioni aperte di {op.Name} non rilette ({ex.Message}): controllo sull'ultima lettura");
            }
        }
        // Each order is paired with the price it would enter at on the same book used to find
        // conflicts.
        var conflicts = WashTrade.FindAgainstOpen(lines.Select(l => (l, ReferencePrice(l, book))), open, book);
        if (conflicts.Count == 0)
            return (false, null);
        var uncovered = conflicts.Where(c => !c.Covered).ToList();
        // A single uncovered conflict blocks the whole batch, not just the affected order.
        if (uncovered.Count > 0)
        {
            var items = uncovered.Select(Describe).ToList();
            Log($"Esegui subito: ordini bloccati per possibile wash trading contro offerte aperte ({string.Join("; ", items)})");
            Dialogs.ErrorBold(this, WashTrade.Headline, WashTrade.Body(WashTrade.OpenMessage(items)), Lang.T("Esegui subito", "Send now"));
            return (true, null);
        }
        // Reached only when every conflict is covered, so all of them are listed in the
        // non-blocking warning.
        var covered = conflicts.Select(Describe).ToList();
        Log($"Esegui subito: offerte aperte proprie di segno opposto, ma book con offerte di altri operatori sufficienti ({string.Join("; ", covered)})");
        var advice = WashTrade.CoveredWarning + "\n\n" + string.Join("\n", covered.Select(i => "• " + i));
        return (false, advice);
    }

    /// <summary>Prezzo con cui l'ordine entrerebbe, sul book appena riletto.</summary>
    private decimal? ReferencePrice(OrderLine l, List<BookRow> book) => EstimatedPrice(l.Type, l.Product, l.Price, book);

    /// <summary>Un ordine contro un'offerta aperta propria di segno opposto, con le offerte di altri operatori nel book.</summary>
    private string Describe(WashTrade.OpenConflict f) =>
        Lang.T($"{CompanyName(f.Company)}: {(f.NewType == 'A' ? "ACQUISTO" : "VENDITA")} {ItNumber.Format(f.NewQty)} MW di {f.Product} a {ItNumber.Format(f.NewPrice)} - propria offerta aperta {f.OfferId} in {(f.NewType == 'A' ? "vendita" : "acquisto")} a {ItNumber.Format(f.OpenPrice)} - nel book {ItNumber.Format(f.OthersQty)} MW di altri operatori in {(f.NewType == 'A' ? "vendita" : "acquisto")}{(f.BestPrice.HasValue && f.OthersQty > 0 ? " a " + ItNumber.Format(f.BestPrice.Value) : "")}",
               $"{CompanyName(f.Company)}: {(f.NewType == 'A' ? "BUY" : "SELL")} {ItNumber.Format(f.NewQty)} MW of {f.Product} at {ItNumber.Format(f.NewPrice)} - own open {(f.NewType == 'A' ? "sell" : "buy")} offer {f.OfferId} at {ItNumber.Format(f.OpenPrice)} - in the book {ItNumber.Format(f.OthersQty)} MW of other operators on the {(f.NewType == 'A' ? "sell" : "buy")} side{(f.BestPrice.HasValue && f.OthersQty > 0 ? " at " + ItNumber.Format(f.BestPrice.Value) : "")}");
}
