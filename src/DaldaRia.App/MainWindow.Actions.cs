using ClosedXML.Excel;
using DaldaRia.App;
using DaldaRia.Core;
using DaldaRia.Core.Config;
using DaldaRia.Core.Licensing;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;
using DaldaRia.Core.SmartCard;
using ScottPlot;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using UserControl = System.Windows.Controls.UserControl;

namespace DaldaRia.App;

public partial class MainWindow : Window
{
    private readonly LicenseResult _license;
    private readonly FileLog _guiLog = new("caldera_gui");
    private readonly ObservableCollection<OrderRowVm> _orders = new();
    private readonly ObservableCollection<CompanyVm> _companies = new();
    private readonly Dictionary<string, (decimal? bid, decimal? ask, string bidDir, string askDir)> _bookPrev = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private CalderaConnection? _connection;
    private CalderaClient? _client;
    private LiveData? _live;
    private string? _openKey;
    private string? _actKey;
    private string? _schedStamp;
    private string? _chartProducts;
    private DateTime? _chartTime;
    private bool _connected;
    private bool _updatingCombo;
    private string _baseTitle = "";
    private bool _rowMessage;
    private DateTime? _tradesTime;
    private string? _tradesProducts;
    private bool _updatingAct;
    private const string ActOpAll = "(tutte)";
    private List<MatchRow> _chartPoints = new();
    private bool _fittingY;
    private bool _chartHooked;
    private bool _chartStyled;
    // Firma digitale su smart card: il processo viene tenuto vivo tra un invio e l'altro, chiuso dopo SignerIdle
    // di inattività e nella fascia riservata agli invii automatici.
    private readonly SignerHost _signer = new();
    private bool _busy;
    // Momento dell'ultima richiesta di firma: il processo si apre solo se richiesto negli ultimi SignerIdle.
    private DateTime _signerWanted = DateTime.Now;
    private bool _signerOpening;
    private bool _keepAliveRunning;
    private DateTime _lastKeepAlive = DateTime.MinValue;

    private void InitActions()
    {
        // Selecting an open order counts as a signing request, so the signer can be ready before a
        // revoke or modify.
        GridOpen.SelectionChanged += (_, _) => { if (GridOpen.SelectedItems.Count > 0) RequestSigner(); };
    }

    private void RequestSigner() => _signerWanted = DateTime.Now;

    // Fascia riservata agli invii automatici: in questi momenti il processo di firma non resta aperto e non viene aperto.
    private bool SignerQuietNow()
    {
        TimeSpan now = DateTime.Now.TimeOfDay;
        // finestre comuni a tutti.
        if (Schedule.InWindow(now, Schedule.SignerQuietWindows)) return true;
        // i programmati con orario personalizzato: la fascia va da tre minuti prima a un minuto dopo l'invio previsto.
        foreach (var f in Scheduled.Files().Where(f => !f.Standard))
        {
            // TimeSpan.Parse throws on a malformed Time, and this check runs on every ManageSigner
            // call. For example, 17:30 gives a quiet band from 17:27 up to, but not including,
            // 17:31.
            TimeSpan t = TimeSpan.Parse(f.Time);
            if (now >= t - TimeSpan.FromMinutes(3) && now < t + TimeSpan.FromMinutes(1)) return true;
        }
        return false;
    }

    // Mantiene aperte le sessioni delle società del client mentre la firma è aperta, così un'interrogazione non
    // arriva a sessione scaduta; al più una volta ogni 45 secondi, per non affaticare il GME.
    private void KeepSessionsAlive()
    {
        var c = _client;
        // _keepAliveRunning prevents overlapping runs. The 45 s interval counts from the start of
        // the previous run, not from its end.
        if (c is null || _keepAliveRunning || (DateTime.Now - _lastKeepAlive).TotalSeconds < 45) return;
        _lastKeepAlive = DateTime.Now;
        _keepAliveRunning = true;
        List<string> codes = c.Operators.Select(o => o.Code).ToList();
        Task.Run(async () =>
        {
            // Errors are ignored. The next attempt comes at least 45 s later, and only while the
            // signer is open.
            try { foreach (string code in codes) await _client!.SessionForAsync(code, _cts.Token); }
            catch (Exception) { }
            finally { _keepAliveRunning = false; }
        });
    }

    // Gestisce la firma digitale: la apre quando è stata richiesta negli ultimi 10 minuti, la chiude dopo 10 minuti
    // senza uso oppure nella fascia riservata agli invii automatici.
    private void ManageSigner()
    {
        // Nothing is opened or closed while an action is running, so the signer cannot be closed
        // while an action is signing.
        if (!_connected || _busy) return;
        if (_signer.IsOpen) KeepSessionsAlive();
        bool quiet = SignerQuietNow();
        // Idle time counts from the later of the last request and the last use.
        DateTime signerAt = _signerWanted > _signer.LastUse ? _signerWanted : _signer.LastUse;
        // Chiuso quando: siamo nella fascia riservata agli invii automatici oppure è inutilizzato da 10 minuti
        // (compreso il caso del processo partito ma mai chiamato).
        if (_signer.IsOpen && (quiet || DateTime.Now - signerAt > SignerIdle))
        {
            _signer.Close();
            Log(quiet ? "Firma chiusa (fascia riservata agli invii automatici)" : "Firma chiusa (inutilizzata da 10 minuti)");
            return;
        }
        // Si apre solo quando serve davvero: una firma richiesta negli ultimi 10 minuti (_signerWanted),
        // fuori dalla fascia riservata.
        if (!_signer.IsOpen && !_signerOpening && !quiet && DateTime.Now - _signerWanted < SignerIdle)
        {
            _signerOpening = true;
            Task.Run(() =>
            {
                try
                {
                    long ms = _signer.Open();
                    Dispatcher.BeginInvoke(() => Log($"Firma pronta sulla chiavetta ({ms} ms)"));
                }
                catch (Exception e)
                {
                    // niente tentativi automatici in loop (PIN errato = blocco chiave): una prossima richiesta
                    // riproverà quando l'operatore è davvero presente.
                    _signerWanted = DateTime.MinValue;
                    Dispatcher.BeginInvoke(() => Log("Firma non aperta: " + e.Message));
                }
                finally { _signerOpening = false; }
            });
        }
    }

    // ---- blocco dei doppioni: non si inoltra nulla se si sta per entrare in wash trading ----

    /// <summary>
    /// Controlla le righe CSV degli ordini: se trova possibili incroci (wash trading) blocca tutto (non si inoltra
    /// nulla), lo registra e avverte. Restituisce true se è stato bloccato.
    /// </summary>
    private bool WashTradeBlocked(IEnumerable<string> csvLines, string title)
    {
        List<WashTrade.Conflict> conflicts = WashTrade.FindInLines(csvLines);
        if (conflicts.Count == 0) return false;
        string detail = WashTrade.Message(conflicts.Select(c => $"{CompanyName(c.Company)}: {c.Product}, {WashTrade.Prices(c)}"));
        Log(title + ": ordini bloccati per possibile wash trading (" +
            string.Join("; ", conflicts.Select(c => $"{CompanyName(c.Company)} {c.Product} {WashTrade.Prices(c)}")) + ")");
        Dialogs.ErrorBold(this, WashTrade.Headline, WashTrade.Body(detail), title);
        return true;
    }

    /// <summary>Valida la griglia degli ordini (società, prodotto, quantità, prezzo); null se non valida o vuota.</summary>
    private ValidatedOrders? ValidateOrders(string title)
    {
        // A failed commit of the row being edited cancels validation without a dialog.
        if (!GridOrders.CommitEdit(DataGridEditingUnit.Row, true)) return null;  // non dimenticare l'ultima riga in modifica
        // Fully blank rows are ignored. A partly filled row is validated and rejected if
        // incomplete.
        var rows = _orders.Where(r => r.Societa is not null || r.Prodotto is not null
                                      || !string.IsNullOrWhiteSpace(r.Quantita) || !string.IsNullOrWhiteSpace(r.Prezzo)).ToList();
        if (rows.Count == 0)
        {
            Dialogs.Info(this, Lang.T("Nessun ordine inserito: usare \"Aggiungi riga\".", "No order entered: use \"Add row\"."), title);
            return null;
        }
        ValidatedOrders v = new(new(), new(), new());
        GuaranteeCalculator calc = Calculator();
        // i counts only non-blank rows, so the row number in a message can differ from the grid
        // position when blank rows sit in between.
        var i = 0;
        try
        {
            foreach (OrderRowVm r in rows)
            {
                i++;
                CompanyVm comp = _companies.FirstOrDefault(c => c.Name == r.Societa)
                                 ?? throw new FormatException(Lang.T($"riga {i}: scegliere la società", $"row {i}: choose the company"));
                if (!comp.IsChecked)
                    throw new FormatException(Lang.T(
                        $"riga {i}: la società {comp.Name} non è spuntata nel riquadro Società: spuntarla per inviarle ordini",
                        $"row {i}: the company {comp.Name} is not ticked in the Companies box: tick it to send its orders"));
                if (string.IsNullOrEmpty(r.Prodotto))
                    throw new FormatException(Lang.T($"riga {i}: scegliere il prodotto", $"row {i}: choose the product"));
                if (r.Side is null)
                    throw new FormatException(Lang.T($"riga {i}: scegliere Acquisto o Vendita", $"row {i}: choose Buy or Sell"));
                if (!ItNumber.TryParse(r.Quantita, out decimal qty) || qty <= 0)
                    throw new FormatException(Lang.T($"riga {i}: quantità non valida", $"row {i}: invalid quantity"));
                // For example, 2.5 is rejected and 3 is accepted.
                if (qty != decimal.Truncate(qty))
                    throw new FormatException(Lang.T(
                        $"riga {i}: la quantità deve essere un numero intero di MW (Disciplina CALDERA art. 28.2)",
                        $"row {i}: the quantity must be a whole number of MW (CALDERA Rules art. 28.2)"));
                decimal? price = null;
                if (!string.IsNullOrWhiteSpace(r.Prezzo))
                {
                    if (!ItNumber.TryParse(r.Prezzo, out decimal p) || p <= 0)
                        throw new FormatException(Lang.T($"riga {i}: prezzo non valido", $"row {i}: invalid price"));
                    price = p;
                }
                char side = r.Side.Value;
                BookRow? book = _live!.Snapshot.Book.FirstOrDefault(x => x.Product == r.Prodotto);
                string pricingInfo = price.HasValue
                    ? Lang.T($"prezzo FISSO {ItNumber.Format(price.Value)}", $"FIXED price {ItNumber.Format(price.Value)}")
                    : side == 'A'
                        ? Lang.T($"prezzo di MERCATO (vendita sul book ora: {F(book?.AskPrice)} + {Fmt(Delta)})",
                                 $"MARKET price (book ask now: {F(book?.AskPrice)} + {Fmt(Delta)})")
                        : Lang.T($"prezzo di MERCATO (acquisto sul book ora: {F(book?.BidPrice)} - {Fmt(Delta)})",
                                 $"MARKET price (book bid now: {F(book?.BidPrice)} - {Fmt(Delta)})");
                v.Lines.Add($"  {comp.Name}: {r.Operazione.ToUpperInvariant()} {ItNumber.Format(qty)} MW {Lang.T("di", "of")} {r.Prodotto}, {pricingInfo}");
                OrderLine line = new(comp.Code, r.Prodotto, side, qty, price);
                v.Csv.Add(OrderFile.FormatLine(comp.Code, line));
                // L'impegno sulla garanzia dipende anche dal prodotto.
                v.Items.Add((comp.Code, comp.Name, calc.Exposure(side, qty, EstimatedPrice(side, r.Prodotto, price), r.Prodotto)));
            }
        }
        catch (FormatException e)
        {
            Dialogs.Warn(this, Lang.T("Ordini non validi - " + e.Message, "Invalid orders - " + e.Message), title);
            return null;
        }
        static string F(decimal? x) => x.HasValue ? ItNumber.Format(x.Value) : Lang.T("nessuna", "none");
        return v;
    }

    /// <summary>
    /// Confronta, per società, l'impegno stimato secondo la DTF 15 CALDERA (inclusi gli ordini già programmati) col
    /// disponibile sul GME.
    /// </summary>
    private (List<string> Lines, bool Insufficient) GuaranteeCheck(
        IEnumerable<(string Operator, string Name, decimal? Exposure)> items,
        (string file, ISet<string> societa)? replacing = null)
    {
        // Amounts are shown as whole euros with Italian grouping.
        static string Eur(decimal v) => v.ToString("#,##0", ItNumber.It);
        var snap = _live!.Snapshot;
        Dictionary<string, decimal> sched = ScheduledExposure(replacing);  // ordini già programmati concorrono
        var lines = new List<string>();
        bool insufficient = false;
        foreach (var g in items.GroupBy(i => i.Operator))
        {
            string who = g.First().Name;
            // A single row without an estimate makes the whole operator not estimable. It is
            // reported but does not count as insufficient.
            if (g.Any(i => i.Exposure is null))
            {
                lines.Add(Lang.T($"  {who}: impegno non stimabile (manca il prezzo sul book e il prezzo di controllo)",
                                 $"  {who}: use cannot be estimated (no book price and no control price)"));
                continue;
            }
            decimal form = g.Sum(i => i.Exposure!.Value);
            decimal add = sched.GetValueOrDefault(g.Key);
            var cap = snap.Guarantees.FirstOrDefault(x => x.OperatorCode == g.Key)?.Capacity;
            // A guarantee that has not been read yet is reported but does not block.
            if (cap is null)
            {
                lines.Add(Lang.T($"  {who}: impegno {Eur(form)} EUR - garanzia non ancora letta dal sito",
                                 $"  {who}: use {Eur(form)} EUR - guarantee not yet read from the website"));
                continue;
            }
            // For example, 40,000 on the form plus 15,000 scheduled against 50,000 available gives
            // 55,000, which is insufficient.
            bool ok = form + add <= cap.Value;
            if (!ok) insufficient = true;
            lines.Add(Lang.T(
                $"  {who}: impegno {Eur(form)} EUR{(add > 0 ? " + programmati " + Eur(add) + " EUR" : "")} su disponibile {Eur(cap.Value)} EUR -> {(ok ? "OK" : "INSUFFICIENTE")}",
                $"  {who}: use {Eur(form)} EUR{(add > 0 ? " + scheduled " + Eur(add) + " EUR" : "")} against available {Eur(cap.Value)} EUR -> {(ok ? "OK" : "INSUFFICIENT")}"));
        }
        // When the last read failed, the check uses the capacity from the last successful read,
        // and this line gives its time.
        if (snap.GuaranteeError is not null && snap.GuaranteeTime is { } at)
            lines.Add(Lang.T($"  (garanzie non disponibili ora sul sito GME: disponibile calcolato sull'ultima lettura delle {at:HH:mm:ss})",
                             $"  (guarantees not available now on the GME website: available computed on the last reading at {at:HH:mm:ss})"));
        return (lines, insufficient);
    }

    private static string InsufficientWarning => Lang.T(
        "ATTENZIONE: GARANZIA INSUFFICIENTE per almeno una società. Il GME rifiuterà le offerte non coperte.\n\n",
        "WARNING: INSUFFICIENT GUARANTEE for at least one company. GME will reject the offers not covered.\n\n");

    /// <summary>Se il controllo garanzia è insufficiente, avverte e non procede: restituisce true.</summary>
    private bool GuaranteeBlocked(bool insufficient, List<string> lines, string what, string title)
    {
        if (!insufficient) return false;
        Log(title + ": bloccato per garanzia insufficiente (" + string.Join("; ", lines.Select(l => l.Trim())) + ")");
        Dialogs.Error(this,
            Lang.T($"GARANZIA INSUFFICIENTE: {what}.\n\nImpegno stimato secondo la DTF 15 CALDERA (inclusi gli ordini già programmati) " +
                   $"confrontato con il disponibile:\n{string.Join("\n", lines)}\n\nRidurre quantità o prezzo, oppure aumentare la garanzia " +
                   "presso il GME. Il GME rifiuterebbe comunque le offerte non coperte.",
                   $"INSUFFICIENT GUARANTEE: {what}.\n\nUse estimated according to CALDERA DTF 15 (including orders already scheduled) " +
                   $"compared with the available amount:\n{string.Join("\n", lines)}\n\nReduce quantity or price, or increase the guarantee " +
                   "lodged with GME. GME would reject the offers not covered anyway."),
            title);
        return true;
    }

    /// <summary>Impegno stimato di una singola riga della griglia; null se la riga non è completa o non valida.</summary>
    private (string Operator, string Name, decimal? Exposure)? RowExposure(OrderRowVm r)
    {
        CompanyVm? comp = _companies.FirstOrDefault(c => c.Name == r.Societa);
        if (comp is null || string.IsNullOrEmpty(r.Prodotto) || r.Side is null
            || !ItNumber.TryParse(r.Quantita, out decimal qty) || qty <= 0)
            return null;
        decimal? price = null;
        if (!string.IsNullOrWhiteSpace(r.Prezzo))
        {
            if (!ItNumber.TryParse(r.Prezzo, out decimal p) || p <= 0) return null;
            price = p;
        }
        char side = r.Side.Value;
        return (comp.Code, comp.Name, Calculator().Exposure(side, qty, EstimatedPrice(side, r.Prodotto, price), r.Prodotto));
    }

    // ---- azioni: esecuzione, storno, variazione, chiusura e revoca residui ----

    private async Task RunActionAsync(string title, Func<Task<bool>> action)
    {
        // _busy also suspends ManageSigner until the action ends.
        _busy = true;
        SetActionButtons(false);
        Tabs.SelectedItem = TabLog;
        Log("--- " + title + " ---");
        bool ok = false;
        try
        {
            // Le azioni operative (ordini, variazioni, chiusure) si bloccano se la licenza non è valida.
            LicenseResult lic = await new LicenseService().CheckFromConfigAsync();
            if (!lic.Valid)
                throw new InvalidOperationException($"{lic.Message} [{lic.Detail}]");
            ok = await action();
        }
        catch (Exception e)
        {
            Log("    ERRORE: " + e.Message);
        }
        finally
        {
            _busy = false;
            SetActionButtons(true);
            // Guarantees are reread after every action, successful or not, because orders change
            // the committed amount.
            _live?.ForceGuarantees();
            Log($"--- {title}: {(ok ? "completato OK" : "terminato con ATTENZIONE/errori - vedere sopra")} ---");
        }
    }

    private void SetActionButtons(bool enabled)
    {
        foreach (Button b in new[] { BtnExecute, BtnModify, BtnRevoke, BtnCloseResidual, BtnRevokeResidual })
            b.IsEnabled = enabled;
    }

    private FileLog ActionLog(string name)
    {
        FileLog fileLog = new(name);
        // Lines can be written from any thread, so they reach the log view through the dispatcher.
        fileLog.LineWritten += msg => Dispatcher.BeginInvoke(() => Log("    " + msg));
        return fileLog;
    }
}
