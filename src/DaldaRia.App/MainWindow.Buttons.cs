/*
 * Handles the main window's buttons and controls: chart date and product changes, refresh
 * requests, PIN change, opening the manual, settings, closing the window, adding and removing
 * order rows, and the delta and PSV-range settings. Chart and refresh handlers only act on `_live`
 * and do nothing while it is null. Settings handlers validate the text box, ask for confirmation,
 * write through `ConfigStore.Update` and then call `UpdateDeltaView`, which reloads the
 * configuration and rewrites the boxes and hint texts. Every notable action is passed to `Log`,
 * which writes to the on-screen log and to `_guiLog`.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using DaldaRia.Core;
using DaldaRia.Core.Config;
using DaldaRia.Core.Caldera;

namespace DaldaRia.App;

public partial class MainWindow : Window
{
    private static readonly TimeSpan SignerIdle = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Culture used by `Fmt`, so every figure in the boxes, hints and dialogs is formatted the same
    /// way.
    /// </summary>
    private static readonly CultureInfo It = ItNumber.It;

    // nome della società dal codice (senza distinzione maiuscole), altrimenti il codice stesso
    private string CompanyName(string code)
        => _companies.FirstOrDefault(c => c.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Name ?? code;

    // cambio data del grafico: rilegge gli scambi fino a quel giorno
    private void DpChart_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Stops when there is no live data source or the picker has been cleared (`SelectedDate`
        // null); the pattern also unwraps the date into `d`.
        if (_live == null || DpChart.SelectedDate is not DateTime d) return;
        // The match date is set before `ForceMatches`, so the reload uses the newly picked day
        // rather than the old one.
        _live.MatchDate = d;
        _live.ForceMatches();
        TxtChart.Text = Lang.T($"Lettura degli scambi fino al {d:dd/MM/yyyy} in corso...",
                               $"Reading trades up to {d:dd/MM/yyyy}...");
    }

    // nuovo prodotto nel menù: ridisegna subito
    private void CmbChartProd_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Redraws only when `_updatingCombo` is false and a live source exists.
        if (!_updatingCombo && _live != null) DrawChart();
    }

    /// <summary>
    /// The null-conditional call makes the button do nothing while `_live` is null; the same holds
    /// for `BtnRefresh_Click`.
    /// </summary>
    private void BtnChartRefresh_Click(object sender, RoutedEventArgs e)
        => _live?.ForceMatches();

    private void BtnEex_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://www.eex.com/en/market-data/market-data-hub/natural-gas/spot") { UseShellExecute = true });

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => _live?.RefreshNow();

    // cambio PIN della smart card: richiesto due volte e salvato cifrato nella configurazione
    private void BtnPin_Click(object sender, RoutedEventArgs e)
    {
        var title = Lang.T("Cambia PIN", "Change PIN");
        var pin = Dialogs.AskSecret(this, title, Lang.T("Nuovo PIN della smart card (da usare se il PIN della chiavetta è stato cambiato):", "New smart card PIN (use it if the smart card PIN has been changed):"));
        // A null or empty first answer ends the change with nothing saved and no second prompt.
        if (string.IsNullOrEmpty(pin)) return;
        var conferma = Dialogs.AskSecret(this, title, Lang.T("Ripetere il nuovo PIN per conferma:", "Repeat the new PIN to confirm:"));
        // An ordinal string comparison; a cancelled or null second answer also differs from the
        // first PIN, so it ends here with a warning.
        if (pin != conferma)
        { Dialogs.Warn(this, Lang.T("I due PIN non coincidono: nessuna modifica.", "The two PINs do not match: nothing changed."), title); return; }

        // Only the value returned by `Secrets.Protect` is written to the configuration, never the
        // typed PIN.
        ConfigStore.Update(c => c.PinProtected = Secrets.Protect(pin));
        Log("PIN aggiornato (salvato cifrato): usato dal prossimo accesso o invio");
        Dialogs.Info(this, Lang.T("PIN aggiornato e salvato cifrato.\nVerrà usato dal prossimo accesso o invio (anche dagli automatismi).", "PIN updated and stored encrypted.\nIt will be used from the next login or send (also by the automatic sends)."), title);
    }

    private void BtnExit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A property, so it is evaluated again on each access; the reachability check and the page
    /// opened both use the text current at that moment.
    /// </summary>
    private static string ManualUrl => Lang.T("https://www.manual-host.example/daldaria/manuale/",
                                              "https://www.manual-host.example/daldaria/manual/");

    // manuale: la versione online se raggiungibile, altrimenti il PDF installato
    private async void BtnManual_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the network check is awaited, blocking repeated clicks;
        // the `finally` re-enables it on every path, including the early returns.
        BtnManual.IsEnabled = false;
        try
        {
            if (await ManualOnlineAsync())
            {
                Process.Start(new ProcessStartInfo(ManualUrl) { UseShellExecute = true });
                return;
            }
            var pdf = Path.Combine(AppContext.BaseDirectory, Lang.T("DaldaRia_Manuale.pdf", "DaldaRia_Manual.pdf"));
            // If the first file name is missing, it falls back to `DaldaRia_Manuale.pdf`; when
            // that was already the first name, the check just repeats.
            if (!File.Exists(pdf)) pdf = Path.Combine(AppContext.BaseDirectory, "DaldaRia_Manuale.pdf");
            if (!File.Exists(pdf))
            {
                // The message shows the last path tried.
                Dialogs.Error(this, Lang.T("Manuale online non raggiungibile e manuale PDF non trovato:\n" + pdf + "\n\nReinstallare DaldaRia.",
                                           "Online manual not reachable and PDF manual not found:\n" + pdf + "\n\nReinstall DaldaRia."), "DaldaRia");
                return;
            }
            Log("Manuale online non raggiungibile: aperto il PDF installato");
            Process.Start(new ProcessStartInfo(pdf) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Catches failures from `Process.Start` and the file checks, so a missing PDF viewer
            // or browser produces a dialog instead of an unhandled exception in an `async void`
            // handler.
            Dialogs.Error(this, Lang.T("Impossibile aprire il manuale (" + ex.Message + ").", "Cannot open the manual (" + ex.Message + ")."), "DaldaRia");
        }
        finally
        {
            BtnManual.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sends a HEAD request with a 3-second timeout and reports true only for a success status; a
    /// timeout, network error or any other exception gives false. Each call creates and disposes
    /// its own `HttpClient`.
    /// </summary>
    private static async Task<bool> ManualOnlineAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, ManualUrl));
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // impostazioni: certificati o indirizzo cambiati valgono solo alla riapertura
    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        // The configuration is read before the dialog so it can be compared with what is saved
        // afterwards; nothing is compared if the dialog does not return true.
        var prima = ConfigStore.Load();
        if (new SettingsWindow(false) { Owner = this }.ShowDialog() != true) return;
        var dopo = ConfigStore.Load();
        Log("Impostazioni aggiornate");
        // Delta and PSV values apply at once through the refreshed view; only the three fields
        // tested below need a restart.
        UpdateDeltaView();
        if (prima.AuthCertThumbprint != dopo.AuthCertThumbprint || prima.SignCertThumbprint != dopo.SignCertThumbprint || prima.BaseUrl != dopo.BaseUrl)
            Dialogs.Info(this, Lang.T("Certificati o indirizzo della piattaforma modificati: chiudere e riaprire il programma per usarli.",
                                      "Certificates or platform address changed: close and reopen the program to use them."),
                         Lang.T("Impostazioni", "Settings"));
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // While `_busy` is set, closing is cancelled without asking, so a send, amendment or
        // withdrawal is not cut off halfway.
        if (_busy) // operazione in corso: non chiudere a metà
        {
            Dialogs.Warn(this, Lang.T("Operazione in corso (invio, modifica o revoca): attendere che finisca prima di chiudere.", "Operation in progress (send, amendment or withdrawal): wait for it to finish before closing."), "DaldaRia");
            e.Cancel = true; return;
        }
        // The note about scheduled orders is added only when the scheduled grid has rows.
        var keepAlive = GridSched.Items.Count > 0
            ? Lang.T("\n\nGli ordini programmati restano attivi anche a programma chiuso.", "\n\nScheduled orders remain active even with the program closed.")
            : "";
        // `Updater.Restarting` skips the confirmation; otherwise the confirmation is asked with
        // false as its last argument, and any answer other than yes cancels the close.
        if (!Updater.Restarting
            && !Dialogs.Confirm(this, Lang.T("Chiudere DaldaRia?", "Close DaldaRia?") + keepAlive, "DaldaRia", false)) { e.Cancel = true; return; }  // No o chiusura: resta aperto
        // Teardown runs only once the close is certain: the timer is stopped, then pending work is
        // cancelled through `_cts`, then the signer is closed.
        _timer.Stop();
        _cts.Cancel();
        _signer.Close();
        Log(Updater.Restarting ? "DaldaRia chiuso per l'aggiornamento" : "DaldaRia chiuso dall'utente");
    }

    // nuova offerta: mittente solo con una sola società scelta, prodotto dal primo MGP
    // del book; la riga viene selezionata
    private void BtnAddRow_Click(object sender, RoutedEventArgs e)
    {
        RequestSigner();
        var row = new OrderRowVm
        {
            Operazione = OrderRowVm.Buy,
            Societa = Checked.Count() == 1 ? Checked.First().Name : null, // mittente solo se scelto
        };
        // The product comes from the first book entry whose `Kind` is "MGP"; it is null when there
        // is no live source or no such entry.
        row.Prodotto = _live?.Snapshot.Book.FirstOrDefault(b => b.Kind == "MGP")?.Product;
        _orders.Add(row);
        GridOrders.SelectedItem = row;
    }

    private void BtnDelRow_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no row is selected.
        if (GridOrders.SelectedItem is OrderRowVm r) _orders.Remove(r);
    }

    // delta sugli ordini a prezzo di mercato (miglior vendita/acquisto ± delta)
    private void BtnDelta_Click(object sender, RoutedEventArgs e)
    {
        // Accepts 0 to 5 inclusive, so a zero delta is allowed; text that does not parse, a
        // negative value or anything above 5 is rejected.
        if (!ItNumber.TryParse(TxtDelta.Text, out var nuovo) || nuovo < 0 || nuovo > 5m)
        {
            Dialogs.Warn(this, Lang.T(
                $"Delta '{TxtDelta.Text}' non valido: indicare un valore tra 0 e 5 EUR/MWh (es. 0,03).",
                $"Invalid delta '{TxtDelta.Text}': enter a value between 0 and 5 EUR/MWh (e.g. 0,03)."), DeltaTitle);
            // Rewrites the box with the saved delta, discarding the rejected text.
            UpdateDeltaView();
            return;
        }
        var prec = Delta;
        // An unchanged value returns without a dialog or a log entry.
        if (nuovo == prec) return;
        if (!Dialogs.Confirm(this, Lang.T(
            $"Impostare il delta per gli ordini a prezzo di mercato da {Fmt(prec)} a {Fmt(nuovo)} EUR/MWh?\n\nAcquisto = miglior vendita + delta; vendita = miglior acquisto - delta.\nVale da subito per gli invii immediati e per tutti gli ordini programmati non ancora inviati (anche quelli già programmati).",
            $"Set the delta for market-price orders from {Fmt(prec)} to {Fmt(nuovo)} EUR/MWh?\n\nBuy = best ask + delta; sell = best bid - delta.\nIt applies at once to immediate sends and to all scheduled orders not yet sent (including those already scheduled)."),
            DeltaTitle, false)) { UpdateDeltaView(); return; }
        // The value is saved first, and then the view is refreshed so the box and hint show what
        // the configuration now holds.
        ConfigStore.Update(c => c.PriceDelta = nuovo);
        UpdateDeltaView();
        Log($"Delta prezzo di mercato modificato: {Fmt(prec)} -> {Fmt(nuovo)} EUR/MWh (utente {Environment.UserName})");
    }

    /// <summary>
    /// Prints at least two and at most five decimals in culture `It`: 0.03 gives two decimals and
    /// 0.123456 rounds to 0.12346.
    /// </summary>
    private static string Fmt(decimal d) => d.ToString("0.00###", It);
    private static string AllProducts => Lang.T("Tutti i prodotti", "All products");
    // titoli dei dialoghi di conferma
    private static string DeltaTitle => Lang.T("Delta prezzo di mercato", "Market price delta");
    private static string PsvTitle => Lang.T("Chiusura nel range PSV", "Close within the PSV range");

    // righe Delta e PSV: valori in vigore e testo che ne spiega il significato
    private void UpdateDeltaView()
    {
        // Reloaded on every call, so the view always follows the stored configuration, not the box
        // contents.
        var conf = ConfigStore.Load();
        var delta = Fmt(conf.EffectivePriceDelta);
        TxtDelta.Text = delta;
        ChkPsvAuto.IsChecked = conf.EffectivePsvClose;
        TxtPsvAuto.Text = Fmt(conf.EffectivePsvRange);
        // `TxtPsvRange` is filled only when empty, so a value already in it is not overwritten on
        // later refreshes.
        if (TxtPsvRange.Text.Length == 0) TxtPsvRange.Text = Fmt(conf.EffectivePsvRange);
        var ampiezza = Fmt(conf.EffectivePsvRange);
        TxtDeltaHint.Text = Lang.T(
            $"Ordini senza prezzo (a mercato): acquisto = miglior vendita + {delta}, vendita = miglior acquisto - {delta}.",
            $"Orders without a price (market): buy = best ask + {delta}, sell = best bid - {delta}.");
        // The PSV hint explains the wait and the range when automatic close is on, and otherwise
        // says offers stay at the sent price.
        TxtPsvHint.Text = conf.EffectivePsvClose
            ? Lang.T($"Programmati a mercato non chiusi dopo {conf.EffectivePsvCloseWait} s: modifica solo entro PSV 17:30 ± {ampiezza}, altrimenti mail per chiudere a mano.", $"Scheduled market orders not closed after {conf.EffectivePsvCloseWait} s: amended only within the 17:30 PSV ± {ampiezza}, otherwise an e-mail to close by hand.")
            : Lang.T("Chiusura automatica disattivata: le offerte non chiuse restano nel book al prezzo di invio.",
                     "Automatic close disabled: offers not closed stay in the book at the sent price.");
    }

    // chiusura automatica degli ordini programmati a mercato nel range PSV 17:30 ± ampiezza
    private void BtnPsvAuto_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the delta, the range must be strictly above 0; the upper limit is again 5
        // inclusive.
        if (!ItNumber.TryParse(TxtPsvAuto.Text, out var nuovo) || nuovo <= 0 || nuovo > 5m)
        {
            Dialogs.Warn(this, Lang.T(
                $"Range '{TxtPsvAuto.Text}' non valido: indicare un valore maggiore di 0 e fino a 5 EUR/MWh (es. 0,03).",
                $"Invalid range '{TxtPsvAuto.Text}': enter a value above 0 and up to 5 EUR/MWh (e.g. 0,03)."), PsvTitle);
            UpdateDeltaView();
            return;
        }
        // `IsChecked` is nullable; null counts as off.
        var attivo = ChkPsvAuto.IsChecked == true;
        var prec = ConfigStore.Load();
        // Returns silently only when both the switch and the range match the stored values; a
        // change to either one asks for confirmation.
        if (attivo == prec.EffectivePsvClose && nuovo == prec.EffectivePsvRange) return;
        if (!Dialogs.Confirm(this, attivo
            ? Lang.T(
                $"Attivare la chiusura automatica nel range PSV ± {Fmt(nuovo)} EUR/MWh?\n\nVale per gli ordini programmati a prezzo di mercato (non per quelli a prezzo fisso): " +
                $"se dopo {prec.EffectivePsvCloseWait} secondi l'offerta non è chiusa e il miglior prezzo del book è entro il range del PSV delle 17:30, l'offerta viene modificata " +
                $"al limite del range e si abbina ai prezzi del book; altrimenti non viene modificata e arriva una mail per chiuderla a mano.",
                $"Enable the automatic close within the PSV range ± {Fmt(nuovo)} EUR/MWh?\n\nIt applies to scheduled market-price orders (not to fixed-price ones): " +
                $"if after {prec.EffectivePsvCloseWait} seconds the offer is not closed and the best book price is within the range around the 17:30 PSV, the offer is amended " +
                $"to the range limit and matches at the book prices; otherwise it is not amended and an e-mail asks you to close it by hand.")
            : Lang.T(
                "Disattivare la chiusura automatica nel range PSV?\n\nGli ordini programmati non chiusi resteranno nel book al prezzo di invio.",
                "Disable the automatic close within the PSV range?\n\nScheduled orders not closed will stay in the book at the sent price."),
            PsvTitle, false)) { UpdateDeltaView(); return; }
        // Both settings are written in one update, so the stored switch and range cannot disagree
        // with what was confirmed.
        ConfigStore.Update(c => { c.PsvClose = attivo; c.PsvRange = nuovo; });
        UpdateDeltaView();
        Log($"Chiusura automatica nel range PSV: {(attivo ? "attiva, ± " + Fmt(nuovo) + " EUR/MWh" : "disattivata")} (utente {Environment.UserName})");
    }

    /// <summary>
    /// Shows the line with a local `HH:mm:ss` prefix and scrolls to the end; `_guiLog` receives the
    /// message without that prefix. Only an `IOException` from the file write is ignored, so a
    /// log-file failure does not stop the window.
    /// </summary>
    internal void Log(string message)
    {
        var row = $"{DateTime.Now:HH:mm:ss} {message}";
        TxtLog.AppendText(row + Environment.NewLine);
        TxtLog.ScrollToEnd();
        try { _guiLog.Write(message); } catch (IOException) { }
    }
}
