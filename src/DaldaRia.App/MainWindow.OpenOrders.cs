/*
 * Event handlers for amending, withdrawing and closing open offers, picked from the open-orders
 * grid or taken from the ticked companies. Each handler returns early when there is no client or
 * another action is running, then checks its input and shows a bilingual confirmation or selection
 * dialog. Where an amendment could raise a buy commitment, it checks the guarantee before sending.
 * The request is then sent through RunActionAsync, with OfferChanges or PsvCloser built on the
 * shared _client and _signer. Withdrawals are grouped by operator code and sent one company at a
 * time, and progress messages reach the UI log through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DaldaRia.Core;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Operations;
using DaldaRia.Core.SmartCard;

namespace DaldaRia.App;

public partial class MainWindow : Window
{
    // ---------------------------------------------------------- modifica / revoca / chiusura PSV
    private async void BtnModify_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so it stops silently when no client exists or a previous
        // action is still busy; nothing is queued.
        if (_client == null || _busy) return;
        // The signer is requested before any selection check, so the request happens even if the
        // user then cancels.
        RequestSigner();
        var sel = GridOpen.SelectedItems.Cast<OpenOrder>().ToList();
        // An amendment targets exactly one offer; selecting zero or several shows a notice and
        // sends nothing.
        if (sel.Count != 1)
        {
            Dialogs.Info(this, Lang.T("Selezionare una sola offerta da modificare.", "Select only one offer to amend."),
                Lang.T("Modifica offerta", "Amend offer"));
            return;
        }
        var o = sel[0];

        // The dialog is prefilled with the offer's current quantity and price text, and a null
        // result means the user cancelled.
        var dial = Dialogs.AskQuantityPrice(this,
            Lang.T($"{o.OperatorName} - offerta {o.OfferId}\n{o.Type} di {o.Product}: {o.Quantity} MW a {o.Price}",
                $"{o.OperatorName} - offer {o.OfferId}\n{SideText(o)} of {o.Product}: {o.Quantity} MW at {o.Price}"),
            o.Quantity, o.Price);
        if (dial == null) return;
        var (qtyText, priceText) = dial.Value;
        // The quantity must be a positive whole number of MW: for example 2.5 differs from its
        // truncation 2 and is rejected, while 3 passes.
        if (!ItNumber.TryParse(qtyText, out var newQty) || newQty <= 0 || newQty != decimal.Truncate(newQty))
        { Dialogs.Warn(this, Lang.T("Valori non validi - la quantità deve essere un numero intero positivo di MW (Disciplina CALDERA art. 28.2)", "Invalid values - the quantity must be a positive whole number of MW (CALDERA Rules art. 28.2)"),
            Lang.T("Modifica offerta", "Amend offer")); return; }
        if (!ItNumber.TryParse(priceText, out var newPrice) || newPrice <= 0)
        { Dialogs.Warn(this, Lang.T("Valori non validi - prezzo non valido", "Invalid values - invalid price"),
            Lang.T("Modifica offerta", "Amend offer")); return; }

        // The parse results are not checked; these values feed both the no-change test and the
        // pre-amendment exposure below.
        ItNumber.TryParse(o.Quantity, out var oldQty);
        ItNumber.TryParse(o.Price, out var oldPrice);
        // An amendment with the same quantity and the same price is not sent.
        if (newQty == oldQty && newPrice == oldPrice)
        { Dialogs.Info(this, Lang.T("Quantità e prezzo sono invariati: nessuna modifica.", "Quantity and price are unchanged: no amendment."),
            Lang.T("Modifica offerta", "Amend offer")); return; }

        // A side of '\0' marks a type that was not recognised; the request needs an explicit side,
        // so nothing is sent.
        char type = o.Side;
        if (type == '\0')
        { Dialogs.Error(this, Lang.T("Tipo dell'offerta '" + o.Type + "' non riconosciuto (atteso acquisto o vendita): modifica non inviata.", "Offer side '" + o.Type + "' not recognised (expected acquisto or vendita): amendment not sent."),
            Lang.T("Modifica offerta", "Amend offer")); return; }

        // Incremento a PARITÀ di altre prestazioni: confrontiamo esposizione finale con corrente.
        var calc = Calculator();
        // Only the increase in exposure is checked against the guarantee: pre 1000 and post 1500
        // give 500, and post 800 gives 0 because a reduction needs no cover. If either value is
        // null, the post value (possibly null) is used as is.
        decimal? post = calc.Exposure(type, newQty, newPrice, o.Product);
        decimal? pre = calc.Exposure(type, oldQty, oldPrice, o.Product);
        decimal? inc = post.HasValue && pre.HasValue ? Math.Max(0m, post.Value - pre.Value) : post;
        // GuaranteeCheck takes a list of (code, name, increment) items; here it holds the single
        // operator of this offer.
        var (lines, insufficient) = GuaranteeCheck(new[] { (o.OperatorCode, o.OperatorName, inc) });
        // When GuaranteeBlocked returns true the handler stops. Otherwise an insufficient result
        // still lets the user continue, but with the warning at the top of the confirmation.
        if (GuaranteeBlocked(insufficient, lines, Lang.T("modifica non inviata", "amendment not sent"),
            Lang.T("Modifica offerta", "Amend offer"))) return;

        // The Italian text shows the raw API type, while the English text uses SideText for the
        // side label.
        string msgIt =
            (insufficient ? "ATTENZIONE: GARANZIA INSUFFICIENTE. Il GME rifiuterà la modifica se non coperta.\n\n" : "") +
            $"Modificare questa offerta?\n\n  {o.OperatorName} - OfferId {o.OfferId}\n  {o.Type} di {o.Product}\n" +
            $"  quantità: {o.Quantity} -> {ItNumber.Format(newQty)} MW\n  prezzo: {o.Price} -> {ItNumber.Format(newPrice)} EUR/MWh\n\n" +
            $"Garanzia (impegno aggiuntivo, DTF 15 CALDERA):\n{string.Join("\n", lines)}\n\n" +
            "L'offerta perde la priorità temporale. Se il nuovo prezzo incrocia il book, viene eseguita.";
        string msgEn =
            (insufficient ? "WARNING: INSUFFICIENT GUARANTEE. GME will reject the amendment if not covered.\n\n" : "") +
            $"Amend this offer?\n\n  {o.OperatorName} - OfferId {o.OfferId}\n  {SideText(o)} of {o.Product}\n" +
            $"  quantity: {o.Quantity} -> {ItNumber.Format(newQty)} MW\n  price: {o.Price} -> {ItNumber.Format(newPrice)} EUR/MWh\n\n" +
            $"Guarantee (additional use, CALDERA DTF 15):\n{string.Join("\n", lines)}\n\n" +
            "The offer loses its time priority. If the new price crosses the book, it is executed.";
        // The confirmation is flagged as dangerous because an amended offer loses time priority
        // and may execute at once.
        if (!Dialogs.Confirm(this, Lang.T(msgIt, msgEn), Lang.T("Conferma modifica", "Confirm amendment"), yesIsDanger: true)) return;

        // Messages from the operation are forwarded to the UI log through LogAction.
        await RunActionAsync($"Modifica offerta {o.OfferId} ({o.OperatorName})",
            () => new OfferChanges(_client, _signer).ModifyAsync(o.OperatorCode, o.OfferId, o.Product, type, newQty, newPrice, false,
                m => LogAction(m)));
    }

    private async void BtnRevoke_Click(object sender, RoutedEventArgs e)
    {
        if (_client == null || _busy) return;
        RequestSigner();
        var sel = GridOpen.SelectedItems.Cast<OpenOrder>().ToList();
        // Withdrawal accepts any number of selected offers, across companies.
        if (sel.Count == 0)
        {
            Dialogs.Info(this, Lang.T("Selezionare una o più offerte nella tabella.", "Select one or more offers in the table."),
                Lang.T("Revoca", "Withdraw"));
            return;
        }
        // Each summary line lists company, id, side, quantity, product and price, so the user sees
        // every offer before confirming.
        var lines = sel.Select(o => "  " + o.OperatorName + ": OfferId " + o.OfferId + " - " + SideText(o) + " " +
                                    o.Quantity + " MW " + o.Product + " " + Lang.T("a", "at") + " " + o.Price);
        if (!Dialogs.Confirm(this, Lang.T("Revocare queste offerte?\n\n" + string.Join("\n", lines),
            "Withdraw these offers?\n\n" + string.Join("\n", lines)), Lang.T("Conferma revoca", "Confirm withdrawal"), yesIsDanger: true)) return;

        // Una revoca per società
        foreach (var g in sel.GroupBy(o => o.OperatorCode))
        {
            // The display name is taken from the first offer of the group, since all of them share
            // the operator code.
            var company = g.First().OperatorName;
            var ids = g.Select(o => o.OfferId).ToList();
            // Each company's withdrawal is awaited before the next one starts, so requests never
            // overlap.
            await RunActionAsync($"Revoca {company} ({ids.Count} offerte)",
                () => new OfferChanges(_client, _signer).RevokeAsync(g.Key, ids, false, m => LogAction(m)));
        }
    }

    /// <summary>Chiude le transazioni residue delle società spuntate nella finestra di scelta.</summary>
    private async void BtnCloseResidual_Click(object sender, RoutedEventArgs e)
    {
        if (_client == null || _busy) return;
        string title = Lang.T("Chiudi transazioni residue", "Close residual offers");

        // The range must be above 0 and at most 5 EUR/MWh: 0,05 passes, while 0 or 6 is rejected
        // before anything is read.
        if (!ItNumber.TryParse(TxtPsvRange.Text, out var range) || range <= 0 || range > 5m)
        {
            Dialogs.Warn(this, Lang.T("Range PSV '" + TxtPsvRange.Text + "' non valido: indicare un valore maggiore di 0 e fino a 5 EUR/MWh (es. 0,05).", "PSV range '" + TxtPsvRange.Text + "' is not valid: enter a value above 0 and up to 5 EUR/MWh (e.g. 0,05)."), title);
            return;
        }
        // A hash set of the ticked company codes is used for the membership filter below.
        var codes = Checked.Select(c => c.Code).ToHashSet();
        if (codes.Count == 0) { Dialogs.Info(this, TickCompanies, title); return; }
        // Unlike the amend handler, the signer is requested only after the range and the company
        // ticks have passed.
        RequestSigner();

        // The action log records the ticked companies and is handed to PsvCloser, which uses it
        // for the whole close operation.
        var act = ActionLog("caldera_chiusura_psv");
        act.SetCompanies(Checked.Select(c => c.Name));
        var closer = new PsvCloser(_client, _signer, act);

        List<(OpenOrder Order, PsvCloseDecision Decision)> plan;
        try
        {
            // The wait cursor is reset in finally, so it also clears on the early "no open offers"
            // return and on a caught error.
            Cursor = Cursors.Wait;
            // All open offers are read, not just the ticked companies' offers; the full list goes
            // to PlanAsync alongside the filtered one.
            var all = await closer.ReadAllOpenAsync();
            var mine = all.Where(o => codes.Contains(o.OperatorCode)).ToList();
            if (mine.Count == 0) { Dialogs.Info(this, NoOpenOffers, title); return; }
            plan = await closer.PlanAsync(mine, all, range);
        }
        catch (Exception ex) when (ex is CalderaException or HttpRequestException)
        { Dialogs.Error(this, Lang.T("Offerte aperte, book o lista scambi non letti: " + ex.Message, "Open offers, book or trade list not read: " + ex.Message), title); return; }
        finally { Cursor = null; }

        // Rows whose decision is not a modify start unticked and disabled and show "-" as the new
        // price. Tag keeps the (order, decision) pair so it can be recovered after selection.
        var rows = plan.Select(p => new Dialogs.SelectRow
        {
            Selected = p.Decision.Modify,
            Enabled = p.Decision.Modify,
            Tag = p,
            Cells = new[]
            {
                p.Order.OperatorName,
                SideText(p.Order),
                p.Order.Product,
                p.Order.Quantity,
                p.Order.Price,
                N(p.Decision.Psv),
                N(p.Decision.Limit),
                N(p.Decision.Best),
                p.Decision.Modify ? N(p.Decision.NewPrice) : "-",
                p.Decision.Reason
            }
        }).ToList();

        var selected = Dialogs.SelectRows(this, title,
            Lang.T("Offerte aperte delle società spuntate. Range PSV ± " + Fmt(range) + " EUR/MWh: vendita non sotto PSV delle 17:30 - " + Fmt(range) + ", acquisto non sopra PSV + " + Fmt(range) + ". " +
                   "Le offerte spuntate vengono modificate al nuovo prezzo (limite del range) per la quantità residua e si abbinano ai prezzi del book; " +
                   "quelle fuori dal range o con offerte di società dell'utente al miglior prezzo non sono selezionabili.",
                   "Open offers of the ticked companies. PSV range ± " + Fmt(range) + " EUR/MWh: sell not below the 17:30 PSV - " + Fmt(range) + ", buy not above PSV + " + Fmt(range) + ". " +
                   "The ticked offers are amended to the new price (range limit) for the residual quantity and match at the book prices; " +
                   "offers outside the range, or with offers of the user's own companies at the best price, cannot be selected."),
            Lang.IsEnglish
                ? new[] { "Company", "Side", "Product", "Residual", "Price", "PSV 17:30", "Limit", "Best book", "New price", "Outcome" }
                : new[] { "Società", "Tipo", "Prodotto", "Residuo", "Prezzo", "PSV 17:30", "Limite", "Miglior book", "Nuovo prezzo", "Esito" },
            rows, Lang.T("Modifica le spuntate", "Amend ticked"));
        // A null or empty selection means the user cancelled, or ticked nothing.
        if (selected == null || selected.Count == 0) return;

        // The Tag objects are cast back to the pairs stored when the rows were built.
        var chosen = selected.Select(r => ((OpenOrder Order, PsvCloseDecision Decision))r.Tag!).ToList();
        var calc = Calculator();
        // Only buy offers ('A') are checked against the guarantee. A null residual quantity counts
        // as 0, and a null current price gives a pre-exposure at price 0, so the increment is
        // max(0, post - pre).
        var guaranteeItems = chosen
            .Where(s => s.Order.Side == 'A')
            .Select(s =>
            {
                decimal q = s.Order.Qty ?? 0;
                // NewPrice is read without a null check; rows are preselected and enabled only
                // when Decision.Modify is true.
                decimal? post = calc.Exposure('A', q, s.Decision.NewPrice!.Value, s.Order.Product);
                decimal? pre = calc.Exposure('A', q, s.Order.PriceValue ?? 0, s.Order.Product);
                decimal? inc = post.HasValue && pre.HasValue ? Math.Max(0m, post.Value - pre.Value) : post;
                return (s.Order.OperatorCode, s.Order.OperatorName, inc);
            }).ToList();
        // If all chosen offers are sells, the guarantee check is skipped entirely.
        if (guaranteeItems.Count > 0)
        {
            var (lines, insufficient) = GuaranteeCheck(guaranteeItems);
            if (GuaranteeBlocked(insufficient, lines, Lang.T("nessuna modifica inviata", "no amendment sent"), title)) return;
        }

        // All chosen offers run as one action. The lambda returns true only when no offer was left
        // for manual handling.
        await RunActionAsync($"{title} (range PSV ± {Fmt(range)}, {chosen.Count} offerte)", async () =>
        {
            // ApplyAsync returns the count of executed offers and the count left for manual
            // handling; both go into the report together with the range.
            var (executed, manual) = await closer.ApplyAsync(chosen);
            await closer.ReportAsync(Lang.T("delle transazioni residue (dalla finestra)", "of the residual offers (from the window)"),
                executed, manual, range);
            // A refresh of the live view is requested when one exists, so the changes show up.
            _live?.ForceActivity();
            return manual == 0;
        });
    }

    /// <summary>Revoca le offerte aperte delle società spuntate scegliendo dalla finestra.</summary>
    private async void BtnRevokeResidual_Click(object sender, RoutedEventArgs e)
    {
        if (_client == null || _busy) return;
        string title = Lang.T("Revoca residue", "Withdraw residuals");
        var codes = Checked.Select(c => c.Code).ToHashSet();
        if (codes.Count == 0) { Dialogs.Info(this, TickCompanies, title); return; }
        RequestSigner();

        // Unlike the close handler, offers come from the live snapshot rather than a fresh read;
        // with no live view the list is empty.
        var open = (_live?.Snapshot.Open ?? new List<OpenOrder>())
            .Where(o => codes.Contains(o.OperatorCode)).ToList();
        if (open.Count == 0) { Dialogs.Info(this, NoOpenOffers, title); return; }

        // Every row starts ticked, so confirming without changes withdraws all listed offers.
        var rows = open.Select(o => new Dialogs.SelectRow
        {
            Selected = true,
            Tag = o,
            Cells = new[]
            {
                o.OperatorName,
                o.OfferId,
                SideText(o),
                o.Product,
                o.Quantity,
                o.Price,
                o.Date
            }
        }).ToList();
        var selected = Dialogs.SelectRows(this, title,
            Lang.T("Offerte aperte delle società spuntate: le offerte spuntate vengono revocate (ad esempio per operare il giorno dopo sul mercato infragiornaliero).",
                   "Open offers of the ticked companies: the ticked offers are withdrawn (for example to trade the next day on the intraday market)."),
            Lang.IsEnglish
                ? new[] { "Company", "OfferId", "Side", "Product", "Qty (MW)", "Price", "Date" }
                : new[] { "Società", "OfferId", "Tipo", "Prodotto", "Q.tà (MW)", "Prezzo", "Data" },
            rows, Lang.T("Revoca le spuntate", "Withdraw ticked"));
        if (selected == null || selected.Count == 0) return;

        var chosen = selected.Select(r => (OpenOrder)r.Tag!).ToList();
        // One withdrawal is sent per company, and each is awaited before the next.
        foreach (var g in chosen.GroupBy(o => o.OperatorCode))
        {
            var ids = g.Select(o => o.OfferId).ToList();
            await RunActionAsync($"Revoca residue {g.First().OperatorName} ({ids.Count} offerte)",
                () => new OfferChanges(_client, _signer).RevokeAsync(g.Key, ids, false, m => LogAction(m)));
        }
        // The live refresh is requested once, after all the companies' withdrawals have finished.
        _live?.ForceActivity();
    }

    /// <summary>
    /// The message is queued on the UI dispatcher without waiting and indented under the action's
    /// own log line.
    /// </summary>
    private void LogAction(string m) => Dispatcher.BeginInvoke(() => Log("    " + m));

    private static string ScheduledTitle
        => Lang.T("Ordini programmati", "Scheduled orders");

    private static string TickCompanies => Lang.T("Spuntare le società su cui operare.", "Tick the companies to work on.");
    private static string NoOpenOffers => Lang.T("Le società spuntate non hanno offerte aperte.", "The ticked companies have no open offers.");

    /// <summary>Etichetta del lato di un'offerta aperta; se il lato non è riconosciuto, il tipo come arriva dall'API.</summary>
    private static string SideText(OpenOrder o) => o.Side switch
    {
        'A' => OrderRowVm.Buy,
        'V' => OrderRowVm.Sell,
        _ => o.Type
    };
}
