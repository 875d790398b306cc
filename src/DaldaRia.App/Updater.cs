using System.IO;
using System.Net.Http;
using System.Windows;
using DaldaRia.Core;
using DaldaRia.Core.Updates;

namespace DaldaRia.App;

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
        // The window is half-open on the local clock: 09:55:00 blocks and 10:05:00 no longer does.
        if (t >= new TimeSpan(9, 55, 0) && t < new TimeSpan(10, 5, 0))
            return Lang.T("è in corso la fascia dell'autorizzazione giornaliera (09:55-10:05)",
                          "the daily authorisation window is in progress (09:55-10:05)");
        // Same half-open rule: 17:20:00 is inside the window and 17:35:00 is outside.
        if (t >= new TimeSpan(17, 20, 0) && t < new TimeSpan(17, 35, 0))
            return Lang.T("è in corso la fascia dell'invio delle 17:29:58 (17:20-17:35)",
                          "the 17:29:58 send window is in progress (17:20-17:35)");
        // The busy check is skipped when there is no current application or the main window is not
        // a MainWindow.
        if (Application.Current?.MainWindow is MainWindow mw && mw.IsBusy)
            return Lang.T("c'è un'operazione in corso (invio, modifica o revoca)",
                          "an operation is in progress (send, amendment or withdrawal)");
        foreach (var f in Scheduled.Files())
        {
            // A scheduled file whose time does not parse is skipped, so it never blocks the
            // install.
            if (!TimeSpan.TryParse(f.Time, out var ts)) continue;
            // The time is taken as today's. For example, "14:00" checked at 13:50 is due in 10 min
            // and blocks; checked at 14:01 it is in the past and does not block.
            var due = now.Date + ts;
            if (due >= now && due - now <= TimeSpan.FromMinutes(15))
                return Lang.T($"ci sono ordini programmati alle {f.Time}", $"there are orders scheduled at {f.Time}");
        }
        return null;
    }

    /// <summary>Startup passes <paramref name="manual"/>:false (silent unless an update exists); the Settings
    /// button passes true (then "already up to date" and "cannot check" are reported explicitly).
    /// <paramref name="blockReason"/> is the "safe moment" contract: non-null = unsafe right now, with the human-readable reason
    /// (evaluated at offer time); null = go ahead and ask.</summary>
    public static async Task CheckAndOfferAsync(Window owner, bool manual, Func<string?> blockReason, Action<string> log)
    {
        UpdateInfo? info;
        // Timeout is 15 s when the check is asked for from Settings and 5 s at startup.
        try { info = await UpdateService.CheckAsync(TimeSpan.FromSeconds(manual ? 15 : 5)); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or System.Text.Json.JsonException)
        {
            // Only network, timeout and bad-data errors are caught here; any other exception
            // reaches the caller.
            log("Verifica aggiornamenti non riuscita: " + ex.Message);
            if (manual) Dialogs.Warn(owner,
                Lang.T($"Impossibile verificare gli aggiornamenti: {ex.Message}\n\nControllare la connessione a internet e riprovare.",
                       $"Unable to check for updates: {ex.Message}\n\nCheck the internet connection and try again."), Lang.T("Aggiornamenti", "Updates"));
            return;
        }
        var current = UpdateService.CurrentVersion();
        // A null result means there is no newer version, so the operator is told only on a manual
        // check.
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
        // The safe-moment test runs here, just before asking, not when the check started.
        var why = blockReason();
        if (why != null)
        {
            // Safety gate: never step on a live window/operation. The update is offered again at the next start.
            Dialogs.Info(owner, Lang.T($"{what}\n\nAdesso non è possibile installarla: {why}.\nL'aggiornamento verrà riproposto al prossimo avvio del programma (oppure da Impostazioni → Verifica aggiornamenti software).",
                                        $"{what}\n\nIt cannot be installed now: {why}.\nThe update will be offered again at the next program start (or from Settings → Check for software updates)."), title);
            return;
        }
        var go = Lang.T($"{what}\n\nL'installazione richiede i DIRITTI DI AMMINISTRATORE del PC: Windows chiederà la conferma (autore verificato: EDITORE ESEMPIO). DaldaRia si chiuderà e si riaprirà al termine; configurazione, archivi e attività pianificate restano invariati.\n\nInstallare adesso?\n\nSì = installa ora     No = più tardi (verrà riproposto al prossimo avvio)",
                            $"{what}\n\nInstallation requires ADMINISTRATOR RIGHTS on the PC: Windows will ask for confirmation (verified publisher: EDITORE ESEMPIO). DaldaRia will close and reopen when finished; configuration, archives and scheduled tasks stay unchanged.\n\nInstall now?\n\nYes = install now     No = later (it will be offered again at the next start)");
        // Declining writes nothing but a log line, so the next check offers the update again.
        if (!Dialogs.Confirm(owner, go, title))
        {
            log("Aggiornamento alla versione " + info.Version + " rimandato dall'utente");
            return;
        }
        string msi;
        try
        {
            log("Download della versione " + info.Version + " in corso...");
            // The MSI path is returned only after the download has been verified; a failure leaves
            // the running version in place.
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
        // The installer is started before shutdown because the script waits on this process id. If
        // StartInstaller throws, Restarting stays false and the app keeps running.
        StartInstaller(msi, info.Version);
        Restarting = true;
        // Restarting is set before Shutdown so that code running during shutdown can tell this
        // exit apart from a normal close.
        Application.Current.Shutdown();
    }

    private static void StartInstaller(string msi, string version)
    {
        // The relaunch target is this exe in the app base directory.
        var exe = Path.Combine(AppContext.BaseDirectory, "DaldaRia.exe");
        // There is one log per day, and the script appends to it.
        var log = Path.Combine(AppPaths.Logs, $"caldera_update_{DateTime.Now:yyyyMMdd}.log");
        // The script sits next to the MSI and is overwritten on every install.
        var script = Path.Combine(Path.GetDirectoryName(msi)!, "installa_aggiornamento.ps1");
        // The BOM makes PowerShell read the script as UTF-8. If this process has not exited within
        // 60 s, the script goes on anyway. A failed Start-Process, such as a refused UAC prompt,
        // is logged as code 1602.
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
        // The log folder must exist before the script's Add-Content writes to it.
        Directory.CreateDirectory(AppPaths.Logs);
        var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        // Each argument is added on its own, so paths with spaces stay intact. -File maps the
        // named values onto the script's param() block. Bypass lets the just-written script run
        // whatever the execution policy is.
        foreach (var arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", script,
                                    "-WaitPid", Environment.ProcessId.ToString(), "-Msi", msi, "-App", exe, "-Log", log, "-Version", version ?? "" })
            psi.ArgumentList.Add(arg);
        // The process is not waited on: the script has to outlive this process.
        System.Diagnostics.Process.Start(psi);
    }
}
