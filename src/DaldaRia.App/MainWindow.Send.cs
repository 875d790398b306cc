/*
 * Handles sending the order table to CALDERA: checking one row's guarantee use, sending at once,
 * writing orders into scheduled files, and removing them from those files. Sending and scheduling
 * both go through ValidateOrders, a wash-trade check, a guarantee check and a confirmation dialog,
 * and stop at the first one that fails or is declined. Scheduled files hold semicolon-separated
 * rows whose first field is a company code. Every edit touches only the rows of the ticked
 * companies (Checked) and leaves other companies' rows in place. A confirmed send or a saved
 * schedule clears _orders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using DaldaRia.Core;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;
using DaldaRia.Core.Operations;
using MessageBox = System.Windows.MessageBox;

namespace DaldaRia.App;

public partial class MainWindow : Window
{
    // ---------------------------------------------------------------------
    // Garanzia della singola riga: impegno di tutte le righe della stessa societa' contro la capienza GME
    // ---------------------------------------------------------------------

    private (bool Insufficient, List<string> Lines) RowGuaranteeCheck(OrderRowVm row)
    {
        // Returns (false, no lines) whenever the figure cannot be computed: the row has no
        // exposure, a row of the same operator in _orders lacks one, or no live guarantee is known
        // for the operator. A missing value therefore never reports a shortfall.
        if (RowExposure(row) is not { } mine || mine.Exposure is null)
            return (false, []);
        // Sums over every row in the table for the same operator, not just this row, because they
        // all draw on one GME capacity.
        var same = _orders.Select(RowExposure)
            .Where(x => x.HasValue && x.Value.Operator == mine.Operator)
            .Select(x => x.Value)
            .ToList();
        if (same.Any(i => i.Exposure is null))
            return (false, []);
        decimal? capacity = _live?.Snapshot.Guarantees.FirstOrDefault(g => g.OperatorCode == mine.Operator)?.Capacity;
        if (capacity is null)
            return (false, []);
        // Example: two rows of one operator with exposures 40,000 and 70,000 against a capacity of
        // 100,000 give a total of 110,000. The line then ends INSUFFICIENT and the first item is
        // true. A total equal to the capacity counts as OK.
        var total = same.Sum(i => i.Exposure.Value);

        // The "#,##0" pattern with ItNumber.It shows amounts rounded to whole euros, with group
        // separators.
        static string Eur(decimal s) => s.ToString("#,##0", ItNumber.It);

        var line = Lang.T(
            $"  {mine.Name}: impegno righe in tabella {Eur(total)} EUR su capienza GME {Eur(capacity.Value)} EUR -> {(total <= capacity ? "OK" : "INSUFFICIENTE")}",
            $"  {mine.Name}: use of the table rows {Eur(total)} EUR against GME capacity {Eur(capacity.Value)} EUR -> {(total <= capacity ? "OK" : "INSUFFICIENT")}");
        return (total > capacity, [line]);
    }

    // ---------------------------------------------------------------------
    // Invio immediato
    // ---------------------------------------------------------------------

    private async void BtnExecute_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no client or while another action is running (_busy).
        if (_client is null || _busy)
            return;
        RequestSigner();
        var title = Lang.T("Esegui subito", "Send now");
        var v = ValidateOrders(title);
        // ValidateOrders returns null when the table cannot be sent. The synchronous wash-trade
        // check runs before the awaited conflict check.
        if (v is null || WashTradeBlocked(v.Csv, title))
            return;
        // The conflict check can block outright or return a warning text. If it returns a warning,
        // the confirmation uses the warning dialog instead.
        var (blocked, openWarning) = await WashTradeConflictAsync(v.Csv);
        if (blocked)
            return;
        // Passing null treats no scheduled rows as replaced, so the new orders are counted on top
        // of those already scheduled. SaveScheduled uses the (path, codes) form for replacement.
        var (lines, insufficient) = GuaranteeCheck(v.Items, null);
        if (GuaranteeBlocked(insufficient, lines, Lang.T("ordini non inviati", "orders not sent"), title))
            return;
        // When the guarantee is short but GuaranteeBlocked lets it pass, InsufficientWarning is
        // put in front of the confirmation text.
        var msg = (insufficient ? InsufficientWarning : "") + Lang.T(
            $"Inviare SUBITO a CALDERA questi ordini?\n\n{string.Join("\n", v.Lines)}\n\n" +
            $"Garanzia (DTF 15 CALDERA, inclusi gli ordini già programmati):\n{string.Join("\n", lines)}\n\nGli ordini a prezzo di mercato verranno eseguiti.",
            $"Send these orders to CALDERA NOW?\n\n{string.Join("\n", v.Lines)}\n\n" +
            $"Guarantee (CALDERA DTF 15, including orders already scheduled):\n{string.Join("\n", lines)}\n\nMarket-price orders will be executed.");
        var caption = Lang.T("Conferma invio ordini", "Confirm order sending");
        if (!(openWarning != null
                ? Dialogs.ConfirmWithWarning(this, openWarning, msg, caption, false)
                : Dialogs.Confirm(this, msg, caption, true)))
            return;
        // The table is emptied as soon as the user confirms, before the send runs. From here on
        // the orders exist only in v.Csv and in the file written below.
        _orders.Clear();
        await RunActionAsync($"Invio {v.Csv.Count} ordini", async () =>
        {
            // Each send gets its own timestamped CSV in AppPaths.Work. OfferSender receives the
            // rows read back from that file, so what is sent matches what was written.
            var file = Path.Combine(AppPaths.Work, $"ordini_gui_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            OrderFile.Write(file, v.Csv);
            var log = ActionLog("caldera_offers");
            log.Write($"=== Invio immediato dalla finestra: {v.Csv.Count} ordini ===");
            var sw = Stopwatch.StartNew();
            // With CancellationToken.None no token can cancel the send. Only the ok flag of the
            // result becomes the action's outcome.
            var ok = (await new OfferSender(_client, _signer, log).RunAsync(
                OrderFile.Read(file),
                new OfferRunOptions
                {
                    OrdersFile = file,
                    ReuseSessions = true,
                    Description = Lang.T("invio immediato dalla finestra", "immediate send from the window"),
                },
                CancellationToken.None)).ok;
            // The stopwatch starts after the file is written, so the logged time covers reading,
            // sending and the GME reply.
            log.Write($"Tempo totale dal clic all'esito GME: {sw.Elapsed.TotalSeconds:0.0} s");
            return ok;
        });
    }

    // ---------------------------------------------------------------------
    // Programmazione: 17:29:58 standard oppure a un orario scelto
    // ---------------------------------------------------------------------

    private void BtnSchedule_Click(object sender, RoutedEventArgs e)
    {
        var v = ValidateOrders(Lang.T("Programma 17:29:58", "Schedule 17:29:58"));
        if (v is null)
            return;
        // Before Schedule.StandardCutoff the standard file goes out today, otherwise tomorrow. The
        // flag sets both the confirmation wording and the info message.
        var today = DateTime.Now.TimeOfDay < Schedule.StandardCutoff;
        var when = today
            ? Lang.T("OGGI alle 17:29:58 (ora GME)", "TODAY at 17:29:58 (GME time)")
            : Lang.T("DOMANI alle 17:29:58 (l'invio di oggi è già partito o sta per partire): verificare che i prodotti siano ancora validi domani",
                "TOMORROW at 17:29:58 (today's send has already started or is about to start): check that the products are still valid tomorrow");
        // Standard orders always go to the single AppPaths.StandardOrdersFile. The info box
        // appears only if SaveScheduled actually wrote it.
        if (SaveScheduled(v, AppPaths.StandardOrdersFile, when, "17:29:58"))
            Dialogs.Info(this,
                Lang.T("I deal programmati saranno eseguiti a partire dalle 17:29:58 (" + (today ? "oggi" : "domani") + ").",
                    "The scheduled deals will be executed from 17:29:58 (" + (today ? "today" : "tomorrow") + ")."),
                ScheduledTitle);
    }

    /// <summary>
    /// Schedules the table's orders for today at the time typed in TxtSchedTime. The time is parsed
    /// and checked against the clock and the other custom times before the orders are validated, so
    /// a bad time fails before any order check runs.
    /// </summary>
    private void BtnScheduleAt_Click(object sender, RoutedEventArgs e)
    {
        var title = Lang.T("Programma all'orario", "Schedule at time");
        if (Schedule.ParseTime(TxtSchedTime.Text) is not { } time)
        {
            Dialogs.Warn(this,
                Lang.T("Orario '" + TxtSchedTime.Text + "' non valido: indicare ad esempio 15:00 oppure 15:00:30.",
                    "Time '" + TxtSchedTime.Text + "' is not valid: enter for example 15:00 or 15:00:30."),
                title);
            return;
        }
        // Only custom files count as taken times, and the standard file is excluded. Each file's
        // Time is parsed back to a TimeSpan.
        var taken = Scheduled.Files().Where(f => !f.Standard).Select(f => TimeSpan.Parse(f.Time));
        // ValidateCustomTime returns null when the time is acceptable, or otherwise a message to
        // show.
        var error = Schedule.ValidateCustomTime(time, DateTime.Now, taken);
        if (error != null)
        {
            Dialogs.Warn(this, error, title);
            return;
        }
        var v = ValidateOrders(Lang.T($"Programma alle {time:hh\\:mm\\:ss}", $"Schedule at {time:hh\\:mm\\:ss}"));
        if (v is null)
            return;
        // The file name is built from today's date and the chosen time, so a custom schedule
        // always belongs to the current day.
        var path = Path.Combine(AppPaths.ScheduledOrders, Schedule.CustomFileName(DateTime.Today, time));
        if (SaveScheduled(v, path,
                Lang.T($"OGGI alle {time:hh\\:mm\\:ss} (ora GME)", $"TODAY at {time:hh\\:mm\\:ss} (GME time)"),
                time.ToString("hh\\:mm\\:ss")))
        {
            // The time box is cleared only after a successful save, so the entry stays available
            // after a cancel or a block.
            TxtSchedTime.Text = "";
            Dialogs.Info(this,
                Lang.T($"I deal programmati saranno eseguiti alle {time:hh\\:mm\\:ss} di oggi (ora GME).",
                    $"The scheduled deals will be executed today at {time:hh\\:mm\\:ss} (GME time)."),
                ScheduledTitle);
        }
    }

    /// <summary>
    /// Scrive gli ordini nel file programmato indicato. Se per le societa' spuntate ce ne sono gia', si sceglie se
    /// aggiungerli o sostituirli; le righe delle altre societa' restano come sono.
    /// </summary>
    private bool SaveScheduled(ValidatedOrders v, string path, string when, string timeLabel)
    {
        // Rows are split on their first ;-separated field. mine holds the existing rows of the
        // ticked companies; others is kept unchanged and written first.
        var codes = Checked.Select(c => c.Code).ToHashSet();
        var existing = OrderFile.ReadRawLines(path);
        var mine = existing.Where(l => codes.Contains(l.Split(';')[0])).ToList();
        var others = existing.Where(l => !codes.Contains(l.Split(';')[0])).ToList();
        var title = Lang.T("Programma " + timeLabel, "Schedule " + timeLabel);
        if (WashTradeBlocked(v.Csv, title))
            return false;
        // The first check assumes the ticked companies' rows in this file are replaced. If even
        // that fails, GuaranteeBlocked can stop here, because neither choice could pass.
        var (replaceLines, replaceInsufficient) = GuaranteeCheck(v.Items, (path, codes));
        if (GuaranteeBlocked(replaceInsufficient, replaceLines, Lang.T("ordini non programmati", "orders not scheduled"), title))
            return false;
        // The second check assumes the new orders are added to everything already scheduled. If
        // these companies have no existing rows, adding is the only outcome and the check applies
        // at once. Otherwise it waits for the user's choice.
        var (lines, insufficient) = GuaranteeCheck(v.Items, null);
        if (mine.Count == 0 && GuaranteeBlocked(insufficient, lines, Lang.T("ordini non programmati", "orders not scheduled"), title))
            return false;
        var msg = (insufficient ? InsufficientWarning : "") + Lang.T(
            $"Programmare questi ordini?\n\n{string.Join("\n", v.Lines)}\n\nVerranno inviati {when} dal task pianificato.\n" +
            $"Il prezzo di mercato verrà calcolato sul book al momento dell'invio (delta in vigore a quel momento, ora {Fmt(Delta)}).\n\n" +
            $"Garanzia (DTF 15 CALDERA, stima sul book attuale, inclusi gli ordini già programmati):\n{string.Join("\n", lines)}",
            $"Schedule these orders?\n\n{string.Join("\n", v.Lines)}\n\nThey will be sent {when} by the scheduled task.\n" +
            $"The market price will be computed on the book at the time of sending (delta in force at that time, now {Fmt(Delta)}).\n\n" +
            $"Guarantee (CALDERA DTF 15, estimate on the current book, including orders already scheduled):\n{string.Join("\n", lines)}");

        List<string> rows;
        if (mine.Count > 0)
        {
            msg += Lang.T(
                       $"\n\nCi sono già {mine.Count} ordini programmati alle {timeLabel} per le società spuntate.\nSÌ = aggiungere a quelli già programmati\nNO = sostituirli\nANNULLA = non fare nulla",
                       $"\n\nThere are already {mine.Count} orders scheduled at {timeLabel} for the ticked companies.\nYES = add to those already scheduled\nNO = replace them\nCANCEL = do nothing")
                   + (insufficient
                       ? Lang.T("\n\n(la garanzia basta solo SOSTITUENDO gli ordini già programmati: aggiungendoli l'operazione verrà bloccata)",
                           "\n\n(the guarantee is enough only by REPLACING the orders already scheduled: adding them, the operation will be blocked)")
                       : "");
            // Cancel is the default result. Yes keeps the existing rows and appends the new ones;
            // No replaces them with the new ones.
            var answer = MessageBox.Show(this, msg, Lang.T("Programma ordini", "Schedule orders"),
                MessageBoxButton.YesNoCancel,
                insufficient ? MessageBoxImage.Warning : MessageBoxImage.Question,
                MessageBoxResult.Cancel);
            if (answer == MessageBoxResult.Cancel)
                return false;
            rows = answer == MessageBoxResult.Yes ? [.. mine, .. v.Csv] : v.Csv;
            // Adding puts more than v.Csv into the file, so the wash-trade check reruns on the
            // whole resulting file. The adding guarantee result is applied at this point.
            if (answer == MessageBoxResult.Yes && WashTradeBlocked([.. others, .. rows], title))
                return false;
            if (answer == MessageBoxResult.Yes && GuaranteeBlocked(insufficient, lines,
                    Lang.T("ordini non aggiunti a quelli già programmati", "orders not added to those already scheduled"), title))
                return false;
        }
        else
        {
            if (!Dialogs.Confirm(this, msg, Lang.T("Programma ordini", "Schedule orders"), insufficient))
                return false;
            rows = v.Csv;
        }

        // The whole file is rewritten: other companies' rows first, then the kept or replacing
        // rows of the ticked companies.
        OrderFile.Write(path, [.. others, .. rows]);
        _orders.Clear();
        Log($"Ordini programmati per le {timeLabel} (societa' spuntate): {rows.Count}");
        _schedStamp = "#";
        // Switches to the scheduled tab so the saved orders are shown.
        Tabs.SelectedItem = TabSched;
        return true;
    }

    /// <summary>
    /// Toglie dai file programmati (quelli selezionati nella griglia, o tutti se nessuno e' selezionato) le righe
    /// delle societa' spuntate, archiviandole.
    /// </summary>
    private void BtnUnschedule_Click(object sender, RoutedEventArgs e)
    {
        var codes = Checked.Select(c => c.Code).ToHashSet();
        // With no rows selected in GridSched, every scheduled file is searched. Distinct removes
        // repeated paths from the selection.
        var sel = GridSched.SelectedItems.Cast<ScheduledVm>().Select(x => x.Path).Distinct().ToList();
        // Each candidate file is paired with its ticked-company rows, and files with none are
        // dropped, so the summary lists only files that will change.
        var found = Scheduled.Files()
            .Where(f => sel.Count == 0 || sel.Contains(f.Path))
            .Select(f => (Sched: f, Lines: OrderFile.ReadRawLines(f.Path).Where(l => codes.Contains(l.Split(';')[0])).ToList()))
            .Where(x => x.Lines.Count > 0)
            .ToList();
        var title = Lang.T("Annulla programmazione", "Cancel schedule");
        if (found.Count == 0)
        {
            Dialogs.Info(this,
                Lang.T("Non ci sono ordini programmati per le società spuntate.", "There are no scheduled orders for the ticked companies."),
                title);
            return;
        }
        var summary = string.Join("\n", found.Select(p =>
            Lang.T($"  {p.Lines.Count} ordini alle {p.Sched.Time}", $"  {p.Lines.Count} orders at {p.Sched.Time}")));
        if (!Dialogs.Confirm(this,
                Lang.T("Eliminare questi ordini programmati delle società spuntate?\n\n" + summary,
                    "Delete these scheduled orders of the ticked companies?\n\n" + summary),
                title, true))
            return;
        // Each file is read again here to get the rows to keep. The removed rows are archived
        // before the file is rewritten, or deleted when nothing is left.
        foreach (var (sched, lines) in found)
        {
            var remaining = OrderFile.ReadRawLines(sched.Path).Where(l => !codes.Contains(l.Split(';')[0])).ToList();
            // The archive name is the file's name, followed by the current timestamp and the
            // suffix _annullato.
            var name = $"{Path.GetFileNameWithoutExtension(sched.Path)}_{DateTime.Now:yyyyMMdd_HHmmss}_annullato";
            var archived = CompanyFolders.ArchiveLines(lines, name, null);
            if (remaining.Count > 0)
                OrderFile.Write(sched.Path, remaining);
            else
                File.Delete(sched.Path);
            Log($"Programmazione delle {sched.Time} annullata: {lines.Count} ordini non inviati, archiviati in {string.Join(", ", archived)}");
        }
        _schedStamp = "#";
    }
}
