/*
 * Handles the report and statistics side of the main window: it exports the activity and trade
 * grids to Excel, shows the MGP-PSV closing price for a chosen gas day, and draws the
 * matched-trade price chart with a hover tooltip and a Y axis fitted to the visible range.
 * Everything reads from the shared `_live` object and its current `Snapshot`. RenderStats redraws
 * the chart only when the snapshot's MatchTime changes, and rebuilds the product combo only when
 * the product set changes. DrawChart hooks the axis-change event once, so every zoom or pan queues
 * FitVisiblePrices on the Dispatcher.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DaldaRia.Core;
using DaldaRia.Core.Caldera;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;

namespace DaldaRia.App;

public partial class MainWindow : Window
{
    private void CmbActOp_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Does nothing while _updatingAct is set or before _live exists. Otherwise it clears
        // _actKey so the next Render starts from the newly chosen operation.
        if (_updatingAct || _live == null) return;
        _actKey = ""; // nuova operazione
        Render();
    }

    private void BtnActRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (_live == null) return;
        // A range ending today gets a normal refresh. A past range has to be re-read explicitly
        // through ForceActivity.
        if (_live.ActIsToday) _live.RefreshNow();
        else _live.ForceActivity();
    }

    private void BtnActExport_Click(object sender, RoutedEventArgs e)
    {
        if (_live == null || GridAct.ItemsSource == null) return;
        // Reads rows through the grid's default collection view, so the export follows the sort
        // and filter the user currently sees.
        var rows = CollectionViewSource.GetDefaultView(GridAct.ItemsSource)
            .Cast<ActivityRow>().ToList();
        var f = _live.ActFrom;
        var t = _live.ActTo;
        // A single day gives "del dd/MM/yyyy" and a range gives "dal … al …". This text is used
        // only in the log line.
        string period = f == t ? $"del {f:dd/MM/yyyy}" : $"dal {f:dd/MM/yyyy} al {t:dd/MM/yyyy}";
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Lang.T("Esporta attività in Excel", "Export activity to Excel"),
            Filter = Lang.T("Cartella di lavoro Excel (*.xlsx)|*.xlsx", "Excel workbook (*.xlsx)|*.xlsx"),
            FileName = f == t ? $"Attivita_CALDERA_{f:yyyyMMdd}.xlsx" : $"Attivita_CALDERA_{f:yyyyMMdd}-{t:yyyyMMdd}.xlsx",
            InitialDirectory = ExcelExport.DownloadsFolder(),
        };
        // ShowDialog returns null or false when the user cancels, and nothing is written.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            ExcelExport.SaveActivity(dlg.FileName, rows);
            Log($"Attività {period} esportata in Excel ({rows.Count} righe): {dlg.FileName}");
            if (Dialogs.Confirm(this,
                    Lang.T($"File salvato ({rows.Count} righe):\n{dlg.FileName}\n\nAprirlo adesso?",
                           $"File saved ({rows.Count} rows):\n{dlg.FileName}\n\nOpen it now?"),
                    Lang.T("Esporta in Excel", "Export to Excel"), false))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IO and access errors mean the workbook was not written. A file still open in Excel
            // is the usual case, so the message suggests closing it.
            Dialogs.Error(this, Lang.T("File non salvato: " + ex.Message +
                "\n\nSe il file è aperto in Excel, chiuderlo e riprovare.",
                "File not saved: " + ex.Message + "\n\nIf the file is open in Excel, close it and try again."), "DaldaRia");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Process.Start runs only after a successful save, so this error means the file exists
            // but could not be opened with its associated application.
            Dialogs.Error(this, Lang.T("File salvato ma non aperto: " + ex.Message, "File saved but not opened: " + ex.Message), "DaldaRia");
        }
    }

    private void BtnTradesExport_Click(object sender, RoutedEventArgs e)
    {
        var snap = _live?.Snapshot;
        // TradesDay stays null until a trade list has been read. The export is then refused with a
        // hint instead of writing an empty file.
        if (snap?.TradesDay == null || GridTrades.ItemsSource == null)
        {
            Dialogs.Info(this, Lang.T("Nessuna lista scambi letta: attendere la lettura o premere Aggiorna.",
                "No trade list read yet: wait for it or press Refresh."), "DaldaRia");
            return;
        }
        var from = TxtTradesFrom.Text.Trim();
        var to = TxtTradesTo.Text.Trim();
        var prod = (CmbTradesProd.SelectedItem as string) ?? AllProducts;
        // Builds the filter description. Both times empty gives "tutta la giornata; prodotto: X".
        // From "09:00" only gives "dalle 09:00; prodotto: X", because Trim drops the trailing
        // space.
        string period = (from.Length + to.Length == 0 ? Lang.T("tutta la giornata", "whole day")
            : ((from.Length > 0 ? Lang.T("dalle " + from + " ", "from " + from + " ") : "")
               + (to.Length > 0 ? Lang.T("alle " + to, "to " + to) : "")).Trim())
            + "; " + Lang.T("prodotto: ", "product: ") + prod;
        var rows = CollectionViewSource.GetDefaultView(GridTrades.ItemsSource)
            .Cast<TradeVm>().ToList();
        var day = snap.TradesDay.Value;
        // The file name gets a time suffix only when a time filter is set, with the colons
        // removed. From "09:00" to "12:30" gives "_0900-1230", and a missing end leaves "_0900-".
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Lang.T("Esporta lista scambi in Excel", "Export trade list to Excel"),
            Filter = Lang.T("Cartella di lavoro Excel (*.xlsx)|*.xlsx", "Excel workbook (*.xlsx)|*.xlsx"),
            FileName = $"Lista_scambi_CALDERA_{day:yyyyMMdd}"
                + (from.Length + to.Length > 0 ? "_" + from.Replace(":", "") + "-" + to.Replace(":", "") : "") + ".xlsx",
            InitialDirectory = ExcelExport.DownloadsFolder(),
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Passes the filter text and the read time so the workbook can record which day,
            // filter and reading it came from.
            ExcelExport.SaveTrades(dlg.FileName, rows, day, snap.TradesTime, period);
            Log($"Lista scambi del {day:dd/MM/yyyy} esportata in Excel ({rows.Count} righe): {dlg.FileName}");
            if (Dialogs.Confirm(this,
                    Lang.T($"File salvato ({rows.Count} scambi):\n{dlg.FileName}\n\nAprirlo adesso?",
                           $"File saved ({rows.Count} trades):\n{dlg.FileName}\n\nOpen it now?"),
                    Lang.T("Esporta in Excel", "Export to Excel"), false))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Error(this, Lang.T("File non salvato: " + ex.Message +
                "\n\nSe il file è aperto in Excel, chiuderlo e riprovare.",
                "File not saved: " + ex.Message + "\n\nIf the file is open in Excel, close it and try again."), "DaldaRia");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Dialogs.Error(this, Lang.T("File salvato ma non aperto: " + ex.Message, "File saved but not opened: " + ex.Message), "DaldaRia");
        }
    }

    // ====================== Statistiche ======================

    private void RenderStats()
    {
        // Assumes _live is already set; the caller must check this before calling RenderStats.
        var s = _live!.Snapshot;
        RenderPsv(s);
        GridInfo.ItemsSource = s.GasDays;
        // While GasDayTime is null the gas-day table has not been read yet, so a progress message
        // is shown instead of the read time.
        TxtInfo.Text = s.GasDayTime is { } t
            ? Lang.T($"Prezzo medio e quantità degli scambi per giorno gas (fonte: pagina Book del sito, sezione Info). '-' = dato non ancora disponibile. Letti alle {t:HH:mm:ss}.",
                     $"Average price and traded quantity by gas day (source: Book page of the website, Info section). '-' = not yet available. Read at {t:HH:mm:ss}.")
            : Lang.T("Lettura dei prezzi medi in corso...", "Reading average prices...");

        // grafico prezzi: nuovi dati da rileggere (e dunque il combo prodotti da rigenerare)
        if (s.MatchTime == _chartTime) return;
        // Storing the read time makes the next call skip the chart entirely until the snapshot
        // brings a new set of matches.
        _chartTime = s.MatchTime;
        var prods = s.Matches.Select(m => m.Product).Distinct().OrderBy(p => p).ToList();
        var comboProducts = new List<string> { AllProducts };
        comboProducts.AddRange(prods);
        // The product list (AllProducts first, then the distinct products sorted) is joined into
        // one string. This cheaply detects whether the combo needs new items.
        var key = string.Join("|", comboProducts);
        if (key != _chartProducts)
        {
            _chartProducts = key;
            var prev = CmbChartProd.SelectedItem as string;
            // _updatingCombo is raised while the items and selection are replaced, so the change
            // can be told apart from a user choice.
            _updatingCombo = true;
            CmbChartProd.ItemsSource = comboProducts;
            // Keeps the user's previous product if it still exists, otherwise falls back to the
            // first entry, AllProducts.
            CmbChartProd.SelectedItem = prev != null && comboProducts.Contains(prev) ? prev : comboProducts[0];
            _updatingCombo = false;
        }
        DrawChart();
    }

    // ---------------- Prezzo di chiusura MGP-PSV ----------------

    private void RenderPsv(LiveSnapshot s)
    {
        var gasDay = _live!.PsvGasDay.Date;
        var tradeDay = ClosingPrices.TradeDayFor(gasDay);              // MGP-PSV scambiato il giorno gas d-1
        // Weekend gas days share one product, so the label is generic. Other days are named MGP-
        // followed by the gas date.
        string prod = ClosingPrices.IsWeekend(gasDay) ? Lang.T("prodotto WE", "WE product")
            : $"MGP-{gasDay:yyyy-MM-dd}";
        string when = tradeDay.ToString("dddd dd/MM/yyyy", Lang.Culture);

        // A trade day still in the future cannot have a price yet, so the snapshot is not
        // consulted.
        if (tradeDay > DateTime.Today)
        {
            TxtPsvPrice.Text = "-";
            TxtPsvDetail.Text = Lang.T($"Il {prod} si negozia il {when}: il prezzo sarà disponibile dopo le 17:30 di quel giorno.",
                $"The {prod} is traded on {when}: the price will be available after 17:30 that day.");
            return;
        }
        var p = s.Psv;
        // A missing result, or one for a different gas day (e.g. just after the date picker
        // changed), is treated as still loading.
        if (p == null || p.GasDay != gasDay)
        {
            TxtPsvPrice.Text = "-";
            TxtPsvDetail.Text = Lang.T("Lettura degli scambi in corso...", "Reading trades...");
            return;
        }
        // Prefers the product name found in the trades and falls back to the computed label when
        // it is empty.
        string product = p.Product.Length > 0 ? p.Product : prod;
        if (p.Price is not { } closing)
        {
            TxtPsvPrice.Text = "-";
            // With no price, the message depends on timing. Before the close on the trade day the
            // price is pending; otherwise no trade was found after the close.
            TxtPsvDetail.Text = tradeDay == DateTime.Today && DateTime.Now.TimeOfDay < ClosingPrices.Close
                ? Lang.T($"Il prezzo del {product} sarà quello scambiato alle 17:30:00 di oggi (o nel primo secondo successivo): disponibile dalle 17:30.",
                         $"The {product} price will be the one traded at 17:30:00 today (or in the first following second): available from 17:30.")
                : Lang.T($"Nessuno scambio del {product} il {when} dalle 17:30:00 in poi.",
                         $"No {product} trade on {when} from 17:30:00 onwards.");
            return;
        }
        // Flags a price taken after the first second following the close. With Close at 17:30 as
        // the messages state, a trade at 17:30:01 raises no warning, while one at 17:30:02 does.
        bool lateFallback = p.Time is { } tt && tt > tradeDay + ClosingPrices.Close + TimeSpan.FromSeconds(1);
        // Formats with three decimals using the It culture, e.g. 32.5 becomes "32,500".
        TxtPsvPrice.Text = closing.ToString("#,##0.000", It) + " €/MWh";
        TxtPsvDetail.Text = Lang.T(product + ", negoziato " + when + ": ",
                                   product + ", traded " + when + ": ")
            + (p.Trades <= 1
                ? Lang.T($"scambio delle {p.Time:HH:mm:ss} ({ItNumber.Format(p.Quantity)} MW).",
                         $"trade at {p.Time:HH:mm:ss} ({ItNumber.Format(p.Quantity)} MW).")
                : Lang.T($"{p.Trades} scambi alle {p.Time:HH:mm:ss} ({ItNumber.Format(p.Quantity)} MW), media ponderata per quantità; media semplice {p.SimpleAverage?.ToString("#,##0.000", It)}.",
                         $"{p.Trades} trades at {p.Time:HH:mm:ss} ({ItNumber.Format(p.Quantity)} MW), quantity-weighted average; simple average {p.SimpleAverage?.ToString("#,##0.000", It)}."))
            + (lateFallback ? Lang.T(" ATTENZIONE: nessuno scambio alle 17:30:00 e 17:30:01, usato il primo successivo.",
                                     " WARNING: no trade at 17:30:00 and 17:30:01, the first following one is used.") : "")
            + (ClosingPrices.IsWeekend(gasDay) ? Lang.T(" Vale per sabato e domenica.", " Valid for Saturday and Sunday.") : "")
            + Lang.T($" Letto alle {s.PsvTime:HH:mm:ss}.", $" Read at {s.PsvTime:HH:mm:ss}.")
            + MidAt1730(tradeDay, product);
    }

    // Lato buy/sell del book alle 17:30 del giorno di negoziazione e loro media
    // bid/offer; solo informativo, in prova.
    private static string MidAt1730(DateTime tradeDay, string product)
    {
        // Missing sides print as "-" rather than an empty value.
        static string F(decimal? x) => x?.ToString("#,##0.000", It) ?? "-";
        try
        {
            // The positional pattern also fails on a null result, so no book data at that time
            // yields an empty suffix.
            if (Book1730.Read(tradeDay, product, ClosingPrices.Close) is not var (t, buy, sell)) return "";
            // The mid exists only when both sides are present: buy 30.100 and sell 30.300 give
            // 30.200.
            decimal? m = buy is { } b && sell is { } v ? (b + v) / 2 : null;
            return Lang.T($"\nIn prova - media bid/offer book CALDERA alle {t:HH:mm:ss}: {F(m)} (acquisto {F(buy)} / vendita {F(sell)}).",
                          $"\nTrial - CALDERA book bid/offer mid at {t:HH:mm:ss}: {F(m)} (bid {F(buy)} / ask {F(sell)}).");
        }
        catch (Exception ex) when (ex is IOException || ex is FormatException) { return ""; }
    }

    private void DpPsv_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a cleared picker (null date).
        if (_live == null || DpPsv.SelectedDate is not { } d) return;
        _live.PsvGasDay = d;
        _live.ForcePsv();
        // Renders at once so the panel moves straight to the new day's placeholder or loading
        // text, before the forced read completes.
        RenderPsv(_live.Snapshot);
    }

    private void BtnPsvRefresh_Click(object sender, RoutedEventArgs e) => _live?.ForcePsv();

    // Tooltip al passaggio del mouse: il punto più vicino (entro ~25 px) allo spostamento.
    private void Plot_MouseMove(object sender, MouseEventArgs e)
    {
        // With nothing plotted there is nothing to hover, so any visible tooltip is removed.
        if (_chartPoints.Count == 0) { HideTip(); return; }
        var pos = e.GetPosition(Plot);
        float scale = Plot.DisplayScale;
        var plt = Plot.Plot;
        MatchRow? best = null;
        double bestD = double.MaxValue;
        Pixel bestPx = default;
        foreach (var m in _chartPoints)
        {
            // GetPixel works in scaled pixels, while the mouse position is in WPF
            // device-independent units. Dividing by DisplayScale puts both in the same space: at
            // scale 1.5, pixel 300 becomes 200.
            var px = plt.GetPixel(new Coordinates(m.Time.ToOADate(), (double)m.Price));
            double dx = px.X / scale - pos.X, dy = px.Y / scale - pos.Y;
            double d2 = dx * dx + dy * dy;
            // Compares squared distances to avoid a square root; the 25 px limit becomes 625.
            if (d2 < bestD) { bestD = d2; best = m; bestPx = px; }
        }
        if (best == null || bestD > 25 * 25) { HideTip(); return; }

        TipText.Text = $"{best.Product}\n{best.Time:dd/MM/yyyy HH:mm:ss}\n"
            + Lang.T($"prezzo {ItNumber.Format(best.Price)} EUR/MWh\nquantità {ItNumber.Format(best.Quantity)} MW",
                     $"price {ItNumber.Format(best.Price)} EUR/MWh\nquantity {ItNumber.Format(best.Quantity)} MW");
        // The marker is centred on the point by offsetting half its size.
        float mx = bestPx.X / scale, my = bestPx.Y / scale;
        Canvas.SetLeft(TipMarker, mx - TipMarker.Width / 2);
        Canvas.SetTop(TipMarker, my - TipMarker.Height / 2);
        TipMarker.Visibility = TipBox.Visibility = Visibility.Visible;

        // box del tooltip accanto al punto, ma senza uscire dal grafico
        TipBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = TipBox.DesiredSize.Width, h = TipBox.DesiredSize.Height;
        // Flips the box to the left of the point when it would overflow the right edge. For mx
        // 700, w 150 and width 800, 700+14+150 = 864 > 800, so it is placed at 536.
        Canvas.SetLeft(TipBox, mx + 14 + w > Plot.ActualWidth ? mx - 14 - w : mx + 14);
        // Centres the box vertically on the point, clamped between the top and the bottom edge of
        // the plot.
        Canvas.SetTop(TipBox, Math.Max(0, Math.Min(my - h / 2, Plot.ActualHeight - h)));
    }

    private void Plot_MouseLeave(object sender, MouseEventArgs e) => HideTip();

    private void HideTip() => TipMarker.Visibility = TipBox.Visibility = Visibility.Collapsed;

    // ---------------- Zoom: scala Y sui prezzi visibili ----------------
    private void FitVisiblePrices()
    {
        // _fittingY blocks re-entry while this method is changing the limits itself.
        if (_fittingY) return;
        var plt = Plot.Plot;
        var xMin = plt.Axes.Bottom.Min;
        var xMax = plt.Axes.Bottom.Max;
        // The X axis holds OLE Automation dates, so matches are filtered on the same scale.
        var vis = _chartPoints.Where(m => m.Time.ToOADate() >= xMin && m.Time.ToOADate() <= xMax).ToList();
        if (vis.Count == 0) return;
        double ymin = (double)vis.Min(m => m.Price);
        double ymax = (double)vis.Max(m => m.Price);
        // The padding is 8% of the price span, with a minimum of 0.05. Prices 30 to 31 give 29.92
        // to 31.08; a single price of 30 gives 29.95 to 30.05.
        double pad = Math.Max((ymax - ymin) * 0.08, 0.05);
        // Setting the limits raises AxisLimitsChanged again, which queues another fit. This
        // equality check is what stops that cycle once the limits already match.
        if (Math.Abs(plt.Axes.Left.Min - (ymin - pad)) < 1e-9 && Math.Abs(plt.Axes.Left.Max - (ymax + pad)) < 1e-9)
            return; // già così
        _fittingY = true;
        try { plt.Axes.SetLimitsY(ymin - pad, ymax + pad); Plot.Refresh(); }
        finally { _fittingY = false; }
    }

    private void BtnChartReset_Click(object sender, RoutedEventArgs e)
    {
        // AutoScale must run first, because FitVisiblePrices reads the X limits it produces.
        Plot.Plot.Axes.AutoScale();   // tutta la serie, X e Y
        FitVisiblePrices();           // Y poi ristretto ai prezzi visibili
        Plot.Refresh();
    }

    private void DrawChart()
    {
        var snap = _live!.Snapshot;
        var sel = CmbChartProd.SelectedItem as string;
        // A null selection or AllProducts plots every match; otherwise only the chosen product's
        // matches are kept.
        var pts = sel == null || sel == AllProducts
            ? snap.Matches
            : snap.Matches.Where(m => m.Product == sel).ToList();

        var plt = Plot.Plot;
        // The handler is attached once; attaching it on every redraw would queue several fits per
        // axis change.
        if (!_chartHooked)
        {
            _chartHooked = true;
            // Dopo ogni zoom/spostamento: ri-fit sui prezzi visibili, posticipato sul Dispatcher.
            plt.RenderManager.AxisLimitsChanged += (_, _) => Dispatcher.BeginInvoke(() => FitVisiblePrices());
        }
        // _chartPoints is the list used by the tooltip and the Y fit, so it must match what is
        // plotted.
        _chartPoints = pts;
        // Clearing removes the previous scatters so a product switch does not pile up series.
        plt.Clear();
        // One scatter per product, each named in the legend.
        foreach (var g in pts.GroupBy(m => m.Product))
        {
            var sc = plt.Add.Scatter(g.Select(m => m.Time.ToOADate()).ToArray(),
                                     g.Select(m => (double)m.Price).ToArray());
            sc.LegendText = g.Key;
            sc.MarkerSize = 5;
            sc.LineWidth = 2;
        }
        // Axis style and labels are set only on the first draw, so they keep the language active
        // at that moment.
        if (!_chartStyled)
        {
            _chartStyled = true;
            plt.Axes.DateTimeTicksBottom();
            plt.Axes.Left.Label.Text = Lang.T("Prezzo (EUR/MWh)", "Price (EUR/MWh)");
            plt.Axes.Bottom.Label.Text = Lang.T("Ora abbinamento", "Match time");
            plt.ShowLegend(Edge.Top);
        }
        HideTip();
        // Autoscales and refreshes before fitting, so FitVisiblePrices sees the full X range of
        // the new data.
        plt.Axes.AutoScale();
        Plot.Refresh();
        FitVisiblePrices(); // Y sui prezzi visibili
        // The "last" entry is the last element of the list in its current order, and min and max
        // are taken over the plotted points only.
        TxtChart.Text = pts.Count == 0 ? Lang.T("Nessuno scambio " + snap.MatchPeriod, "No trades " + snap.MatchPeriod)
            : Lang.T($"{pts.Count} scambi {snap.MatchPeriod} (letti alle {snap.MatchTime:HH:mm:ss})" +
                     $"  |  ultimo: {pts[^1].Product} {pts[^1].Time:dd/MM HH:mm:ss} a {ItNumber.Format(pts[^1].Price)}" +
                     $"  |  min {ItNumber.Format(pts.Min(m => m.Price))} - max {ItNumber.Format(pts.Max(m => m.Price))}. Rotella del mouse: zoom sul periodo; trascinare: spostarsi nel tempo.",
                     $"{pts.Count} trades {snap.MatchPeriod} (read at {snap.MatchTime:HH:mm:ss})" +
                     $"  |  last: {pts[^1].Product} {pts[^1].Time:dd/MM HH:mm:ss} at {ItNumber.Format(pts[^1].Price)}" +
                     $"  |  min {ItNumber.Format(pts.Min(m => m.Price))} - max {ItNumber.Format(pts.Max(m => m.Price))}. Mouse wheel: zoom the period; drag: move in time.");
    }
}
