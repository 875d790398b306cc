/*
 * Settings dialog that fills its controls from the saved configuration, lets the user test a smart
 * card login and a notification e-mail, manage the scheduled tasks and check for updates, then
 * writes everything back in one step on save. The constructor loads the configuration once into
 * _cfg, and LoadFields fills every tab from it. After that, _cfg only supplies stored secrets and
 * fallback values; saving goes through ConfigStore.Update instead. LoadCertificates,
 * LoadCompanyBackup and RefreshTasks rebuild their controls from scratch each time, so their
 * buttons can re-run them. BtnSave_Click checks the fields tab by tab, jumps back to the failing
 * tab and stores nothing until every check passes; it then sets DialogResult to true, which closes
 * the dialog.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DaldaRia.Core;
using DaldaRia.Core.Config;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Notifications;
using DaldaRia.Core.Setup;
using DaldaRia.Core.SmartCard;
using Microsoft.Win32;

namespace DaldaRia.App;

public partial class SettingsWindow : Window
{
    private readonly bool _firstRun;
    /// <summary>
    /// Snapshot of the configuration taken when the window opens. It is read for display and for
    /// keeping stored secrets when their boxes are left empty, but it is never written back; the
    /// save goes through ConfigStore.Update.
    /// </summary>
    private readonly AppConfig _cfg;
    /// <summary>
    /// Every certificate read by the last LoadCertificates call, before the smart card filter; it
    /// stays empty when the read fails.
    /// </summary>
    private List<CertificateInfo> _certs = [];

    /// <summary>Company offered in the operator list: name and code.</summary>
    private sealed record OperatorItem(string Name, string Code)
    {
        /// <summary>
        /// Text the operator list orders by, so companies are sorted by name first and code second.
        /// </summary>
        public string Display => $"{Name} ({Code})";
    }

    /// <summary>Scheduled-task row for the Tasks tab.</summary>
    private sealed record TaskRow(string Name, string Schedule, string State, string Last, string Next);

    /// <summary>
    /// The test version keeps its data (notably the scheduled-task plan) in a separate
    /// folder, so it could not create the tasks without replacing the real program's.
    /// </summary>
    private static bool IsTestInstance =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DALDARIA_HOME"));

    /// <summary>
    /// A first run changes only the title, the intro text and the save button caption; the field
    /// loading is the same in both modes.
    /// </summary>
    public SettingsWindow(bool firstRun)
    {
        // InitializeComponent must come first, because every line below writes into controls that
        // it creates.
        InitializeComponent();
        TxtVersion.Text = Lang.T("Versione in uso: ", "Version in use: ") + Core.Updates.UpdateService.CurrentVersion();
        _firstRun = firstRun;
        _cfg = ConfigStore.Load();
        if (firstRun)
        {
            Title = Lang.T("DaldaRia - Configurazione iniziale", "DaldaRia - Initial setup");
            TxtIntro.Text = Lang.T("Benvenuto in DaldaRia. Completare la configurazione: 1) certificati della chiavetta e PIN (obbligatori), 2) notifiche e-mail, 3) backup e 4) attività pianificate (facoltativi, modificabili in seguito da Impostazioni).", "Welcome to DaldaRia. Complete the setup: 1) smart card certificates and PIN (required), 2) e-mail notifications, 3) backup and 4) scheduled tasks (optional, can be changed later in Settings).");
            BtnSave.Content = Lang.T("Salva e avvia", "Save and start");
        }
        // Runs last, after the first-run texts are set, so the certificate message it may write is
        // not overwritten.
        LoadFields();
    }

    private void LoadFields()
    {
        LoadCertificates();
        // A null result from Unprotect is taken as "no PIN stored"; the PIN itself is never placed
        // in the box.
        TxtPinState.Text = Secrets.Unprotect(_cfg.PinProtected) is null ? Lang.T("PIN non ancora salvato", "PIN not yet stored") : Lang.T("PIN salvato (cifrato)", "PIN stored (encrypted)");

        // Index 0 is Italian and 1 is English, matching the order of the items in the language
        // list.
        CmbLanguage.SelectedIndex = Lang.IsEnglish ? 1 : 0;
        TxtBaseUrl.Text = _cfg.BaseUrl;
        // CompanyFolders maps company code to name, so the key becomes Code and the value becomes
        // Name here.
        var operators = CompanyFolders.Load()
            .Select(kv => new OperatorItem(kv.Value, kv.Key))
            .OrderBy(o => o.Display)
            .ToList();
        // An empty configured code counts as "none", so no placeholder entry is added for it.
        if (!string.IsNullOrEmpty(_cfg.OperatorCode) && operators.All(o => o.Code != _cfg.OperatorCode))
        {
            // The configured company may have access removed since: keep it selectable.
            operators.Insert(0, new OperatorItem(Lang.T("società configurata", "configured company"), _cfg.OperatorCode));
        }
        // With no known company and no configured code, the list is left without items, and saving
        // will not change the stored operator.
        if (operators.Count > 0)
        {
            CmbOperator.ItemsSource = operators;
            // If the configured code is in the list, that entry is chosen; if no code is
            // configured, nothing is chosen; otherwise the first entry is used. For example, an
            // empty but non-null code matches nothing, so operators[0] gets selected.
            CmbOperator.SelectedItem = operators.FirstOrDefault(o => o.Code == _cfg.OperatorCode)
                                       ?? (_cfg.OperatorCode is null ? null : operators[0]);
        }

        var mail = _cfg.Mail;
        (mail.Provider switch { "smtp" => RbMailSmtp, "graph" => RbMailGraph, _ => RbMailNone }).IsChecked = true;
        TxtMailFrom.Text = mail.From;
        TxtMailTo.Text = mail.To;
        TxtSmtpHost.Text = mail.SmtpHost;
        TxtSmtpPort.Text = mail.SmtpPort.ToString();
        // SelectedItem below matches by string; a stored value outside these three leaves nothing
        // selected, and MailFromFields then saves "starttls".
        CmbSmtpSecurity.ItemsSource = new[] { "starttls", "ssl", "nessuna" };
        CmbSmtpSecurity.SelectedItem = mail.SmtpSecurity;
        TxtSmtpUser.Text = mail.SmtpUser;
        // The stored SMTP password is never shown; only a note appears, and an empty password box
        // on save keeps the old value.
        TxtSmtpPwdState.Text = mail.SmtpPasswordProtected is null ? "" : Lang.T("password salvata (lasciare vuoto per mantenerla)", "password stored (leave empty to keep it)");
        TxtGraphTenant.Text = mail.GraphTenantId;
        TxtGraphClient.Text = mail.GraphClientId;
        TxtGraphPwdState.Text = mail.GraphSecretProtected is null ? "" : Lang.T("segreto salvato (lasciare vuoto per mantenerlo)", "secret stored (leave empty to keep it)");
        // Called by hand, because the radio button changes made during InitializeComponent ran
        // before the mail boxes existed and returned early.
        MailProvider_Changed(this, new RoutedEventArgs());

        TxtBackupDir.Text = _cfg.BackupDir;
        LoadCompanyBackup();
        // EffectiveMatchMails is what gets shown, while the save writes the plain checkbox state
        // into MatchMails.
        ChkMatchMails.IsChecked = _cfg.EffectiveMatchMails;
        RunDataDir.Text = AppPaths.Root;
        RefreshTasks();
    }

    /// <summary>Reads the certificates of the smart card; never blocks the window if it fails.</summary>
    private void LoadCertificates()
    {
        // The error is kept so that, when no certificate can be shown, the message below reports
        // the read failure rather than a missing smart card.
        string? readError = null;
        try
        {
            // On a failed read the lists become empty and the window still opens, so the user can
            // insert the card and reload.
            _certs = CertificateCatalog.List();
        }
        catch (Exception ex)
        {
            _certs = [];
            readError = Lang.T("Certificati non leggibili: ", "Certificates cannot be read: ") + ex.Message;
        }

        // The "all certificates" checkbox turns off the smart card filter. Certificates whose
        // provider fails IsSmartCard are then listed too, but they are never auto-selected.
        var shown = ChkAllCerts.IsChecked == true ? _certs : _certs.Where(IsSmartCard).ToList();
        CmbAuthCert.ItemsSource = shown;
        // Both lists share the same filtered list, so the access and signature choices are made
        // from the same candidates.
        CmbSignCert.ItemsSource = shown;
        // Preselect: the configured ones, else the first smart card certificate without non-repudiation (auth) / with non-repudiation (sign).
        CmbAuthCert.SelectedItem = shown.FirstOrDefault(c => c.Thumbprint.Equals(_cfg.AuthCertThumbprint, StringComparison.OrdinalIgnoreCase))
                                   ?? shown.FirstOrDefault(c => IsSmartCard(c) && !c.NonRepudiation);
        // Same rule as the access certificate, except that the fallback requires non-repudiation.
        // So a card holding one of each kind gets both lists filled without user input.
        CmbSignCert.SelectedItem = shown.FirstOrDefault(c => c.Thumbprint.Equals(_cfg.SignCertThumbprint, StringComparison.OrdinalIgnoreCase))
                                   ?? shown.FirstOrDefault(c => IsSmartCard(c) && c.NonRepudiation);
        // This only writes a message when the list is empty; an older message in the login result
        // line is not cleared otherwise.
        if (shown.Count == 0)
        {
            TxtLoginResult.Text = readError ?? Lang.T("Nessun certificato della smart card trovato: inserire la chiavetta e premere \"Rileggi certificati\".", "No smart card certificate found: insert the smart card and press \"Reload certificates\".");
        }
    }

    /// <summary>
    /// A certificate counts as a smart card one only if its key provider is named and its name does
    /// not start with "Microsoft". For example, the software key storage providers shipped with
    /// Windows are filtered out.
    /// </summary>
    private static bool IsSmartCard(CertificateInfo c) => c.Provider.Length > 0 && !c.Provider.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);

    private void ChkAllCerts_Changed(object sender, RoutedEventArgs e) => LoadCertificates();

    private void BtnReloadCerts_Click(object sender, RoutedEventArgs e) => LoadCertificates();

    /// <summary>
    /// async void is the usual shape for a WPF event handler; every exception is caught inside, so
    /// none can escape to the dispatcher.
    /// </summary>
    private async void BtnTestLogin_Click(object sender, RoutedEventArgs e)
    {
        if (CmbAuthCert.SelectedItem is not CertificateInfo cert)
        {
            TxtLoginResult.Text = Lang.T("Scegliere il certificato di accesso.", "Choose the access certificate.");
            return;
        }
        // A PIN typed in the box is used before the stored one, so a new PIN can be tested before
        // it is saved.
        var pin = PwdPin.Password.Length > 0 ? PwdPin.Password : Secrets.Unprotect(_cfg.PinProtected);
        if (string.IsNullOrEmpty(pin))
        {
            TxtLoginResult.Text = Lang.T("Inserire il PIN della smart card.", "Enter the smart card PIN.");
            return;
        }

        // Test with the current form values, without saving anything yet.
        var test = new AppConfig
        {
            BaseUrl = TxtBaseUrl.Text.Trim(),
            AuthCertThumbprint = cert.Thumbprint,
            PinProtected = Secrets.Protect(pin),
        };
        // The button is disabled during the check so it cannot start a second login at the same
        // time; the finally block turns it back on on every path.
        BtnTestLogin.IsEnabled = false;
        TxtLoginResult.Foreground = Brushes.Gray;
        TxtLoginResult.Text = Lang.T("Verifica in corso...", "Checking...");
        try
        {
            // Task.Run starts the connection off the UI thread, and the await comes back to the UI
            // thread, so the controls below can be updated directly. The using block disposes the
            // client once the operator list has been copied.
            using var client = await Task.Run(() => CalderaClient.ConnectAsync(test));
            var operators = client.Operators.Select(o => new OperatorItem(o.Name, o.Code)).ToList();
            // The current choice is read before ItemsSource is replaced, because a new ItemsSource
            // drops the selection. It falls back to the configured code, and then to the first
            // company the server returned.
            var selected = (CmbOperator.SelectedItem as OperatorItem)?.Code ?? _cfg.OperatorCode;
            CmbOperator.ItemsSource = operators;
            CmbOperator.SelectedItem = operators.FirstOrDefault(o => o.Code == selected) ?? operators.FirstOrDefault();
            TxtLoginResult.Foreground = Brushes.DarkGreen;
            // The operator list from the server now replaces the cached one, so a later save can
            // store any company the login allows.
            TxtLoginResult.Text = Lang.T($"Accesso OK: {client.Login.User}, {operators.Count} società abilitate.", $"Login OK: {client.Login.User}, {operators.Count} companies enabled.");
        }
        catch (Exception ex)
        {
            TxtLoginResult.Foreground = Brushes.Firebrick;
            // A rejected PIN shows its own message with no prefix; any other failure gets the
            // "login failed" prefix.
            TxtLoginResult.Text = ex is CapiPin.PinRejectedException ? ex.Message : Lang.T("Accesso non riuscito: ", "Login failed: ") + ex.Message;
        }
        finally
        {
            BtnTestLogin.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the radio buttons in order, so SMTP wins over Graph, and neither being checked means
    /// "none".
    /// </summary>
    private string Provider => RbMailSmtp.IsChecked == true ? "smtp" : RbMailGraph.IsChecked == true ? "graph" : "none";

    private void MailProvider_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events from radio buttons set in XAML fire during InitializeComponent, before
        // the mail group boxes are assigned; the null check skips those calls.
        if (BoxSmtp is null)
        {
            return; // on load
        }
        BoxSmtp.Visibility = Provider == "smtp" ? Visibility.Visible : Visibility.Collapsed;
        BoxGraph.Visibility = Provider == "graph" ? Visibility.Visible : Visibility.Collapsed;
        // Sets two controls at once: the shared sender and recipient fields and the test button
        // are hidden only when no provider is chosen.
        GridMailCommon.Visibility = BtnTestMail.Visibility = Provider == "none" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Builds the mail settings from the form for both the test and the save. A non-numeric port
    /// such as "abc" becomes 587, and an empty password or secret box keeps the encrypted value
    /// already stored.
    /// </summary>
    private MailSettings MailFromFields() => new()
    {
        Provider = Provider,
        From = TxtMailFrom.Text.Trim(),
        To = TxtMailTo.Text.Trim(),
        SmtpHost = TxtSmtpHost.Text.Trim(),
        SmtpPort = int.TryParse(TxtSmtpPort.Text, out var port) ? port : 587,
        SmtpSecurity = CmbSmtpSecurity.SelectedItem as string ?? "starttls",
        SmtpUser = TxtSmtpUser.Text.Trim(),
        SmtpPasswordProtected = PwdSmtp.Password.Length > 0 ? Secrets.Protect(PwdSmtp.Password) : _cfg.Mail.SmtpPasswordProtected,
        GraphTenantId = TxtGraphTenant.Text.Trim(),
        GraphClientId = TxtGraphClient.Text.Trim(),
        GraphSecretProtected = PwdGraph.Password.Length > 0 ? Secrets.Protect(PwdGraph.Password) : _cfg.Mail.GraphSecretProtected,
    };

    private async void BtnTestMail_Click(object sender, RoutedEventArgs e)
    {
        BtnTestMail.IsEnabled = false;
        TxtMailResult.Foreground = Brushes.Gray;
        TxtMailResult.Text = Lang.T("Invio in corso...", "Sending...");
        // Sends with the current form values, not the saved ones, so a configuration can be tried
        // out before it is stored.
        var result = await Mailer.SendAsync(MailFromFields(),
            Lang.T("[CALDERA] Mail di prova", "[CALDERA] Test e-mail"),
            Lang.T($"Mail di prova di DaldaRia inviata il {DateTime.Now:dd/MM/yyyy HH:mm:ss} dall'utente {Environment.UserName}.\r\n\r\nSe la ricevi, le notifiche sono configurate correttamente.",
                $"DaldaRia test e-mail sent on {DateTime.Now:dd/MM/yyyy HH:mm:ss} by user {Environment.UserName}.\r\n\r\nIf you receive it, notifications are set up correctly."));
        TxtMailResult.Foreground = Mailer.IsSent(result) ? Brushes.DarkGreen : Brushes.Firebrick;
        // When the mail is sent, the Italian text shows the string returned by the sender as it
        // is, while the English text shows a fixed message; a failure always shows the returned
        // text.
        TxtMailResult.Text = Mailer.IsSent(result) ? Lang.T(result, "E-mail sent") : result;
        BtnTestMail.IsEnabled = true;
    }

    /// <summary>
    /// The general backup folder uses the same picker helper as the per-company rows.
    /// </summary>
    private void BtnBrowseBackup_Click(object sender, RoutedEventArgs e) =>
        BrowseInto(TxtBackupDir, Lang.T("Cartella di backup generale", "General backup folder"));

    /// <summary>
    /// Opens a folder picker over this window and writes the chosen path into the given box;
    /// cancelling leaves the box unchanged.
    /// </summary>
    private void BrowseInto(TextBox box, string title)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            InitialDirectory = Directory.Exists(box.Text) ? box.Text : "",
        };
        if (dialog.ShowDialog(this) == true)
        {
            box.Text = dialog.FolderName;
        }
    }

    // Per-company backup folder: one row per company, labelled with its name (the code in the tooltip).
    private readonly Dictionary<string, TextBox> _companyBackup = [];

    /// <summary>
    /// Builds one row per company, each holding a label, a path box and a browse button, and
    /// records each box by company code for BtnSave_Click to read.
    /// </summary>
    private void LoadCompanyBackup()
    {
        var names = CompanyFolders.Load();
        var companyDirs = _cfg.CompanyBackupDirs ?? [];
        // A code with a configured folder but no cached name gets a row labelled with the code
        // itself, so its folder stays visible and can be edited.
        foreach (var stray in companyDirs.Keys.Where(k => !names.ContainsKey(k)))
        {
            names[stray] = stray; // a configured folder whose name is not cached yet
        }

        PnlCompanyBackup.Children.Clear();
        // Both the panel and the map are emptied first, so calling this again does not leave stale
        // rows or boxes.
        _companyBackup.Clear();
        if (names.Count == 0)
        {
            PnlCompanyBackup.Children.Add(new TextBlock
            {
                Text = Lang.T("Nessuna società nota: premere \"Verifica accesso a CALDERA\" nella scheda 1, salvare e riaprire le Impostazioni.",
                    "No known company: press \"Test CALDERA login\" in tab 1, save and reopen Settings."),
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
            });
            // Without any company there are no boxes, so the save step stores no per-company
            // folders.
            return;
        }

        // Rows are sorted by company name; the code only appears in the label's tooltip.
        foreach (var (code, name) in names.OrderBy(kv => kv.Value))
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var label = new TextBlock { Text = name, Width = 170, VerticalAlignment = VerticalAlignment.Center, ToolTip = code };
            var box = new TextBox { Padding = new Thickness(3), Text = companyDirs.GetValueOrDefault(code) ?? "" };
            var browse = new Button
            {
                Content = Lang.T("Sfoglia...", "Browse..."),
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(6, 0, 0, 0),
            };
            // Each loop pass has its own box and name variables, so every browse button fills its
            // own row.
            browse.Click += (_, _) => BrowseInto(box, Lang.T("Cartella di backup di " + name, "Backup folder of " + name));
            // The label and the button are docked and added before the box. The box, added last,
            // fills the space left between them, because a DockPanel stretches its last child by
            // default.
            DockPanel.SetDock(label, Dock.Left);
            DockPanel.SetDock(browse, Dock.Right);
            row.Children.Add(label);
            row.Children.Add(browse);
            row.Children.Add(box);
            PnlCompanyBackup.Children.Add(row);
            // Keyed by code, so the saved dictionary uses codes whatever name each row shows.
            _companyBackup[code] = box;
        }
    }

    // Scheduled tasks tab ------------------------------------------------

    /// <summary>Task names in the current language (the stored names are Italian and must not change).</summary>
    private static string TaskName(string name) => Lang.IsEnglish
        ? name switch
        {
            "Autorizzazione" => "Authorisation",
            "Offerte 17-29-58" => "Offers 17-29-58",
            "Ordini programmati" => "Scheduled orders",
            _ => name,
        }
        : name;

    /// <summary>
    /// Fills the task grid from the current scheduler state. The last run shows "OK" when its
    /// result is 0; any other result shows the code, such as "code 1". A time that is missing shows
    /// as "-".
    /// </summary>
    private void RefreshTasks()
    {
        try
        {
            var status = ScheduledTasks.Status();
            GridTasks.ItemsSource = status.Select(s => new TaskRow(
                TaskName(s.Name),
                s.Schedule,
                !s.Exists ? Lang.T("non creata", "not created") : (s.Enabled ? Lang.T("attiva", "enabled") : Lang.T("DISATTIVATA", "DISABLED")),
                s.LastRun is { } l ? $"{l:dd/MM HH:mm} ({(s.LastResult is 0 ? "OK" : Lang.T("codice ", "code ") + s.LastResult)})" : "-",
                s.NextRun is { } n ? $"{n:dd/MM HH:mm}" : "-")).ToList();
        }
        catch (Exception ex)
        {
            // If the status cannot be read, the grid keeps its previous rows and only the note
            // changes.
            TxtTasksNote.Text = Lang.T("Stato delle attività non leggibile: ", "Task status cannot be read: ") + ex.Message;
        }

        // Checked after the status read, so a test instance always shows the test note, even in
        // place of a read error.
        if (IsTestInstance)
        {
            TxtTasksNote.Text = Lang.T("Versione di prova (cartella dati separata): le attività pianificate non si creano da qui. Si attivano con l'installazione definitiva, quando si passa al nuovo programma.",
                "Test version (separate data folder): scheduled tasks cannot be created from here. They are enabled with the final installation.");
            // All four task-changing buttons are disabled in one chained assignment; the refresh
            // button stays enabled.
            BtnTasksInstall.IsEnabled = BtnTasksDisable.IsEnabled = BtnTasksEnable.IsEnabled = BtnTasksRemove.IsEnabled = false;
        }
    }

    private static string TasksTitle => Lang.T("Attività pianificate", "Scheduled tasks");

    private void BtnTasksRefresh_Click(object sender, RoutedEventArgs e) => RefreshTasks();

    /// <summary>
    /// Creates or updates the tasks for the agent program at its default path, after checking that
    /// the program exists and asking for the user's Windows password.
    /// </summary>
    private void BtnTasksInstall_Click(object sender, RoutedEventArgs e)
    {
        var agentPath = ScheduledTasks.DefaultAgentPath();
        if (!File.Exists(agentPath))
        {
            Dialogs.Error(this, Lang.T("Programma per le attività non trovato: ", "Task program not found: ") + agentPath, TasksTitle);
            return;
        }
        var password = Dialogs.AskSecret(this, TasksTitle,
            Lang.T($"Password di Windows dell'utente {Environment.UserDomainName}\\{Environment.UserName}.\n\n" +
                   "Serve a Windows per eseguire gli invii automatici anche con l'utente scollegato. Viene consegnata all'Utilità di pianificazione e non viene salvata dal tool.",
                   $"Windows password of user {Environment.UserDomainName}\\{Environment.UserName}.\n\n" +
                   "Windows needs it to run the automatic sends even when the user is logged off. It is handed to Task Scheduler and is not stored by the tool."));
        // Cancelling or an empty entry stops here, before anything is handed to the scheduler.
        if (string.IsNullOrEmpty(password))
        {
            return;
        }
        try
        {
            ScheduledTasks.Install(agentPath, password);
            Dialogs.Info(this, Lang.T("Attività pianificate create o aggiornate nella cartella \"\\DaldaRia\\\".",
                "Scheduled tasks created or updated in the \"\\DaldaRia\\\" folder."), TasksTitle);
        }
        catch (Exception ex)
        {
            // 0x8007052E: wrong Windows password
            var wrongPassword = ex.HResult == -2147023570;
            // The wrong-password case gets its own message without the exception text; every other
            // failure shows the exception message.
            Dialogs.Error(this, wrongPassword ? Lang.T("Password di Windows non corretta: attività non create.", "Wrong Windows password: tasks not created.") : Lang.T("Attività non create: ", "Tasks not created: ") + ex.Message, TasksTitle);
        }
        // Runs whether or not the install succeeded, so the grid shows what the scheduler really
        // holds.
        RefreshTasks();
    }

    /// <summary>
    /// Asks for confirmation first, because disabling also stops sends that are already scheduled;
    /// the grid is refreshed even if the change failed.
    /// </summary>
    private void BtnTasksDisable_Click(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm(this, Lang.T("Disattivare le attività pianificate? Gli invii automatici (anche quelli già programmati) non partiranno finché non vengono riattivate.",
                "Disable the scheduled tasks? Automatic sends (including those already scheduled) will not run until they are enabled again."), TasksTitle))
        {
            return;
        }
        try { ScheduledTasks.SetEnabled(false); }
        catch (Exception ex) { Dialogs.Error(this, Lang.T("Attività non disattivate: ", "Tasks not disabled: ") + ex.Message, TasksTitle); }
        RefreshTasks();
    }

    /// <summary>
    /// Turning the tasks back on needs no confirmation, as it does not drop anything.
    /// </summary>
    private void BtnTasksEnable_Click(object sender, RoutedEventArgs e)
    {
        try { ScheduledTasks.SetEnabled(true); }
        catch (Exception ex) { Dialogs.Error(this, Lang.T("Attività non attivate: ", "Tasks not enabled: ") + ex.Message, TasksTitle); }
        RefreshTasks();
    }

    /// <summary>
    /// Removal is confirmed before it runs, and the grid is refreshed afterwards so that the tasks
    /// show as not created.
    /// </summary>
    private void BtnTasksRemove_Click(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm(this, Lang.T("Rimuovere le attività pianificate di DaldaRia? Gli invii automatici non partiranno più.",
                "Remove the DaldaRia scheduled tasks? Automatic sends will no longer run."), TasksTitle))
        {
            return;
        }
        ScheduledTasks.Remove();
        RefreshTasks();
    }

    /// <summary>"Check updates": the same update check as at startup, on demand.</summary>
    private async void BtnUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole check so it cannot be started twice; the finally block turns it
        // back on even if the check throws.
        BtnUpdates.IsEnabled = false;
        try
        {
            await Updater.CheckAndOfferAsync(this, manual: true, blockReason: Updater.BlockReason,
                log: m =>
                {
                    // Messages go to the main window's log when the application's main window is a
                    // MainWindow; otherwise they are appended to the "caldera_gui" file log.
                    if (Application.Current.MainWindow is MainWindow main)
                    {
                        main.Log(m);
                        return;
                    }
                    try
                    {
                        // An IOException while writing the log is swallowed, so a log file that
                        // cannot be written does not stop the update check.
                        new FileLog("caldera_gui").Write(m);
                    }
                    catch (IOException)
                    {
                    }
                });
        }
        finally
        {
            BtnUpdates.IsEnabled = true;
        }
    }

    /// <summary>
    /// Checks the fields in order: certificates, same-certificate warning, PIN, mail addresses,
    /// backup folders, folder clash. Each failure stops before the configuration is touched.
    /// </summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (CmbAuthCert.SelectedItem is not CertificateInfo auth || CmbSignCert.SelectedItem is not CertificateInfo sign)
        {
            Tabs.SelectedIndex = 0;
            Dialogs.Warn(this, Lang.T("Scegliere il certificato di accesso e quello di firma (con la chiavetta inserita).", "Choose the access and signature certificates (with the smart card inserted)."), Title);
            return;
        }
        // The same certificate for both roles is allowed, but only after the user confirms.
        if (auth.Thumbprint == sign.Thumbprint &&
            !Dialogs.Confirm(this, Lang.T("Lo stesso certificato è indicato per accesso e firma: di solito sono due certificati diversi. Salvare comunque?", "The same certificate is selected for access and signature: they are usually two different certificates. Save anyway?"), Title))
        {
            return;
        }
        // A PIN is needed either typed in the box or already stored; a stored one that cannot be
        // decrypted counts as missing.
        if (PwdPin.Password.Length == 0 && Secrets.Unprotect(_cfg.PinProtected) is null)
        {
            Tabs.SelectedIndex = 0;
            Dialogs.Warn(this, Lang.T("Inserire il PIN della smart card.", "Enter the smart card PIN."), Title);
            return;
        }
        var mail = MailFromFields();
        // Sender and recipients are required only when a provider is chosen; "none" saves whatever
        // the fields hold.
        if (mail.Provider != "none" && (string.IsNullOrWhiteSpace(mail.From) || string.IsNullOrWhiteSpace(mail.To)))
        {
            Tabs.SelectedIndex = 1;
            Dialogs.Warn(this, Lang.T("Indicare mittente e destinatari delle notifiche (oppure scegliere \"Nessuna mail\").", "Enter the sender and recipients of the notifications (or choose \"No e-mail\")."), Title);
            return;
        }
        var backup = TxtBackupDir.Text.Trim();
        // Rows with a blank path are dropped, so an emptied box removes that company's folder from
        // the configuration.
        var companyDirs = _companyBackup
            .Select(kv => (code: kv.Key, dir: kv.Value.Text.Trim()))
            .Where(x => x.dir.Length > 0)
            .ToDictionary(x => x.code, x => x.dir);
        // Each distinct folder is checked once, ignoring case; a missing folder can still be saved
        // if the user confirms, for example a network share that is offline now.
        foreach (var dir in companyDirs.Values.Append(backup).Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(dir) &&
                !Dialogs.Confirm(this, Lang.T("La cartella di backup non esiste o non è raggiungibile ora:\n" + dir + "\n\nSalvare comunque?", "The backup folder does not exist or cannot be reached now:\n" + dir + "\n\nSave anyway?"), Title))
            {
                return;
            }
        }
        // Compares full paths with trailing backslashes removed and ignoring case, so "D:\Backup\"
        // and "d:\backup" count as the same folder and the save is refused.
        if (backup.Length > 0 && companyDirs.Values.Any(d => string.Equals(Path.GetFullPath(d).TrimEnd('\\'), Path.GetFullPath(backup).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
        {
            Tabs.SelectedIndex = 2;
            Dialogs.Warn(this, Lang.T("La cartella di backup generale contiene i dati di tutte le società e non può essere la stessa cartella di una società. Indicare una cartella propria oppure lasciarla vuota.", "The general backup folder contains the data of all companies and cannot be the same as a company's folder. Choose a folder of your own or leave it empty."), Title);
            return;
        }
        // The language code comes from the selected item's Tag; with nothing selected, Italian is
        // saved.
        var language = (CmbLanguage.SelectedItem as ComboBoxItem)?.Tag as string ?? Lang.Italian;
        // Every change is applied inside one Update call, working on the configuration object that
        // ConfigStore.Update passes in rather than on _cfg.
        ConfigStore.Update(c =>
        {
            c.AuthCertThumbprint = auth.Thumbprint;
            c.SignCertThumbprint = sign.Thumbprint;
            // The PIN is only replaced when a new one was typed; an empty box keeps the stored
            // PIN.
            if (PwdPin.Password.Length > 0)
            {
                c.PinProtected = Secrets.Protect(PwdPin.Password);
            }
            // With no company selected, the stored operator code is left as it was.
            if (CmbOperator.SelectedItem is OperatorItem op)
            {
                c.OperatorCode = op.Code;
            }
            // A blank address keeps the stored one, so clearing the field cannot erase it.
            c.BaseUrl = string.IsNullOrWhiteSpace(TxtBaseUrl.Text) ? c.BaseUrl : TxtBaseUrl.Text.Trim();
            c.Mail = mail;
            // Empty choices are stored as null rather than as empty values.
            c.BackupDir = backup.Length > 0 ? backup : null;
            c.CompanyBackupDirs = companyDirs.Count > 0 ? companyDirs : null;
            c.MatchMails = ChkMatchMails.IsChecked == true;
            c.Language = language;
        });
        // The language in use is fixed at startup, so a different choice only takes effect on the
        // next start; the notice is written in the newly chosen language.
        if (language != (Lang.IsEnglish ? Lang.English : Lang.Italian))
        {
            Dialogs.Info(this, language == Lang.English ? "The new language will be applied the next time DaldaRia is started." : "La nuova lingua sarà applicata al prossimo avvio di DaldaRia.", Title);
        }
        // Setting DialogResult closes the window and reports to the caller that the settings were
        // saved.
        DialogResult = true;
    }

    /// <summary>Configured enough to work (used at startup to detect a fresh install).</summary>
    public static bool IsConfigured(AppConfig c) =>
        !string.IsNullOrWhiteSpace(c.AuthCertThumbprint) && !string.IsNullOrWhiteSpace(c.SignCertThumbprint) &&
        Secrets.Unprotect(c.PinProtected) is not null;
}
