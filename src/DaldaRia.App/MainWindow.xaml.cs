/*
 * Connects to the market over a smart-card certificate, then shows the live polling snapshot in
 * grids for the book, the open offers, the activity and the executions of the ticked companies.
 * The constructor sets up bindings and date pickers and defers ConnectAsync to Loaded.
 * ConnectAsync opens the connection, adds one company entry per operator, and starts both the
 * LiveData loop and the dispatcher timer. LiveData's Updated event runs Render on the UI thread,
 * and Render compares string signatures so unchanged grids are not rebound. ScheduledExposure adds
 * up guarantee exposure per company for queued scheduled orders, using prices estimated from the
 * book.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DaldaRia.Core;
using DaldaRia.Core.Config;
using DaldaRia.Core.Licensing;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;
using DaldaRia.Core.SmartCard;

using ClosedXML.Excel;

namespace DaldaRia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read-only view of the busy flag, which UpdateStatus appends to the status bar text.
    /// </summary>
    public bool IsBusy => _busy;

    /// <summary>
    /// The license's Message, User and Company are logged at start, and its Message is repeated in
    /// every status bar refresh.
    /// </summary>
    public MainWindow(LicenseResult license)
    {
        InitializeComponent();
        _license = license;

        GridOrders.ItemsSource = _orders;
        ListCompanies.ItemsSource = _companies;
        // The Operation column offers only the two OrderRowVm constants.
        ColOperazione.ItemsSource = new[] { OrderRowVm.Buy, OrderRowVm.Sell };

        var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        if (v != null) Title = _baseTitle = $"DaldaRia {v.Major}.{v.Minor}.{v.Build}";

        DpChart.SelectedDate = DateTime.Today;            //calendari sulla data di oggi,
        DpChart.DisplayDateEnd = DateTime.Today;          //con la data max (= oggi) per ciascuna tab

        DpTrades.SelectedDate = DateTime.Today;
        DpTrades.DisplayDateEnd = DateTime.Today;
        // Unlike the other pickers, which stop at today, this one defaults to tomorrow and accepts
        // up to three days ahead.
        DpPsv.SelectedDate = DateTime.Today.AddDays(1);
        DpPsv.DisplayDateEnd = DateTime.Today.AddDays(3);
        // The flag stays raised for the whole programmatic assignment, just as Render raises it
        // around its CmbActOp changes.
        _updatingAct = true;                               //il "Dal–Al" parte con Dal = Al = oggi:
        DpActFrom.SelectedDate = DpActTo.SelectedDate = DateTime.Today;
        DpActFrom.DisplayDateEnd = DpActTo.DisplayDateEnd = DateTime.Today; //mai a date future
        _updatingAct = false;
        UpdateDeltaView();

        // Any non-empty value of this environment variable turns on the warning banner showing the
        // data folder in use.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DALDARIA_HOME")))
        {
            TxtPreview.Text = Lang.T(
                $"PROVA: cartella dati {AppPaths.Root}. Gli invii immediati, le modifiche e le revoche vanno davvero al GME; gli ordini programmati restano in questa cartella e nessuna attività pianificata li invia.",
                $"TEST: data folder {AppPaths.Root}. Immediate sends, amendments and withdrawals really go to GME; scheduled orders stay in this folder and no scheduled task sends them.");
            TxtPreview.Visibility = Visibility.Visible;
        }
        // The timer only starts after a successful connection in ConnectAsync, so OnTimer never
        // runs unconnected.
        _timer.Tick += (_, _) => OnTimer();
        InitActions();
        // Connecting waits for Loaded, so the PIN prompt and the warning dialogs open over a
        // visible window.
        Loaded += async (_, _) => await ConnectAsync();
        Closing += OnClosing;
        Log($"DaldaRia avviato - {_license.Message} (utente {_license.User}, societa' {_license.Company})");

        //aggiornamento: un controllo ~4 secondi dopo l'avvio
        Loaded += async (_, _) =>
        {
            // The update check runs whether or not the connection succeeded.
            await Task.Delay(TimeSpan.FromSeconds(4));
            await Updater.CheckAndOfferAsync(this, false, Updater.BlockReason, Log);
        };
    }

    private async Task ConnectAsync()
    {
        Log("Connessione a CALDERA in corso (certificato dalla chiavetta)...");
        try
        {
            var cfg = ConfigStore.Load();
            // Open is synchronous and may wait on the card, so it runs on the thread pool. The
            // client is then built over that same connection.
            _connection = await Task.Run(() => CalderaConnection.Open(cfg));
            _client = await CalderaClient.FromConnectionAsync(_connection);
        }
        catch (CapiPin.PinRejectedException ex)
        {
            // On a rejected PIN a new PIN is requested, saved through Secrets.Protect and retried
            // by recursion. Each further rejection prompts again. An empty or cancelled entry ends
            // here without a connection or a warning dialog.
            Log("Login CALDERA non riuscito: " + ex.Message);
            var nuovo = Dialogs.AskSecret(this, Lang.T("DaldaRia - PIN smart card", "DaldaRia - smart card PIN"),
                Lang.T($"Accesso non riuscito: {ex.Message}\n\nATTENZIONE: dopo 3 tentativi errati la smart card si blocca.\n\nInserire il PIN corretto della smart card:",
                       $"Login failed: {ex.Message}\n\nWARNING: the smart card locks after 3 wrong attempts.\n\nEnter the correct smart card PIN:"));
            if (!string.IsNullOrEmpty(nuovo))
            {
                ConfigStore.Update(c => c.PinProtected = Secrets.Protect(nuovo));
                Log("PIN aggiornato (salvato cifrato): nuovo tentativo di accesso");
                await ConnectAsync();
            }
            // Returning after the recursive call keeps this outer call from running the setup a
            // second time.
            return;
        }
        catch (Exception ex)
        {
            // Any other failure leaves the window open but unconnected. The status turns red, the
            // message is logged and a warning is shown, and a missing card gets its own wording.
            var msg = ex is CapiPin.CardNotAvailableException
                ? Lang.T("Il tool può funzionare solo con la chiavetta (smart card) inserita.\n\nChiudere il programma, inserire la chiavetta e riprovare.",
                         "The tool works only with the smart card inserted.\n\nClose the program, insert the smart card and try again.")
                : Lang.T($"Login CALDERA non riuscito: {ex.Message}\n\nControllare che la chiavetta sia inserita e riaprire il programma.",
                         $"CALDERA login failed: {ex.Message}\n\nCheck that the smart card is inserted and reopen the program.");
            TxtStatus.Text = ex is CapiPin.CardNotAvailableException
                ? Lang.T("Chiavetta non inserita: chiudere il programma, inserire la chiavetta e riprovare", "Smart card not inserted: close the program, insert the smart card and try again")
                : Lang.T("Login CALDERA non riuscito: ", "CALDERA login failed: ") + ex.Message;
            TxtStatus.Foreground = Brushes.Red;
            Log(TxtStatus.Text);
            Dialogs.Warn(this, msg, "DaldaRia");
            return;
        }

        Log($"Connesso come {_client.Login.User}: {_client.Operators.Count} societa' " +
            $"({string.Join(", ", _client.Operators.Select(o => o.Name))})");

        // Each operator becomes one CompanyVm, and each is wired to OnCheckedChanged.
        foreach (var o in _client.Operators)
        {
            var c = new CompanyVm(o.Name, o.Code);
            c.CheckedChanged += OnCheckedChanged;
            _companies.Add(c);
        }
        // With a single company there is nothing to choose, so the box is hidden.
        if (_companies.Count == 1) BoxCompanies.Visibility = Visibility.Collapsed;

        _connected = true;
        //il secondo canale (polling mercato) riusa la connessione gia' aperta
        _live = new LiveData(_connection, await CalderaClient.FromConnectionAsync(_connection));
        // LiveData raises its events from a background task. Log is queued with BeginInvoke, while
        // Render uses Invoke, so the polling thread waits until the frame is drawn.
        _live.Log += m => Dispatcher.BeginInvoke(() => Log(m));
        _live.Updated += () => Dispatcher.Invoke(Render);
        // Passes the current checked codes to LiveData before its loop starts and draws the first
        // frame.
        OnCheckedChanged();

        // Fire-and-forget loop that stops through the _cts token.
        _ = Task.Run(() => _live.RunAsync(_cts.Token));
        _timer.Start();

        // Controls are fetched in the background. On success LiveData resyncs; a failure is only
        // logged and the window keeps working.
        _ = Task.Run(async () =>
        {
            try
            {
                await _client.GetControlsViaSignerAsync(_connection);
                _live.Resync();
            }
            catch (Exception ex) { Dispatcher.BeginInvoke(() => Log($"Controlli CALDERA non disponibili: {ex.Message}")); }
        });
    }

    /// <summary>
    /// Re-evaluated on each enumeration, so it always reflects the current tick boxes.
    /// </summary>
    private IEnumerable<CompanyVm> Checked => _companies.Where(c => c.IsChecked);

    private void OnCheckedChanged()
    {
        ColSocieta.ItemsSource = Checked.Select(c => c.Name).ToList();
        _live?.SetChecked(Checked.Select(c => c.Code));
        // Clearing the signatures forces Render to rebind the open and activity grids. Setting the
        // stamp to "#" makes the next tick rebuild the scheduled views unless Stamp returns that
        // exact value.
        _openKey = _actKey = ""; _schedStamp = "#";
        if (_live != null) Render();
    }

    private void OnTimer()
    {
        // The scheduled and guarantee views are rebuilt only when the stamp of the scheduled files
        // changes.
        var sched = Scheduled.Stamp();
        if (sched != _schedStamp)
        {
            _schedStamp = sched;
            UpdateScheduledView();
            UpdateGuaranteeView();
        }

        // Order values and the signer request run only while order rows exist. ManageSigner runs
        // on every tick.
        if (_orders.Count > 0)
        {
            UpdateOrderValues();
            RequestSigner();
        }

        ManageSigner();

        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Before a connection exists, the error text set by ConnectAsync stays untouched.
        if (!_connected || _live == null) return;
        var speed = _signer.IsOpen ? Lang.T("invio veloce: pronto (firma aperta)", "fast send: ready (signature open)") : Lang.T("invio veloce: pronto", "fast send: ready");
        var busy = _busy ? Lang.T("   |   OPERAZIONE IN CORSO (vedi Registro)...", "   |   OPERATION IN PROGRESS (see Log)...") : "";
        // When the snapshot has no book time yet, "-" is shown.
        Title = $"{_baseTitle}   -   {Lang.T("ultimo aggiornamento ", "last update ")}{(_live.Snapshot.BookTime?.ToString("HH:mm:ss") ?? "-")}";
        TxtStatus.Text = Lang.T(
            $"Connesso come {_client.Login.User}   |   societa' visualizzate: {Checked.Count()} di {_companies.Count}   |   {speed}   |   {_license.Message}{busy}",
            $"Connected as {_client.Login.User}   |   companies shown: {Checked.Count()} of {_companies.Count}   |   {speed}   |   {_license.Message}{busy}");
    }

    private void Render()
    {
        if (_live == null) return;
        var s = _live.Snapshot;

        //offerte - righe MGP/WE/MI/WD con la freccia di variazione del prezzo
        GridBook.ItemsSource = BookWithTrend(s.Book.Where(b => b.Kind is "MGP" or "WE" or "MI" or "WD")).ToList();

        //prodotti disponibili per le righe ordine (dal book)
        var prodotti = s.Book.Where(b => b.Kind is "MGP" or "WE" or "MI" or "WD").Select(b => b.Product).ToList();
        // The product list is replaced only when its sequence differs, so the combo editors are
        // not reset on every poll. The first time, a null source compares as empty.
        if (!prodotti.SequenceEqual(ColProdotto.ItemsSource as IEnumerable<string> ?? Array.Empty<string>()))
            ColProdotto.ItemsSource = prodotti;

        //le mie offerte (poche righe): firma per non ridisegnare se nulla cambia
        var codes = Checked.Select(c => c.Code).ToHashSet();
        var names = Checked.Select(c => c.Name).ToHashSet();
        var open = s.Open.Where(o => codes.Contains(o.OperatorCode)).ToList();
        // Signature built from the displayed fields; the grid is rebound only when one of them
        // changes.
        var openKey = string.Join(";", open.Select(o => $"{o.OperatorCode}|{o.OfferId}|{o.Status}|{o.Quantity}|{o.Price}|{o.Date}"));
        if (openKey != _openKey) { _openKey = openKey; GridOpen.ItemsSource = open; }

        //attivita: dal vivo per oggi, altrimenti la fotografia del periodo scelto
        var liveAct = s.Activity.Where(a => names.Contains(a.OperatorName)).OrderByDescending(a => a.When).ToList();
        // The range snapshot is used only if its period matches the current From/To. Right after
        // the dates change, an empty list and the "reading" text are shown until the new snapshot
        // arrives.
        bool dataSnap = !_live.ActIsToday && s.ActRangePeriod is { } p && p.From == _live.ActFrom.Date && p.To == _live.ActTo.Date;
        var fixedAct = _live.ActIsToday ? liveAct
            : dataSnap ? s.ActRange.Where(a => names.Contains(a.OperatorName)).OrderByDescending(a => a.When).ToList()
            : new List<ActivityRow>();

        //menu Operazione: "tutte" piu' le operazioni presenti nelle righe del periodo (senza voci vuote)
        var opList = new List<string> { ActOpAll, }
            .Concat(fixedAct.Select(a => a.Operation).Where(o => o.Length > 0).Distinct().Order()).ToList();
        // If the chosen operation is missing from the new period, it is appended so the selection
        // survives; the grid then shows zero rows for it.
        var opSel = CmbActOp.SelectedItem as string ?? ActOpAll;
        // The combo is reassigned only when its items differ, because a new ItemsSource would
        // otherwise drop the selection on every refresh.
        if (!opList.SequenceEqual(CmbActOp.Items.Cast<string>()))
        {
            if (!opList.Contains(opSel)) opList.Add(opSel);   //l'operazione scelta sopravvive ai refresh
            _updatingAct = true;
            CmbActOp.ItemsSource = opList;
            CmbActOp.SelectedItem = opSel;
            _updatingAct = false;
        }
        var show = opSel == ActOpAll ? fixedAct : fixedAct.Where(a => a.Operation == opSel).ToList();

        //firma: dal/al, l'operazione scelta e le righe mostrate e dal vivo
        var actKey = $"{_live.ActFrom:d}-{_live.ActTo:d}|{dataSnap}|{opSel}|{string.Join(";", show.Concat(liveAct).Select(a => $"{a.Time}|{a.OfferId}|{a.Operation}|{a.OperatorName}"))}";
        if (actKey != _actKey)
        {
            _actKey = actKey;
            GridAct.ItemsSource = show;
            // Executions always come from today's live activity, whatever period is chosen.
            GridExec.ItemsSource = liveAct.Where(a => a.Operation == "abbinata").ToList();
        }
        TxtActInfo.Text = _live.ActIsToday
            ? Lang.T($"Attività di oggi delle società spuntate: {show.Count} righe (aggiornamento ogni 5 secondi). Per un altro periodo scegliere le date Dal / Al.", $"Today's activity of the ticked companies: {show.Count} rows (updated every 5 seconds). For another period choose the From / To dates.")
            : dataSnap
            ? Lang.T($"Attività dal {_live.ActFrom:dd/MM/yyyy} al {_live.ActTo:dd/MM/yyyy} delle società spuntate: {show.Count} righe, lette alle {s.ActRangeTime:HH:mm:ss}" + (_live.ActTo.Date >= DateTime.Today ? " (aggiornamento ogni 30 secondi)." : "."), $"Activity from {_live.ActFrom:dd/MM/yyyy} to {_live.ActTo:dd/MM/yyyy} of the ticked companies: {show.Count} rows, read at {s.ActRangeTime:HH:mm:ss}" + (_live.ActTo.Date >= DateTime.Today ? " (updated every 30 seconds)." : "."))
            : Lang.T($"Lettura dell'attività dal {_live.ActFrom:dd/MM/yyyy} al {_live.ActTo:dd/MM/yyyy} in corso...", $"Reading activity from {_live.ActFrom:dd/MM/yyyy} to {_live.ActTo:dd/MM/yyyy}...");

        UpdateGuaranteeView();

        //le schede analitiche — solo quella visibile
        if (Tabs.SelectedItem == TabStats) RenderStats();
        if (Tabs.SelectedItem == TabTrades) RenderTrades(false);
        UpdateStatus();
    }

    /// <summary>
    /// Lazy iterator that writes _bookPrev as it is enumerated, so the caller's ToList must run it
    /// exactly once per Render. A product seen for the first time gets no arrows.
    /// </summary>
    private IEnumerable<BookRowVm> BookWithTrend(IEnumerable<BookRow> rows)
    {
        foreach (var b in rows)
        {
            //la variazione e' dei prezzi; se cambia solo la quantita' resta la freccia precedente
            var had = _bookPrev.TryGetValue(b.Product, out var prev);
            var bidDir = had ? DirAgainst(b.BidPrice, prev.bid, prev.bidDir) : "";
            var askDir = had ? DirAgainst(b.AskPrice, prev.ask, prev.askDir) : "";
            _bookPrev[b.Product] = (b.BidPrice, b.AskPrice, bidDir, askDir);

            yield return new BookRowVm
            {
                Prodotto = b.Product,
                QtaAcq = F(b.BidQty), PrezzoAcq = F(b.BidPrice),
                PrezzoVend = F(b.AskPrice), QtaVend = F(b.AskQty),
                AcqDir = bidDir, VendDir = askDir,
            };
        }
    }

    /// <summary>
    /// Configuration is reloaded on every access, so each estimate uses the current delta.
    /// </summary>
    private decimal Delta => ConfigStore.Load().EffectivePriceDelta;

    /// <summary>Calcolatore di garanzia sui valori correnti del polling.</summary>
    private GuaranteeCalculator Calculator()
    {
        var s = _live.Snapshot;
        // A missing GuaranteeVat counts as 0.
        return new GuaranteeCalculator(s.Products, s.ControlPrices, s.Alphas, ConfigStore.Load().GuaranteeVat.GetValueOrDefault());
    }

    /// <summary>Prezzo stimato per quanto resta in coda: quello fisso dell'ordine,
    /// od il miglior prezzo del book con il delta della Configurazione.</summary>
    private decimal? EstimatedPrice(char type, string product, decimal? fixedPrice, IEnumerable<BookRow>? book = null)
    {
        // A fixed price wins. Otherwise type 'A' takes ask plus delta and the other types bid
        // minus delta: ask 100 with delta 2 gives 102, bid 100 gives 98. A product missing from
        // the book gives null.
        if (fixedPrice is not null) return fixedPrice;
        var row = (book ?? _live?.Snapshot.Book)?.FirstOrDefault(x => x.Product == product);
        if (row is null) return null;
        return type == 'A' ? row.AskPrice + Delta : row.BidPrice - Delta;
    }

    /// <summary>Esposizione di garanzia per società degli ordini programmati ancora in coda; con
    /// <paramref name="replacing"/> senza le righe di quelle società in quel file, che si stanno sostituendo.</summary>
    private Dictionary<string, decimal> ScheduledExposure((string file, ISet<string> societa)? replacing = null)
    {
        // Returns an empty map before LiveData exists.
        var exp = new Dictionary<string, decimal>();
        if (_live == null) return exp;
        var calc = Calculator();
        // A line is dropped only if it sits in the file being replaced and its first ';' field is
        // one of the companies in that set. Lines of other companies in the same file still count.
        foreach (var text in Scheduled.Files().SelectMany(f => f.Orders
                     .Where(o => replacing == null || f.Path != replacing.Value.file || !replacing.Value.societa.Contains(o.Split(';')[0]))))
        {
            try
            {
                // Each stored line is parsed on its own by adding the header in front. A line that
                // throws FormatException is skipped.
                var line = OrderFile.Parse(new[] { OrderFile.Header, text })[0];
                var e = calc.Exposure(line.Type, line.Quantity, EstimatedPrice(line.Type, line.Product, line.Price), line.Product);
                // Null exposures add nothing. Otherwise each company's total grows, starting from
                // 0.
                if (e is not null) exp[line.Company] = exp.GetValueOrDefault(line.Company) + e.Value;
            }
            catch (FormatException) { }
        }
        return exp;
    }
}
