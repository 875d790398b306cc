using System.Windows;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Markup;
using System.Text.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text;
using System.Windows.Automation;
using System.ComponentModel;
using System.IO;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DaldaRia.Core;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Updates;

namespace DaldaRia.App;

/// <summary>
/// Markup extension <c>{l:T It="…" En="…"}</c>: inline two-language strings in XAML.
/// The pick follows <c>Lang.T</c>, so both candidates always exist.
///
/// For dynamic text (status lines, log lines built in code) use `Lang.T(it, en)` — same pick —
/// at the moment the line is written.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>Italian candidate — the native UI language.</summary>
    public string It { get; set; } = "";
    /// <summary>English candidate — the other supported language.</summary>
    public string En { get; set; } = "";

    // A string value, not a binding: resolved once when the element is created.
    public override object ProvideValue(IServiceProvider serviceProvider)
        => Lang.T(It, En);
}

/// <summary>
/// Update check-and-install flow shared by the startup check and Settings → "Check for software updates".
/// Install ONLY with the operator's explicit consent: Windows shows its UAC consent dialog (the MSI is per-machine),
/// so "passive" here means no extra MSI-internal UI, not silent execution.
/// Handoff: the MSI runs with <c>/passive</c> through a detached PowerShell script written next to the downloaded MSI,
/// which waits for this process to exit, then relaunches the app; its outcome is logged in AppPaths.Logs.
/// </summary>
public static class Updater
{
    /// <summary>True between the operator confirming the install and the process exiting via shutdown.</summary>
    public static bool Restarting { get; private set; }

    /// <summary>Why installing right now would be unsafe (reads as a phrase for the dialog), or null if it is a safe
    /// moment: an order window is open (the daily authorisation 09:55–10:05 or the closing send 17:20–17:35),
    /// an operation is in flight, or a scheduled order is due within 15 min.</summary>
    public static string? BlockReason()
    {
        var now = DateTime.Now;
        var t = now.TimeOfDay;
        if (t >= new TimeSpan(9, 55, 0) && t < new TimeSpan(10, 5, 0))
            return Lang.T("è in corso la fascia dell'autorizzazione giornaliera (09:55-10:05)",
                          "the daily authorisation window is in progress (09:55-10:05)");
        if (t >= new TimeSpan(17, 20, 0) && t < new TimeSpan(17, 35, 0))
            return Lang.T("è in corso la fascia dell'invio delle 17:29:58 (17:20-17:35)",
                          "the 17:29:58 send window is in progress (17:20-17:35)");
        if (Application.Current?.MainWindow is MainWindow mw && mw.IsBusy)
            return Lang.T("c'è un'operazione in corso (invio, modifica o revoca)",
                          "an operation is in progress (send, amendment or withdrawal)");
        foreach (var f in Scheduled.Files())
        {
            if (!TimeSpan.TryParse(f.Time, out var ts)) continue;
            var due = now.Date + ts;
            if (due >= now && due - now <= TimeSpan.FromMinutes(15))
                return Lang.T($"ci sono ordini programmati alle {f.Time}", $"there are orders scheduled at {f.Time}");
        }
        return null;
    }

    /// <summary>Startup passes <paramref name="manual"/>:false (silent unless an update exists); the Settings
    /// button passes true (then "already up to date" and "cannot check" are reported explicitly).
    /// <paramref name="mayInstallNow"/> is the "safe moment" contract: non-null = unsafe right now, with the human-readable reason
    /// (evaluated at offer time); null = go ahead and ask.</summary>
    public static async Task CheckAndOfferAsync(Window owner, bool manual, Func<string?> mayInstallNow, Action<string> log)
    {
        UpdateInfo? info;
        try { info = await UpdateService.CheckAsync(TimeSpan.FromSeconds(manual ? 15 : 5)); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or System.Text.Json.JsonException)
        {
            log("Verifica aggiornamenti non riuscita: " + ex.Message);
            if (manual) Dialogs.Warn(owner,
                Lang.T($"Impossibile verificare gli aggiornamenti: {ex.Message}\n\nControllare la connessione a internet e riprovare.",
                       $"Unable to check for updates: {ex.Message}\n\nCheck the internet connection and try again."), Lang.T("Aggiornamenti", "Updates"));
            return;
        }
        var current = UpdateService.CurrentVersion();
        if (info == null)
        {
            if (manual) Dialogs.Info(owner, Lang.T($"DaldaRia è aggiornato: la versione {current} è l'ultima disponibile.",
                                       $"DaldaRia is up to date: version {current} is the latest available."), Lang.T("Aggiornamenti", "Updates"));
            return;
        }
        log($"Disponibile la versione {info.Version} di DaldaRia (in uso {current})");
        var notes = info.Notes.Count > 0
            ? Lang.T("\n\nNovità:\n", "\n\nWhat's new:\n") + string.Join("\n", info.Notes.Select(n => "  • " + n))
            : "";
        var date = info.Date.Length > 0 ? $" ({info.Date})" : "";
        var what = Lang.T($"È disponibile la versione {info.Version} di DaldaRia{date}. In uso: {current}.{notes}",
                      $"Version {info.Version} of DaldaRia is available{date}. In use: {current}.{notes}");
        var title = Lang.T("Aggiornamento disponibile", "Update available");
        var why = mayInstallNow();
        if (why != null)
        {
            // Safety gate: never step on a live window/operation. The update is offered again at the next start.
            Dialogs.Info(owner, Lang.T($"{what}\n\nAdesso non è possibile installarla: {why}.\nL'aggiornamento verrà riproposto al prossimo avvio del programma (oppure da Impostazioni → Verifica aggiornamenti software).",
                                        $"{what}\n\nIt cannot be installed now: {why}.\nThe update will be offered again at the next program start (or from Settings → Check for software updates)."), title);
            return;
        }
        var go = Lang.T($"{what}\n\nL'installazione richiede i DIRITTI DI AMMINISTRATORE del PC: Windows chiederà la conferma (autore verificato: EDITORE ESEMPIO). DaldaRia si chiuderà e si riaprirà al termine; configurazione, archivi e attività pianificate restano invariati.\n\nInstallare adesso?\n\nSì = installa ora     No = più tardi (verrà riproposto al prossimo avvio)",
                            $"{what}\n\nInstallation requires ADMINISTRATOR RIGHTS on the PC: Windows will ask for confirmation (verified publisher: EDITORE ESEMPIO). DaldaRia will close and reopen when finished; configuration, archives and scheduled tasks stay unchanged.\n\nInstall now?\n\nYes = install now     No = later (it will be offered again at the next start)");
        if (!Dialogs.Confirm(owner, go, title))
        {
            log("Aggiornamento alla versione " + info.Version + " rimandato dall'utente");
            return;
        }
        string msi;
        try
        {
            log("Download della versione " + info.Version + " in corso...");
            msi = await UpdateService.DownloadAndVerifyAsync(info);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or IOException)
        {
            log("Aggiornamento non installato: " + ex.Message);
            Dialogs.Error(owner, Lang.T($"Aggiornamento non installato: {ex.Message}\n\nIl programma resta alla versione {current}.",
                                         $"Update not installed: {ex.Message}\n\nThe program stays at version {current}."), Lang.T("Aggiornamento", "Update"));
            return;
        }
        log("Versione " + info.Version + " scaricata e verificata (impronta SHA-256 e firma EDITORE ESEMPIO): avvio dell'installazione");
        StartInstaller(msi, info.Version);
        Restarting = true;
        Application.Current.Shutdown();
    }

    private static void StartInstaller(string msi, string version)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "DaldaRia.exe");
        var log = Path.Combine(AppPaths.Logs, $"caldera_update_{DateTime.Now:yyyyMMdd}.log");
        var script = Path.Combine(Path.GetDirectoryName(msi)!, "installa_aggiornamento.ps1");
        File.WriteAllText(script,
            // Waits for this process, runs the MSI through the UAC consent dialog, logs the outcome
            // code, and relaunches the app whatever the outcome.
            """
            param([int]$WaitPid, [string]$Msi, [string]$App, [string]$Log, [string]$Version)
            function Write-Log($m) { Add-Content -Path $Log -Value ("{0:yyyy-MM-dd HH:mm:ss} {1}" -f (Get-Date), $m) -Encoding UTF8 }
            try { Wait-Process -Id $WaitPid -Timeout 60 -ErrorAction SilentlyContinue } catch { }
            Write-Log "Installazione della versione $Version avviata: $Msi"
            try {
                $p = Start-Process msiexec.exe -ArgumentList "/i `"$Msi`" /passive /norestart" -Verb RunAs -Wait -PassThru
                $code = $p.ExitCode
            } catch { $code = 1602 }
            switch ($code) {
                0 { Write-Log "Versione $Version installata correttamente" }
                3010 { Write-Log "Versione $Version installata: Windows chiede un riavvio del PC" }
                1602 { Write-Log "Installazione annullata (conferma di amministratore non data)" }
                default { Write-Log "Installazione non riuscita (codice $code)" }
            }
            Start-Process $App
            """, new System.Text.UTF8Encoding(true));
        Directory.CreateDirectory(AppPaths.Logs);
        var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", script,
                                    "-WaitPid", Environment.ProcessId.ToString(), "-Msi", msi, "-App", exe, "-Log", log, "-Version", version ?? "" })
            psi.ArgumentList.Add(arg);
        System.Diagnostics.Process.Start(psi);
    }
}

// View models: thin wrappers read by the XAML. No MVVM framework: INotifyPropertyChanged by hand.

/// <summary>Base with the boilerplate <see cref="INotifyPropertyChanged"/> bookkeeping.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}

/// <summary>One best-bids row of one product (buy and sell side). Read-only grid.
/// The up/down direction of the last change is shown as an arrow next to the price.</summary>
public sealed class BookRowVm
{
    public string PrezzoAcqT => PrezzoAcq + Arrow(AcqDir);
    public string PrezzoVendT => PrezzoVend + Arrow(VendDir);
    private static string Arrow(string d) => d == "up" ? " ▲" : d == "down" ? " ▼" : "";
    public string Prodotto { get; init; } = "";
    public string QtaAcq { get; init; } = "";
    public string PrezzoAcq { get; init; } = "";
    public string QtaVend { get; init; } = "";
    public string PrezzoVend { get; init; } = "";
    /// <summary>"up" / "down" / "" — compare with the previous value of the same cell.</summary>
    public string AcqDir { get; init; } = "";
    public string VendDir { get; init; } = "";
}

/// <summary>A tradeable company with its code, for the company combo. <see cref="Name"/> / <see cref="Code"/>
/// feed the combo template; <see cref="IsChecked"/> starts checked.</summary>
public sealed class CompanyVm : Observable
{
    private bool _checked;
    public CompanyVm(string name, string code) { _checked = true; Name = name; Code = code; }
    public string Name { get; }
    public string Code { get; }
    public bool IsChecked
    {
        get => _checked;
        set { if (Set(ref _checked, value)) CheckedChanged?.Invoke(); }
    }

    public event Action? CheckedChanged;
}

/// <summary>One editable ORDINI row. Keeps a start-of-edit snapshot so an edit can be cancelled.</summary>
public sealed class OrderRowVm : Observable, IEditableObject
{
    private string _societa;
    private string _prodotto;
    private string _quantita;
    private string _prezzo;
    private string _impegno;
    private (string Societa, string Prodotto, string Operazione, string Quantita, string Prezzo)? _before;

    /// <summary>Buy side word in the interface language.</summary>
    public static string Buy => Lang.T("Acquisto", "Buy");
    /// <summary>Sell side word in the interface language — see <see cref="Buy"/>.</summary>
    public static string Sell => Lang.T("Vendita", "Sell");

    public void BeginEdit()
    {
        _before ??= (_societa, _prodotto, _operazione, _quantita, _prezzo);
    }
    public void EndEdit() => _before = null;
    public void CancelEdit()
    {
        if (_before is not { } snapshot) return;
        Societa = snapshot.Societa;
        Prodotto = snapshot.Prodotto;
        Operazione = snapshot.Operazione;
        Quantita = snapshot.Quantita;
        Prezzo = snapshot.Prezzo;
        _before = null;
    }

    public string Societa { get => _societa; set => Set(ref _societa, value); }
    public string Prodotto { get => _prodotto; set => Set(ref _prodotto, value); }
    /// <summary>Side word: <see cref="Buy"/> or <see cref="Sell"/>.</summary>
    public string Operazione { get => _operazione; set => Set(ref _operazione, value); }
    /// <summary>Sell → 'V' / Buy → 'A'; null for any other side word.</summary>
    public char? Side => _operazione switch { var s when s == Buy => 'A', var s when s == Sell => 'V', _ => null };

    public string Quantita { get => _quantita; set => Set(ref _quantita, value); }
    public string Prezzo { get => _prezzo; set => Set(ref _prezzo, value); }
    public string Impegno { get => _impegno; set => Set(ref _impegno, value); }
    private string _operazione = Buy;
}

/// <summary>One guarantee line with its pre-rendered text fragments.</summary>
public sealed record GuaranteeVm(string Societa, string GaranziaT, string EsposizioneT, string CapienzaT, string ProgrammatiT, string DisponibileT);

/// <summary>One fill row (ESEGUITI grid and the summary report).</summary>
public sealed record TradeVm(DateTime Time, string Prodotto, decimal Quantita, decimal Prezzo)
{
    public string Ora => Time.ToString("HH:mm:ss");
    public string QuantitaT => ItNumber.Format(Quantita);
    public string PrezzoT => ItNumber.Format(Prezzo);
    /// <summary>Cash value of the trade: price × quantity × 24, shown as a thousands-grouped whole number.</summary>
    public decimal Controvalore => Quantita * Prezzo * 24;
    public string ControvaloreT => Controvalore.ToString("#,##0", ItNumber.It);
}

/// <summary>One scheduled-order grid row: a read-only, flattened view of a queued order.</summary>
public sealed record ScheduledVm(string Orario, string Path, string Societa, string Prodotto, string Operazione, string Quantita, string Prezzo);
