/*
 * Fills the main window's views from the live reader's snapshot and from the scheduled order
 * files, and checks each order row before the table accepts it. The guarantee grid shows, for each
 * checked operator, GME capacity minus the estimated use of its scheduled orders. When an order
 * row is committed it goes through up to three checks in turn: opposite orders within the table,
 * the operator's guarantee, and the operator's own open offers. A rejection cancels the commit,
 * and the message box is posted later behind the _rowMessage flag so that its focus change does
 * not commit again. The tab handlers turn the live reader's Stats, Trades and Activity readings on
 * and off, and the trades and activity views rebuild only when their data or filters change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DaldaRia.Core;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;

namespace DaldaRia.App;

public partial class MainWindow : Window
{
    // --- Guarantees ---

    private void UpdateGuaranteeView()
    {
        // With no live reader the grid keeps whatever it showed before.
        if (_live is null) return;
        var s = _live.Snapshot;
        // Scheduled use is keyed by operator code, and an operator with no scheduled orders gets
        // 0. For example, capacity 100,000 with 30,000 scheduled gives 70,000 available.
        var sched = ScheduledExposure();
        // Only operators whose company is checked are listed.
        var cod = Checked.Select(c => c.Code).ToHashSet();
        GridGuar.ItemsSource = s.Guarantees.Where(g => cod.Contains(g.OperatorCode)).Select(g =>
        {
            var residual = sched.GetValueOrDefault(g.OperatorCode);
            return new GuaranteeVm(g.OperatorName, P1(g.Guarantee), P1(g.Exposure), P1(g.Capacity), P1(residual),
                P1(g.Capacity - residual)); // the GME summary remains as it is: Scheduled is our impegno
        }).ToList();
        // "-" stands in for the read time when the snapshot has no guarantee reading yet.
        var readAt = s.GuaranteeTime?.ToString("HH:mm:ss") ?? "-";
        // Red marks a failed guarantee read, and the warning prefix below is added only in that
        // case.
        TxtGuar.Foreground = s.GuaranteeError is not null ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Gray;
        TxtGuar.Text = (s.GuaranteeError is not null
            ? Lang.T("ATTENZIONE: il sito GME al momento non rende disponibili le garanzie (succede verso fine giornata): valori NON AGGIORNATI, ultima lettura alle " + readAt + ". ",
                     "WARNING: the GME website is not providing guarantees at the moment (this happens towards the end of the day): values NOT UPDATED, last read at " + readAt + ". ")
            : "")
            + Lang.T($"Aggiornato alle {readAt} dal Sommario Garanzie MP (ogni 30 s e dopo ogni invio o revoca). Disponibile = capienza GME (già al netto del margine di mantenimento del 3%) - ordini programmati. Impegno stimato secondo la DTF 15 CALDERA: acquisto = MW x 24 x giorni x max(prezzo, prezzo di controllo); vendita = MW x 24 x giorni x (Alfa x prezzo di controllo + eventuale differenza se il prezzo è sotto il prezzo di controllo).",
                     $"Updated at {readAt} from the MP Guarantee Summary (every 30 s and after each send or withdrawal). Available = GME capacity (already net of the 3% maintenance margin) - scheduled orders. Use estimated according to CALDERA DTF 15: buy = MW x 24 x days x max(price, control price); sell = MW x 24 x days x (Alpha x control price + any difference when the price is below the control price).");
    }

    /// The orders awaiting wake-up across all checked companies.
    private void UpdateScheduledView()
    {
        var cod = Checked.Select(c => c.Code).ToHashSet();
        var orders = new List<ScheduledVm>();
        // Each scheduled file is read line by line. Field 0 is the company code, and rows of
        // unchecked companies are skipped.
        foreach (var f in Scheduled.Files())
            foreach (var riga in OrderFile.ReadRawLines(f.Path))
            {
                var p = riga.Split(';');
                if (!cod.Contains(p[0])) continue;
                // Falls back to the raw code when no known company has it.
                var nome = _companies.FirstOrDefault(x => x.Code == p[0])?.Name ?? p[0];
                // Missing fields 1 to 3 become empty. An empty or missing field 4 is shown as the
                // "market" label.
                orders.Add(new ScheduledVm(f.Time, f.Path, nome, p.ElementAtOrDefault(1) ?? "", p.ElementAtOrDefault(2) ?? "",
                    p.ElementAtOrDefault(3) ?? "", string.IsNullOrEmpty(p.ElementAtOrDefault(4)) ? Lang.T("mercato", "market") : p[4]));
            }
        GridSched.ItemsSource = orders;
        // Groups by Orario: two orders sharing one Orario and one at another give "Scheduled: 2 at
        // …, 1 at … (GME time)".
        TxtSched.Text = orders.Count > 0
            ? Lang.T("Programmati: ", "Scheduled: ") + string.Join(", ", orders.GroupBy(o => o.Orario)
                .Select(g => Lang.T($"{g.Count()} alle {g.Key}", $"{g.Count()} at {g.Key}"))) + Lang.T(" (ora GME)", " (GME time)")
            : Lang.T("Nessun ordine programmato", "No scheduled orders");
        TabSched.Header = Lang.T("Ordini programmati: ", "Scheduled orders: ") + orders.Count;
    }

    /// The indicative impact of each row.
    private void UpdateOrderValues()
    {
        // Without a live reader no impact is computed and the rows keep their old Impegno.
        if (_live is null) return;
        var calc = Calculator();
        foreach (var r in _orders)
        {
            var impegno = "";
            try
            {
                // Rows with no product or an unparseable quantity end up with an empty Impegno.
                if (!string.IsNullOrEmpty(r.Prodotto) && ItNumber.TryParse(r.Quantita, out var qty))
                {
                    // Any side other than 'V' is estimated as a buy.
                    var tipo = r.Side == 'V' ? 'V' : 'A';
                    // An unparseable price is passed to EstimatedPrice as null.
                    var prezzo = ItNumber.TryParse(r.Prezzo, out var px) ? px : (decimal?)null;
                    // A null exposure leaves the cell empty. Otherwise it is shown with thousands
                    // grouping and no decimals.
                    if (calc.Exposure(tipo, qty, EstimatedPrice(tipo, r.Prodotto, prezzo), r.Prodotto) is { } e)
                        impegno = e.ToString("#,##0", It);
                }
            }
            catch (FormatException) { }
            r.Impegno = impegno;
        }
    }

    /// The indicative impact must follow the row being typed...
    private void GridOrders_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(new Action(UpdateOrderValues), DispatcherPriority.Background);

    /// ...and the controls must read the typed data also without an explicit commit:
    /// clicking an empty part of the window leaves the row in edit mode, and the typed
    /// values would not yet be bound. Commit as soon as the keyboard focus leaves the table.
    private void GridOrders_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus moving to another cell of the grid is not a leave. While a row message is open,
        // focus leaves the grid but no commit may start.
        if (_rowMessage || GridOrders.IsKeyboardFocusWithin) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Both conditions are checked again because focus may have returned, or a message may
            // have opened, before this ran.
            if (!_rowMessage && !GridOrders.IsKeyboardFocusWithin) GridOrders.CommitEdit(DataGridEditingUnit.Row, true);
        }), DispatcherPriority.Background);
    }

    // MessageBox modal: it must not trigger the focus-lost commit
    private void ShowRowMessage(Action show)
        => Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is set only while the box is open. The box is shown after RowEditEnding has
            // returned, so e.Cancel has already taken effect.
            _rowMessage = true;
            try { show(); }
            finally { _rowMessage = false; }
        }));

    /// <summary>
    /// Checks run in a fixed order and the first rejection returns. A cancelled commit leaves the
    /// row in edit mode for correction or Esc.
    /// </summary>
    private void GridOrders_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        // Ignores cancelled edits, commits raised while a message is open, and items that are not
        // order rows.
        if (_rowMessage || e.EditAction != DataGridEditAction.Commit || e.Row.Item is not OrderRowVm row) return;
        var mine = ToLine(row);
        // A row that cannot be turned into an order line is accepted without any check.
        if (mine is null) return;
        var rejected = Lang.T("La riga non è stata accettata: correggerla (prezzo, quantità, operazione o prodotto) oppure premere Esc per annullare la modifica.",
                              "The row was not accepted: correct it (price, quantity, side or product) or press Esc to undo the change.");
        // 1) opposite orders with equal price and quantity in the same table.
        var others = _orders.Where(w => !ReferenceEquals(w, row)).Select(ToLine).OfType<OrderLine>().ToList();
        // Conflicts are kept only when they involve this row, so an existing clash between two
        // other rows does not block it.
        var conflicts = WashTrade.Find([mine, .. others]).Where(c => WashTrade.Involves(c, mine)).ToList();
        if (conflicts.Count > 0)
        {
            e.Cancel = true;
            var text = WashTrade.Message(conflicts.Select(c => $"{c.Company}: {c.Product}, {WashTrade.Prices(c)}"));
            Log($"Riga ordine rifiutata per possibile wash trading: {mine.Company} {mine.Product} ({string.Join("; ", conflicts.Select(WashTrade.Prices))})");
            ShowRowMessage(() => MessageBox.Show(this, text + "\n\n" + rejected, "Anglais"));
            return;
        }
        // 2) the table rows of the same operator together cannot exceed its GME capacity.
        var (failed, gLines) = RowGuaranteeCheck(row);
        if (failed)
        {
            e.Cancel = true;
            Log($"Riga ordine rifiutata per garanzia insufficiente: {mine.Company} {mine.Product} ({string.Join("; ", gLines.Select(l => l.Trim()))})");
            ShowRowMessage(() => MessageBox.Show(this, string.Join("\n", gLines) + "\n\n" + rejected,
                Lang.T("Anglais - garanzia insufficiente", "Anglais - insufficient guarantee")));
            return;
        }
        // The open-offer check needs a live snapshot. Without one the row is accepted after the
        // first two checks.
        if (_live is null) return;
        var own = _companies.FirstOrDefault(c => c.Name == row.Societa);
        // The company is matched by display name. An unknown company, or a quantity that does not
        // parse or is not positive, skips check 3.
        if (own is null || !ItNumber.TryParse(row.Quantita, out var qty) || qty <= 0) return;
        // 3) wash trading against the operator's own open offers.
        var snap = _live.Snapshot;
        // Copies the line with the operator code and the parsed quantity.
        var candidate = mine with { Company = own.Code, Quantity = qty };
        var findings = WashTrade.FindAgainstOpen(
            [(candidate, EstimatedPrice(candidate.Type, candidate.Product, candidate.Price))], snap.Open, snap.Book);
        // Only the first finding is reported.
        if (findings.Count == 0) return;
        var f = findings[0];
        var item = Describe(f);
        // An opposite open offer not covered by other operators' book offers rejects the row. A
        // covered one only produces a warning.
        if (!f.Covered)
        {
            e.Cancel = true;
            Log("Riga ordine rifiutata per possibile wash trading contro offerta aperta: " + item);
            ShowRowMessage(() => MessageBox.Show(this, item + "\n\n" + rejected,
                Lang.T("Anglais - wash trading contro offerta aperta", "Anglais - wash trading against an open offer")));
        }
        else
        {   // advisory: the row remains accepted
            Log("Riga ordine accettata con avviso: offerta aperta propria di segno opposto, book con offerte di altri sufficienti (" + item + ")");
            ShowRowMessage(() => MessageBox.Show(this, item, Lang.T("Anglais - avviso wash trading (l'ordine è stato salvato)", "Anglais - wash trading warning (the order was saved)")));
        }
    }

    private static string NewOrdersTitle => Lang.T("Nuovi ordini", "New orders");

    // --- Statistics ---

    // The main window starts and stops the readings reacting to the tab switching.
    // The Tabs.SelectionChanged is also launched for the tabs of the inner panels:
    // discriminated by source (the inner panels are not Tabs controls).
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also returns when there is no live reader.
        if (!ReferenceEquals(e.Source, Tabs) || _live is null) return;
        var wantStats = Tabs.SelectedItem == TabStats;
        // Forces a read only when entering the tab. The flag is set before ForceMatches so that
        // the forced read sees it on.
        if (wantStats && !_live.StatsWanted)
        {
            _live.StatsWanted = true;
            _live.ForceMatches();
        }
        _live.StatsWanted = wantStats;
        if (wantStats) RenderStats();

        var wantActivity = Tabs.SelectedItem == TabAct;
        // Activity is forced on entry only for a range other than today.
        if (wantActivity && !_live.ActWanted && !_live.ActIsToday) _live.ForceActivity();
        _live.ActWanted = wantActivity;

        var wantTrades = Tabs.SelectedItem == TabTrades;
        // Same pattern as statistics. The info text stays as a placeholder until the trades
        // arrive.
        if (wantTrades && !_live.TradesWanted)
        {
            _live.TradesWanted = true;
            _live.ForceTrades();
            TxtTradesInfo.Text = Lang.T("Lettura della lista scambi in corso...", "Reading the trade list...");
        }
        _live.TradesWanted = wantTrades;
        if (wantTrades) RenderTrades();
    }

    /// <param name="force">After a filter: rebuilds even with the date already seen.</param>
    private void RenderTrades(bool force = false)
    {
        if (_live is null) return;
        var s = _live.Snapshot;
        // _tradesTime holds the read time last rendered. Unless forced, an unchanged read time
        // means nothing new to show.
        if (!force && s.TradesTime == _tradesTime) return;
        _tradesTime = s.TradesTime;

        // The product list: those of the day, plus the total.
        var prods = new List<string> { AllProducts };
        // AllProducts comes first, then the day's distinct products in order.
        prods.AddRange(s.Trades.Select(t => t.Product).Distinct().OrderBy(p => p));
        // The joined key lets the combo be rebuilt only when the product set changes, not on every
        // refresh.
        var key = string.Join("|", prods);
        if (key != _tradesProducts)
        {
            _tradesProducts = key;
            var selected = CmbTradesProd.SelectedItem as string;
            // Suppresses the combo's SelectionChanged while items are replaced. The old selection
            // is kept if it still exists, otherwise the first entry is selected.
            _updatingCombo = true;
            CmbTradesProd.ItemsSource = prods;
            CmbTradesProd.SelectedItem = selected is not null && prods.Contains(selected) ? selected : prods[0];
            _updatingCombo = false;
        }

        // An empty or invalid time parses to null and disables that bound. badTime below reports
        // invalid text that is not empty.
        var from = Schedule.ParseTime(TxtTradesFrom.Text);
        var to = Schedule.ParseTime(TxtTradesTo.Text);
        var prod = CmbTradesProd.SelectedItem as string;
        // Both bounds are inclusive. Sorting newest first makes list[0] the latest trade, shown as
        // "last".
        var list = s.Trades
            .Where(t => (from is null || t.Time.TimeOfDay >= from) && (to is null || t.Time.TimeOfDay <= to)
                     && (prod is null || prod == AllProducts || t.Product == prod))
            .OrderByDescending(t => t.Time)
            .Select(t => new TradeVm(t.Time, t.Product, t.Quantity, t.Price))
            .ToList();
        GridTrades.ItemsSource = list;

        if (list.Count == 0)
            TxtTradesSummary.Text = Lang.T("Nessuno scambio con questi filtri.", "No trades with these filters.");
        else
        {
            var qta = list.Sum(t => t.Quantita);
            // Weighted by quantity, and not by trade.
            var medio = qta > 0 ? list.Sum(t => t.Quantita * t.Prezzo) / qta : 0m;
            TxtTradesSummary.Text = Lang.T(
                $"{list.Count} scambi  |  quantità totale {ItNumber.Format(qta)} MW  |  prezzo medio ponderato {medio.ToString("0.000", It)}  |  " +
                $"min {ItNumber.Format(list.Min(t => t.Prezzo))} - max {ItNumber.Format(list.Max(t => t.Prezzo))}  |  ultimo {list[0].PrezzoT} alle {list[0].Ora}",
                $"{list.Count} trades  |  total quantity {ItNumber.Format(qta)} MW  |  weighted average price {medio.ToString("0.000", It)}  |  " +
                $"min {ItNumber.Format(list.Min(t => t.Prezzo))} - max {ItNumber.Format(list.Max(t => t.Prezzo))}  |  last {list[0].PrezzoT} at {list[0].Ora}")
                + ((prod is null || prod == AllProducts) ? Lang.T("  (medie su prodotti diversi: filtrare un prodotto per un prezzo medio significativo)", "  (averages across different products: filter one product for a meaningful average price)") : ""); // A single average on different products is meaningless
        }

        // Only text that is not blank and fails to parse counts as invalid.
        var badTime = (TxtTradesFrom.Text.Trim().Length > 0 && from is null) || (TxtTradesTo.Text.Trim().Length > 0 && to is null);
        TxtTradesInfo.Text = (badTime ? Lang.T("Orario non valido (usare ad esempio 17:00 o 17:29:30). ", "Invalid time (use e.g. 17:00 or 17:29:30). ") : "")
            + Lang.T($"Scambi di tutto il mercato del {s.TradesDay:dd/MM/yyyy}, letti alle {s.TradesTime:HH:mm:ss}",
                     $"Whole-market trades of {s.TradesDay:dd/MM/yyyy}, read at {s.TradesTime:HH:mm:ss}")
            + (s.TradesDay == DateTime.Today ? Lang.T(" (aggiornamento ogni 30 secondi).", " (updated every 30 seconds).") : ".")
            + Lang.T(" Controvalore giornaliero = quantità x prezzo x 24 ore. Clic sulle intestazioni per ordinare.",
                     " Daily value = quantity x price x 24 hours. Click the headers to sort.");
    }

    private void DpTrades_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Needs a selected date. It sets the date and forces a read, and the info text stays as a
        // placeholder until then.
        if (_live is null || DpTrades.SelectedDate is not { } d) return;
        _live.TradesDate = d;
        _live.ForceTrades();
        TxtTradesInfo.Text = Lang.T($"Lettura degli scambi del {d:dd/MM/yyyy} in corso...", $"Reading the trades of {d:dd/MM/yyyy}...");
    }

    private void TradesFilter_Changed(object sender, TextChangedEventArgs e)
    {
        // Forced because filtering does not change TradesTime, so an unforced render would return
        // early.
        if (_live is not null) RenderTrades(true);
    }

    private void CmbTradesProd_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the selection change that RenderTrades itself causes while it refills the combo.
        if (!_updatingCombo && _live is not null) RenderTrades(true);
    }

    private void BtnTradesRefresh_Click(object sender, RoutedEventArgs e) => _live?.ForceTrades();

    private void BtnTradesClear_Click(object sender, RoutedEventArgs e)
    {
        // Only empties the fields. Filters are read from them on the next render.
        TxtTradesFrom.Text = "";
        TxtTradesTo.Text = "";
    }

    // --- Activity ---

    /// FROM must not be after TO.
    private void DpAct_SelectedDateChanged(object? sender, SelectionChangedEventArgs? e)
    {
        // _updatingAct blocks the re-entry caused by this method moving the other picker. Both
        // dates are required.
        if (_updatingAct || _live is null || DpActFrom.SelectedDate is not { } from || DpActTo.SelectedDate is not { } to) return;
        if (from > to)
        {
            _updatingAct = true;
            // The picker just changed wins. Setting From to the 10th while To is the 5th moves To
            // to the 10th.
            if (sender == DpActFrom) DpActTo.SelectedDate = to = from; else DpActFrom.SelectedDate = from = to;
            _updatingAct = false;
        }
        _live.ActFrom = from;
        _live.ActTo = to;
        // Activity is forced only for a range other than today.
        if (!_live.ActIsToday) _live.ForceActivity();
        // Clearing _actKey makes Render rebuild the activity view.
        _actKey = ""; // rebuild with the new range
        Render();
    }

    private void BtnActToday_Click(object sender, RoutedEventArgs e)
    {
        _updatingAct = true;
        // Both pickers are set under the flag, and the range is applied once by the explicit call
        // below.
        DpActFrom.SelectedDate = DpActTo.SelectedDate = DateTime.Today;
        _updatingAct = false;
        DpAct_SelectedDateChanged(null, null);
    }
}
