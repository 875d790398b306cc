/*
 * Builds xlsx workbooks with ClosedXML from rows the caller has already loaded. SaveTrades defines
 * five columns and six summary formulas, then hands them to the generic Save. Save writes a title,
 * note lines, a header row at Head, the data rows, an Excel table and a summary block to the right
 * of the data. SaveActivity writes a flat "DailyActivity" sheet with one column per field.
 * NumberCell and IdCell store a string as a number when it parses. DownloadsFolder picks a target
 * directory. LiveSnapshot is a plain holder of timestamps, lists and dictionaries with no logic of
 * its own.
 */
using System.IO;
using ClosedXML.Excel;
using DaldaRia.Core;
using DaldaRia.Core.Caldera;

namespace DaldaRia.App;

/// <summary>
/// Esporta in xlsx (ClosedXML) la lista scambi con il suo riepilogo e il dettaglio attività.
/// Il file è costruito localmente dalle righe già caricate.
/// </summary>
public static class ExcelExport
{
    // Intestazione: riga 1 titolo, righe 2-4 note, tabella dati dalla riga 5.
    private const int Head = 5;

    // La cartella Download è la Known Folder {374DE290-…} (SHGetKnownFolderPath),
    // che puo' stare anche su OneDrive. Senza, si ripiega su "Downloads" del profilo e poi sui Documenti.
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(in Guid id, uint flags, IntPtr token, out string path);

    /// <summary>
    /// Tries three locations in order: the shell known folder, then the profile's "Downloads", then
    /// Documents. The shell path is used only if the call returns 0 and the directory exists. Any
    /// exception from the native call, for example when shell32 cannot be loaded, is swallowed so
    /// the fallbacks still run.
    /// </summary>
    public static string DownloadsFolder()
    {
        // The GUID is the known-folder id for the Downloads folder.
        var downloadsId = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        try
        {
            if (SHGetKnownFolderPath(downloadsId, 0, IntPtr.Zero, out var p) == 0 && Directory.Exists(p))
                return p;
        }
        catch { /* torna a ritroso */ }

        // The Documents path is returned without checking that it exists, so it is the last
        // resort.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        return Directory.Exists(downloads)
            ? downloads
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    /// <summary>
    /// The summary formulas address columns by letter, so they depend on the order of cols: C is
    /// quantity, D is price and E is value. Reordering or inserting a column silently shifts what
    /// the formulas read. A null readAt formats as an empty time in the note.
    /// </summary>
    public static void SaveTrades(string path, IReadOnlyList<TradeVm> trades, DateTime day, DateTime? readAt, string filters)
    {
        // A null format leaves the product column without a number format. The formats are applied
        // only when there is at least one row.
        var cols = new Col<TradeVm>[]
        {
            new(Lang.T("Ora", "Time"), 11, "hh:mm:ss", t => t.Time),
            new(Lang.T("Prodotto", "Product"), 18, null, t => t.Prodotto),
            new(Lang.T("Quantità (MW)", "Quantity (MW)"), 15, "#,##0", t => t.Quantita),
            new(Lang.T("Prezzo (€/MWh)", "Price (€/MWh)"), 16, "#,##0.000", t => t.Prezzo),
            new(Lang.T("Controvalore (€)", "Value (€)"), 18, "#,##0", t => t.Controvalore),
        };
        // righe dati: dalla 6 (prima dopo l'intestazione di colonna) per tutte le righe
        int first = Head + 1, last = Head + Math.Max(trades.Count, 1);
        // With 3 trades, first=6 and last=8, so the formulas cover rows 6..8. With 0 trades,
        // Math.Max keeps the range at the single row 6, but Save then writes no summary at all.
        // The weighted average is sum(qty×price)/sum(qty), so a zero total quantity shows Excel's
        // #DIV/0!.
        Save(path, Lang.T("Lista scambi", "Trade list"),
             Lang.T($"Lista scambi CALDERA del {day:dd/MM/yyyy}", $"CALDERA trade list of {day:dd/MM/yyyy}"),
             new[]
             {
                 Lang.T("Filtri: " + filters, "Filters: " + filters),
                 Lang.T($"Scambi di tutto il mercato letti dal sito GME alle {readAt:HH:mm:ss}. Controvalore giornaliero = quantità x prezzo x 24 ore.",
                        $"Trades of the whole market read from the GME website at {readAt:HH:mm:ss}. Daily value = quantity x price x 24 hours.")
             },
             trades, cols, Lang.T("Nessuno scambio con i filtri scelti.", "No trades with the chosen filters."),
             new[]
             {
                 (Lang.T("Numero di scambi", "Number of trades"), $"COUNT(C{first}:C{last})", "#,##0"),
                 (Lang.T("Quantità totale (MW)", "Total quantity (MW)"), $"SUM(C{first}:C{last})", "#,##0"),
                 (Lang.T("Prezzo medio ponderato (€/MWh)", "Weighted average price (€/MWh)"), $"SUMPRODUCT(C{first}:C{last},D{first}:D{last})/SUM(C{first}:C{last})", "#,##0.000"),
                 (Lang.T("Prezzo minimo (€/MWh)", "Minimum price (€/MWh)"), $"MIN(D{first}:D{last})", "#,##0.000"),
                 (Lang.T("Prezzo massimo (€/MWh)", "Maximum price (€/MWh)"), $"MAX(D{first}:D{last})", "#,##0.000"),
                 (Lang.T("Controvalore totale (€)", "Total value (€)"), $"SUM(E{first}:E{last})", "#,##0"),
             });
    }

    /// <summary>Dettaglio attività: foglio "DailyActivity" con una colonna per campo.</summary>
    public static void SaveActivity(string path, IReadOnlyList<ActivityRow> rows)
    {
        // Each entry pairs a header with a selector that yields the cell value. "Timestamp" must
        // remain the 8th entry, because the date format below targets column 8 by index.
        var cols = new (string Head, Func<ActivityRow, XLCellValue> Val)[]
        {
            ("ProductCode", a => a.Product),
            ("Contracts", a => NumberCell(a.Quantity)),
            ("OperationType", a => a.Type),
            ("Price", a => NumberCell(a.Price)),
            ("CashEquivalents", a => NumberCell(a.Value)),
            ("MarketPlayerName", a => a.OperatorName),
            ("Status", a => a.Status),
            // istante di inserimento dell'offerta: si usa la data vera quando c'è
            // e non il solo orario, così il foglio resta ordinabile/confrontabile per giorno
            ("Timestamp", a => a.When == DateTime.MinValue ? a.Time : a.When),
            ("OTCMarketPlayerName", a => a.OtcMarketPlayerName),
            ("OfferMode", a => a.OfferMode),
            ("UserCode", a => a.User),
            ("Volumes", a => NumberCell(a.Volumes)),
            ("Operation", a => a.Operation),
            ("OfferId", a => IdCell(a.OfferId)),
            ("MatchId", a => IdCell(a.MatchId)),
            ("Code", a => a.Code),
            ("Notes", a => a.Notes),
            ("CancellationNotes", a => a.CancellationNotes),
            ("Cancellation", a => a.Cancellation),
            ("Action", a => a.Action),
            ("InAuction", a => a.InAuction ? "true" : "false"),
        };
        // The header goes in row 1 and data starts at row 2. When the loop ends, r is rows.Count +
        // 2.
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("DailyActivity");
        for (int i = 0; i < cols.Length; i++) ws.Cell(1, i + 1).Value = cols[i].Head;
        int r = 2;
        foreach (var a in rows)
        {
            for (int i = 0; i < cols.Length; i++) ws.Cell(r, i + 1).Value = cols[i].Val(a);
            r++;
        }
        // intestazione verde, bordi su tutta la tabella, fasce, "Timestamp" come data
        var last = Math.Max(r - 1, 1);
        // With no rows, r stays 2 and last becomes 1, so borders and styling cover only the header
        // row.
        var all = ws.Range(1, 1, last, cols.Length);
        all.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
        all.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetInsideBorder(XLBorderStyleValues.Thin);
        all.Style.Border.SetOutsideBorderColor(XLColor.Black).Border.SetInsideBorderColor(XLColor.Black);
        var head = ws.Range(1, 1, 1, cols.Length);
        // Only the header gets the green fill, white bold font and black thin grid on top of the
        // shared left alignment.
        head.Style.Font.SetBold().Font.SetFontColor(XLColor.White).Fill.SetBackgroundColor(XLColor.FromHtml("#90EE90"));
        // Even sheet rows 2, 4, 6 … get grey bands. Row 1 is never banded, so the header fill is
        // kept.
        for (int i = 2; i <= last; i += 2)
            ws.Range(i, 1, i, cols.Length).Style.Fill.SetBackgroundColor(XLColor.FromHtml("#D3D3D3"));
        // The date format is skipped when there are no data rows, since row 2 would lie below
        // last.
        if (rows.Count > 0) ws.Range(2, 8, last, 8).Style.NumberFormat.Format = "dd/mm/yyyy hh:mm";
        // Widths are fitted only after all values and formats are set, so they match the displayed
        // text.
        ws.Columns(1, cols.Length).AdjustToContents();
        wb.SaveAs(path);
    }

    /// <summary>
    /// Navy colours the title, header and summary frame, Soft shades alternate summary rows, and
    /// Muted colours the notes.
    /// </summary>
    private static readonly XLColor Navy = XLColor.FromHtml("#1F3A5F"), Soft = XLColor.FromHtml("#F2F5F8"), Muted = XLColor.FromHtml("#5F6B7A");

    // numero se leggibile, altrimenti testo com'e'
    internal static XLCellValue NumberCell(string s) =>
        ItNumber.Parse(s) is { } n ? n : s;

    // come NumberCell() ma per gli id: intero se leggibile, altrimenti testo com'e'
    internal static XLCellValue IdCell(string s) =>
        long.TryParse(s, out var n) ? n : s;

    /// <summary>
    /// Width is in Excel column-width units. Value turns one row into a cell value. A null Format
    /// leaves the column's number format untouched.
    /// </summary>
    private sealed record Col<T>(string Title, double Width, string? Format, Func<T, XLCellValue> Value);

    /// <summary>
    /// The layout is fixed: title in row 1, notes from row 2, column headers at row Head (5), data
    /// from Head+1. This means more than three notes would run into the header row.
    /// </summary>
    private static void Save<T>(string path, string sheet, string title, string[] notes,
                                IReadOnlyList<T> rows, Col<T>[] cols, string empty,
                                (string Label, string Formula, string Format)[] summary)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(sheet);
        // font generale Calibri 10
        ws.Style.Font.FontName = "Calibri";
        // Sheet-level font settings act as the default for every cell not styled later.
        ws.Style.Font.FontSize = 10;
        ws.Cell(1, 1).Value = title;
        ws.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(Navy);
        // SetValue returns the cell, so the note's grey colour is applied in the same chain.
        for (int i = 0; i < notes.Length; i++) ws.Cell(2 + i, 1).SetValue(notes[i]).Style.Font.SetFontColor(Muted);
        for (int i = 0; i < cols.Length; i++) { ws.Cell(Head, i + 1).Value = cols[i].Title; ws.Column(i + 1).Width = cols[i].Width; }
        int r = Head + 1;
        foreach (var t in rows)
        {
            for (int i = 0; i < cols.Length; i++) ws.Cell(r, i + 1).Value = cols[i].Value(t);
            r++;
        }
        // With no rows, last equals Head and no table is created.
        int last = r - 1;
        if (rows.Count > 0)
        {
            // Excel table names cannot contain spaces, so the sheet name is stripped. "Lista
            // scambi" becomes "Listascambi" and "Trade list" becomes "Tradelist".
            var tbl = ws.Range(Head, 1, last, cols.Length).CreateTable(sheet.Replace(" ", "").Replace("à", "a"));
            tbl.Theme = XLTableTheme.TableStyleLight9;        // intestazione blu + righe a fasce
            tbl.ShowRowStripes = true;
            // Number formats are set per column, only for columns that declare one, and only over
            // the data rows.
            for (int i = 0; i < cols.Length; i++)
                if (cols[i].Format is { } f) ws.Range(Head + 1, i + 1, last, i + 1).Style.NumberFormat.Format = f;
        }
        else ws.Cell(Head + 1, 1).Value = empty;
        // Applied after the table theme in both branches, so the header row always has the navy
        // fill.
        ws.Range(Head, 1, Head, cols.Length).Style.Font.SetBold().Font.SetFontColor(XLColor.White).Fill.SetBackgroundColor(Navy);

        if (rows.Count > 0)
        {
            // The summary block skips one narrow spacer column. With 5 data columns, column 6 is
            // the spacer, labels go in column 7 and values in column 8.
            int lc = cols.Length + 2, vc = lc + 1;
            ws.Column(lc - 1).Width = 3;
            ws.Column(lc).Width = 32; ws.Column(vc).Width = 16;
            ws.Cell(Head, lc).Value = Lang.T("Riepilogo", "Summary");
            // The "Summary" heading is merged across the label and value columns on the header
            // row.
            ws.Range(Head, lc, Head, vc).Merge().Style.Font.SetBold().Font.SetFontColor(XLColor.White).Fill.SetBackgroundColor(Navy);
            for (int i = 0; i < summary.Length; i++)
            {
                ws.Cell(Head + 1 + i, lc).Value = summary[i].Label;
                // The formula is written as an A1-style string and evaluated by Excel when the
                // file is opened, not here.
                ws.Cell(Head + 1 + i, vc).FormulaA1 = summary[i].Formula;
                ws.Cell(Head + 1 + i, vc).Style.NumberFormat.Format = summary[i].Format;
                // Odd-indexed entries (the 2nd, 4th …) are shaded to band the block.
                if (i % 2 == 1) ws.Range(Head + 1 + i, lc, Head + 1 + i, vc).Style.Fill.SetBackgroundColor(Soft);
            }
            // The frame runs from the header row down to the last summary row. For six entries
            // that is rows 5..11.
            ws.Range(Head, lc, Head + summary.Length, vc).Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetOutsideBorderColor(Navy);
        }
        // Freezing rows 1..Head keeps the title, notes and column headers visible while scrolling.
        ws.SheetView.FreezeRows(Head);
        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // One page wide and any number of pages tall, so only the width is shrunk to fit.
        ws.PageSetup.FitToPages(1, 0);
        // Each printed page repeats the column-header row.
        ws.PageSetup.SetRowsToRepeatAtTop(Head, Head);
        wb.SaveAs(path);
    }

}

/// <summary>Stato osservabile destinato all'interfaccia. Niente WPF qui.</summary>
public sealed class LiveSnapshot
{
    // Ordini
    public DateTime? BookTime { get; set; }
    /// <summary>
    /// Collections start empty rather than null. The setters still accept any value, including
    /// null.
    /// </summary>
    public List<BookRow> Book { get; set; } = new();
    public DateTime? ListTime { get; set; }
    public List<OpenOrder> Open { get; set; } = new();
    public List<ActivityRow> Activity { get; set; } = new();
    public DateTime? GuaranteeTime { get; set; }
    public List<GuaranteeSummary> Guarantees { get; set; } = new();
    public string? GuaranteeError { get; set; }
    public DateTime? MatchTime { get; set; }

    // Dati di mercato
    public DateTime? PsvTime { get; set; }
    public ClosingPrice? Psv { get; set; }
    public DateTime? GasDayTime { get; set; }
    public List<GasDayInfo> GasDays { get; set; } = new();

    // Scambi del giorno
    public DateTime? TradesDay { get; set; }
    public DateTime? TradesTime { get; set; }
    public List<MatchRow> Trades { get; set; } = new();

    // Dettaglio attività
    public DateTime? ActRangeTime { get; set; }
    /// <summary>
    /// The period is null until it is assigned.
    /// </summary>
    public (DateTime From, DateTime To)? ActRangePeriod { get; set; }
    public List<ActivityRow> ActRange { get; set; } = new();
    public Dictionary<string, ProductInfo> Products { get; set; } = new();
    public Dictionary<string, decimal> ControlPrices { get; set; } = new();
    public Dictionary<string, decimal> Alphas { get; set; } = new();
    public List<MatchRow> Matches { get; set; } = new();
    /// <summary>
    /// MatchPeriod is a plain string that starts as empty.
    /// </summary>
    public string MatchPeriod { get; set; } = "";
}
