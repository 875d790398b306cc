using DaldaRia.Core;
using DaldaRia.Core.Config;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Notifications;

namespace DaldaRia.App;

/// <summary>Dati che cambiano nel tempo (book, scambi aperti, attivita' del giorno, garanzie)
/// letti a ogni giro per gli operatori scelti; prezzi di controllo e lista prodotti ogni 10
/// minuti. <see cref="Snapshot"/> e' comune a tutti i tab.</summary>
public sealed class LiveData
{
    private CalderaConnection _connection;
    private readonly object _gate;
    private readonly SemaphoreSlim _wake;
    private CalderaClient _client;
    private HashSet<string> _checked;
    private DateTime _lastGuarantee;
    private DateTime _lastParams;
    private DateTime _lastMatches;
    private DateTime _lastGasDays;
    private DateTime? _matchDateRead;
    private readonly DateTime _started;
    private bool _forceGuarantee;
    private bool _forceMatches;
    private int _fails;
    private DateTime _lastPsv;
    private bool _forcePsv;
    private DateTime _lastTrades;
    private bool _forceTrades;
    private DateTime _lastAct;
    private bool _forceAct;

    public LiveData(CalderaConnection connection, CalderaClient client)
    {
        _connection = connection;
        _gate = new object();
        _wake = new SemaphoreSlim(0);
        _client = client;
        _checked = [];
        _lastGuarantee = DateTime.MinValue;
        _lastParams = DateTime.MinValue;
        _lastMatches = DateTime.MinValue;
        _lastGasDays = DateTime.MinValue;
        // Only match rows timed at or after this moment can trigger confirmation mails.
        _started = DateTime.Now;
        // The guarantees are already due on the first cycle because _lastGuarantee is MinValue.
        // The flag keeps them due even if the clock check were to change.
        _forceGuarantee = true;
        Snapshot = new LiveSnapshot();
        MatchDate = DateTime.Today;
        PsvGasDay = DateTime.Today.AddDays(1);
        _lastPsv = DateTime.MinValue;
        TradesDate = DateTime.Today;
        _lastTrades = DateTime.MinValue;
        ActFrom = DateTime.Today;
        ActTo = DateTime.Today;
        _lastAct = DateTime.MinValue;
    }

    public LiveSnapshot Snapshot { get; }

    /// <summary>Un ciclo completo concluso: lo snapshot e' pronto da mettere a video. Si scatena
    /// dal thread del ciclo: chi aggiorna l'interfaccia torna sul suo con Dispatcher.Invoke.</summary>
    public event Action? Updated;

    /// <summary>Messaggio per il campo "messaggi" dell'interfaccia: problemi trovati durante il
    /// ciclo (sito GME non disponibile, lista non letta) e ripristini.</summary>
    public event Action<string>? Log;

    /// <summary>True quando la scheda "Scambi MGP" e' aperta: si legge solo in quel caso.</summary>
    public bool StatsWanted { get; set; }

    /// <summary>Scheda "Scambi MGP": giorno degli scambi (di default oggi).</summary>
    public DateTime MatchDate { get; set; }

    /// <summary>Scheda "Scambi MGP": PSV di un giorno qualsiasi (di default domani).</summary>
    public DateTime PsvGasDay { get; set; }

    /// <summary>Rilettura della PSV al prossimo giro.</summary>
    public void ForcePsv()
    {
        _forcePsv = true;
        RefreshNow();
    }

    /// <summary>La scheda sugli scambi del giorno e' aperta: si legge solo in quel caso.</summary>
    public bool TradesWanted { get; set; }

    /// <summary>Scheda scambi del giorno: giorno letto.</summary>
    public DateTime TradesDate { get; set; }

    public void ForceTrades()
    {
        _forceTrades = true;
        RefreshNow();
    }

    /// <summary>La scheda sulle attivita' di un periodo e' aperta: si legge solo in quel caso e
    /// se il periodo non e' solo oggi (<see cref="ActFrom"/>/<see cref="ActTo"/>).</summary>
    public bool ActWanted { get; set; }

    /// <summary>Dal giorno (incluso).</summary>
    public DateTime ActFrom { get; set; }
    /// <summary>Al giorno (incluso).</summary>
    public DateTime ActTo { get; set; }

    /// <summary>Range = solo oggi.</summary>
    public bool ActIsToday => ActFrom == DateTime.Today && ActTo == DateTime.Today;

    public void ForceActivity()
    {
        _forceAct = true;
        RefreshNow();
    }

    public void SetChecked(IEnumerable<string> codes)
    {
        lock (_gate) _checked = [.. codes];
        RefreshNow();
    }

    /// <summary>Il prossimo ciclo parte subito invece di aspettare la fine dell'intervallo.</summary>
    public void RefreshNow() => _wake.Release();

    /// <summary>Lettura delle garanzie al prossimo ciclo anche se mancano i 30 secondi: cambio di
    /// accesso al sito o riconnessione.</summary>
    public void ForceGuarantees()
    {
        _forceGuarantee = true;
        RefreshNow();
    }

    /// <summary>Prezzi di controllo, lista prodotti e garanzie riletti al prossimo giro: dopo la
    /// connessione, quando i controlli di CALDERA risultano leggibili.</summary>
    public void Resync()
    {
        _lastParams = DateTime.MinValue;
        ForceGuarantees();
    }

    /// <summary>Lista delle transazioni abbinate al prossimo giro invece di aspettare i 30 secondi.</summary>
    public void ForceMatches()
    {
        _forceMatches = true;
        RefreshNow();
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var started = DateTime.Now;
            await CycleAsync(ct);
            Updated?.Invoke();
            // 5 s normalmente; dopo tre giri a vuoto (sito irraggiungibile, cambio IP, sessione
            // scaduta) i tentativi sono ogni 15 s, finche' non torna una risposta.
            var wait = TimeSpan.FromSeconds(_fails >= 3 ? 15 : 5) - (DateTime.Now - started);
            // The cycle's own duration is subtracted from the interval. For example, a 3 s cycle
            // leaves a 2 s wait. A cycle of 5 s or more (15 s or more after three failures) gets
            // no wait, and the next one starts at once.
            if (wait > TimeSpan.Zero)
            {
                // A RefreshNow call ends the wait early. Cancellation ends the loop, and the cycle
                // that was running is not repeated.
                try { await _wake.WaitAsync(wait, ct); }
                catch (OperationCanceledException) { break; }
            }
            while (_wake.CurrentCount > 0) _wake.Wait(0);     // una richiesta di rilettura fa un giro solo
        }
    }

    /// <summary>Manda le mail di conferma per le transazioni abbinate appena lette e non ancora
    /// prese in carico.</summary>
    private void NotifyMatches(List<ActivityRow> rows)
    {
        if (!ConfigStore.Load().EffectiveMatchMails) return;
        // Solo le transazioni nate da quando l'app e' avviata: niente mail di tutto il passato.
        var fresh = MatchMails.Claim(rows.Where(r => r.IsMatch && r.When >= _started));
        if (fresh.Count == 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var reason in await MatchMails.SendAsync(fresh, default))
                    Log?.Invoke(reason);
            }
            catch (Exception e)
            {
                Log?.Invoke($"Mail delle transazioni abbinate non inviata: {e.Message}");
            }
        });
    }

    // --- un giro ----------------------------------------------------------------------------

    private async Task CycleAsync(CancellationToken ct)
    {
        // The client is read once per cycle. A reconnect at the end of this cycle takes effect
        // from the next cycle.
        var c = _client;
        var s = Snapshot;
        var okBook = false;
        var okLists = false;

        try
        {
            s.Book = await CalderaApi.GetBookAsync(c.Main, ct);
            s.BookTime = DateTime.Now;
            okBook = true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log?.Invoke($"Aggiornamento non riuscito (book): {e.Message}");
        }

        HashSet<string> chk;
        // The set is copied under the lock so that SetChecked can swap it while this cycle loops
        // over a stable copy.
        lock (_gate) chk = [.. _checked];

        var open = new List<OpenOrder>();
        var act = new List<ActivityRow>();
        var targets = c.Operators.Where(o => chk.Contains(o.Code)).ToList();
        // With no checked operator, the book read alone decides whether this cycle counts as a
        // failure.
        if (targets.Count == 0) okLists = okBook;                       // nessun operatore da leggere: il book resta l'esito
        foreach (var op in targets)
        {
            var step = "transazioni aperte " + op.Name;
            try
            {
                var ss = await c.SessionForAsync(op.Code, ct);
                var o = await CalderaApi.GetOpenOrdersAsync(ss, op, ct);
                step = "attivita' giornaliera " + op.Name;
                var a = await CalderaApi.GetDailyActivityAsync(ss, op, DateTime.Today, ct);
                // Rows are added only after both reads succeed. If the activity read fails, the
                // operator falls back to its previous open orders and activity, with no
                // duplicates.
                open.AddRange(o);
                act.AddRange(a);
                okLists = true;
                // This runs on every successful read with the whole day's rows. Keeping mails from
                // repeating is left to MatchMails.Claim.
                NotifyMatches(a);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Log?.Invoke($"Aggiornamento non riuscito ({step}): {e.Message}");
                // ultimi valori letti per l'operatore, finche' la lista resta indisponibile
                open.AddRange(s.Open.Where(x => x.OperatorCode == op.Code));
                act.AddRange(s.Activity.Where(x => x.OperatorName == op.Name));
            }
        }

        // The list is rebuilt on every cycle, so an operator that is no longer checked drops out
        // of it.
        s.Open = open;
        // piu' recenti in alto
        s.Activity = [.. act.OrderByDescending(x => x.Time)];
        if (okLists) s.ListTime = DateTime.Now;

        // Garanzie: ogni 30 s, ogni 60 s dopo un errore. In caso di errore restano gli ultimi
        // valori letti e l'errore si vede solo nei messaggi.
        if (_forceGuarantee || (DateTime.Now - _lastGuarantee).TotalSeconds >= (s.GuaranteeError is null ? 30 : 60))
        {
            _forceGuarantee = false;
            _lastGuarantee = DateTime.Now;
            try
            {
                var gs = new List<GuaranteeSummary>();
                foreach (var op in c.Operators)
                    gs.Add(await CalderaApi.GetGuaranteeAsync(await c.SessionForAsync(op.Code, ct), op, ct));
                s.Guarantees = gs;
                s.GuaranteeTime = DateTime.Now;
                if (s.GuaranteeError is not null) Log?.Invoke("Garanzie di nuovo disponibili sul sito GME");
                s.GuaranteeError = null;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // The message is logged only when the error first appears, not on every 60 s
                // retry.
                if (s.GuaranteeError is null)
                    Log?.Invoke($"Garanzie non disponibili sul sito GME ({e.Message}): restano gli ultimi valori letti, nuovo tentativo ogni 60 s");
                s.GuaranteeError = e.Message;
            }
        }

        // Lista prodotti e prezzi di controllo: ogni 10 minuti; dopo un errore si riprova dopo
        // un minuto.
        if ((DateTime.Now - _lastParams).TotalMinutes >= 10)
        {
            try
            {
                (s.ControlPrices, s.Alphas) = await CalderaApi.GetWarrantyVectorsAsync(c.Main, ct);
                s.Products = await CalderaApi.GetProductsAsync(c.Main, DateTime.Today, ct);
                _lastParams = DateTime.Now;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Log?.Invoke($"Aggiornamento non riuscito (prezzi di controllo / lista prodotti): {e.Message} - restano i valori precedenti");
                // Backdating by 9 minutes makes the 10-minute test pass again 1 minute after a
                // failure. If the product list fails after the control prices were stored, both
                // are read again.
                _lastParams = DateTime.Now.AddMinutes(-9);
            }
        }

        // Scambi MGP, PSV previsto e prezzi medi: solo a scheda aperta.
        if (StatsWanted && _fails == 0) await StatsAsync(c, s, ct);

        // Scambi del giorno scelto: solo a scheda aperta.
        if (TradesWanted && _fails == 0) await TradesAsync(c, s, ct);

        // Attivita' su un periodo: solo a scheda aperta e se il periodo non e' solo oggi.
        if (ActWanted && !ActIsToday && _fails == 0)
            await ActivityRangeAsync(c, s, ct);

        if (okBook || okLists)
        {
            if (_fails >= 3) Log?.Invoke("Aggiornamento di nuovo regolare");
            // After a recovery, guarantees that were in error are read on the next cycle instead
            // of waiting up to 60 s.
            if (_fails > 0 && s.GuaranteeError is not null) _forceGuarantee = true;   // dopo un ripristino: subito le garanzie
            _fails = 0;
        }
        else
        {
            _fails++;
            if (_fails == 3) Log?.Invoke("3 giri senza risposta dal sito: riconnessione e nuovi tentativi ogni 15 s fino a quando torna regolare");
            // From the third consecutive failed cycle on, every failed cycle tries to reconnect.
            if (_fails >= 3)
                try
                {
                    var fresh = await CalderaClient.FromConnectionAsync(_connection, false, ct);
                    var old = _client;
                    // The new client is installed before the old one is disposed, so _client never
                    // points to a disposed client.
                    _client = fresh;
                    old.Dispose();
                    Log?.Invoke("Riconnesso a CALDERA");
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Log?.Invoke($"Riconnessione non riuscita: {e.Message}");   // almeno un tentativo per giro finche' non riesce
                }
        }
    }

    /// <summary>Scheda scambi del giorno: gli scambi del giorno scelto, al piu' una volta ogni
    /// 30 s per la giornata di oggi, una volta sola per un altro giorno (salvo rilettura forzata
    /// o errore).</summary>
    private async Task TradesAsync(CalderaClient c, LiveSnapshot s, CancellationToken ct)
    {
        var day = TradesDate.Date;
        // A day other than today is read once. Today's data is reread at most every 30 s. A failed
        // read leaves TradesDay unchanged, so it is retried on the next cycle.
        if (!_forceTrades && s.TradesDay == day
            && (day != DateTime.Today || (DateTime.Now - _lastTrades).TotalSeconds < 30))
            return;
        _forceTrades = false;
        _lastTrades = DateTime.Now;
        try
        {
            s.Trades = await CalderaApi.GetMatchesAsync(c.Main, day, day, ct);
            s.TradesDay = day;
            s.TradesTime = DateTime.Now;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log?.Invoke($"Aggiornamento non riuscito (lista scambi del {day:dd/MM/yyyy}): {e.Message}");
        }
    }

    /// <summary>Attivita' di ciascun operatore nel periodo scelto; se la lettura di un operatore
    /// non riesce restano le sue ultime righe dello stesso periodo.</summary>
    private async Task ActivityRangeAsync(CalderaClient c, LiveSnapshot s, CancellationToken ct)
    {
        var period = (From: ActFrom.Date, To: ActTo.Date);
        // A period ending before today is read once. A period that includes today is reread at
        // most every 30 s.
        if (!_forceAct && s.ActRangePeriod == period
            && (period.To < DateTime.Today || (DateTime.Now - _lastAct).TotalSeconds < 30))
            return;
        _forceAct = false;
        _lastAct = DateTime.Now;
        var rows = new List<ActivityRow>();
        var ok = false;
        foreach (var op in c.Operators)
        {
            try
            {
                var sess = await c.SessionForAsync(op.Code, ct);
                rows.AddRange(await CalderaApi.GetDailyActivityRangeAsync(sess, op, period.From, period.To, ct));
                ok = true;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Log?.Invoke($"Aggiornamento non riuscito (attivita' {op.Name} dal {period.From:dd/MM/yyyy} al {period.To:dd/MM/yyyy}): {e.Message}");
                // ultime righe dell'operatore per quel periodo, finche' la lista non torna raggiungibile
                if (s.ActRangePeriod == period)
                    rows.AddRange(s.ActRange.Where(x => x.OperatorName == op.Name));
            }
        }
        // If every operator failed, the previous rows and period stay untouched.
        if (!ok) return;
        s.ActRange = rows;
        s.ActRangePeriod = period;
        s.ActRangeTime = DateTime.Now;
    }

    /// <summary>Scheda "Scambi MGP": scambi del giorno scelto e dei giorni precedenti sui prodotti
    /// trattabili in quel giorno, PSV previsto del giorno gas scelto e prezzi medi.</summary>
    private async Task StatsAsync(CalderaClient c, LiveSnapshot s, CancellationToken ct)
    {
        var day = MatchDate.Date;
        var isToday = day == DateTime.Today;
        // lista delle transazioni: al cambio di giorno, a rilettura forzata o ogni 30 secondi
        // se il giorno e' oggi
        if (_forceMatches || _matchDateRead != day
            || (isToday && (DateTime.Now - _lastMatches).TotalSeconds >= 30))
        {
            _forceMatches = false;
            _matchDateRead = day;
            _lastMatches = DateTime.Now;

            try
            {
                // domenica dal venerdi', lunedi' dal venerdi', altrimenti dal giorno prima
                var back = day.DayOfWeek switch
                {
                    DayOfWeek.Sunday => 2,
                    DayOfWeek.Monday => 3,
                    _ => 1,
                };
                // For example, Monday looks back 3 days to Friday and Sunday 2 days to Friday. Any
                // other day looks back one day.
                var from = day.AddDays(-back);
                var scope = await CalderaApi.GetMatchesAsync(c.Main, from, day, ct);
                var tradable = new HashSet<string>();
                try
                {
                    var products = await CalderaApi.GetProductsAsync(c.Main, day, ct);
                    foreach (var p in products.Values)
                        if (p.TradingStart is { } ts && ts < day.AddDays(1)
                            && p.TradingEnd is { } te && te >= day)
                            tradable.Add(p.Name);
                }
                catch (CalderaException e)
                {
                    Log?.Invoke($"Grafico scambi: lista prodotti del {day:dd/MM/yyyy} non letta ({e.Message}), uso solo gli scambi del giorno");
                }
                // i prodotti scambiati nel giorno scelto sono trattabili anche se fuori lista
                foreach (var m in scope.Where(m => m.Time.Date == day))
                    tradable.Add(m.Product);
                s.Matches = [.. scope.Where(m => tradable.Contains(m.Product))];
                s.MatchPeriod = Lang.T($"dal {from:dd/MM/yyyy} al {day:dd/MM/yyyy}", $"from {from:dd/MM/yyyy} to {day:dd/MM/yyyy}");
                s.MatchTime = DateTime.Now;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Log?.Invoke($"Aggiornamento non riuscito (lista scambi): {e.Message}");
            }
        }

        // PSV previsto del giorno gas scelto, dagli scambi del suo giorno di negoziazione: ogni
        // 30 secondi se quel giorno e' oggi, altrimenti al cambio di giorno o a rilettura forzata.
        var gasDay = PsvGasDay.Date;
        var tradeDay = ClosingPrices.TradeDayFor(gasDay);
        // A null Psv never equals gasDay, so the first call reads.
        if (_forcePsv || s.Psv?.GasDay != gasDay
            || (tradeDay == DateTime.Today && (DateTime.Now - _lastPsv).TotalSeconds >= 30))
        {
            _forcePsv = false;
            _lastPsv = DateTime.Now;
            try
            {
                var psvRows = await CalderaApi.GetMatchesAsync(c.Main, tradeDay, tradeDay, ct);
                s.Psv = ClosingPrices.Compute(gasDay, psvRows);
                s.PsvTime = DateTime.Now;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Log?.Invoke($"Aggiornamento non riuscito (PSV previsto del {gasDay:dd/MM/yyyy}): {e.Message}");
            }
        }

        // Prezzi medi per giorno gas: al piu' ogni 30 secondi.
        if ((DateTime.Now - _lastGasDays).TotalSeconds < 30) return;
        _lastGasDays = DateTime.Now;
        try
        {
            s.GasDays = await CalderaApi.GetGasDayInfoAsync(c.Main, ct);
            s.GasDayTime = DateTime.Now;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log?.Invoke($"Aggiornamento non riuscito (prezzi medi): {e.Message}");
        }
    }
}
