/*
 * Command-line agent that takes a command as its first argument and dispatches it to a handler.
 * The handlers authorise the operator for the market session, launch and send orders, revoke or
 * modify offers, run read-only diagnostics, back up data, or migrate and split history. Market
 * handlers build a CalderaClient from the loaded configuration and, when they sign, a SignerHost;
 * both are disposed through using. The authorise, revoke and modify handlers check the license
 * before anything else. The process exit code is 0 on success, 1 on failure or on any exception
 * that reaches Main, and 2 when usage is printed.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using DaldaRia.Core;
using DaldaRia.Core.Config;
using DaldaRia.Core.Licensing;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Notifications;
using DaldaRia.Core.Operations;
using DaldaRia.Core.Orders;
using DaldaRia.Core.Setup;
using DaldaRia.Core.SmartCard;

namespace DaldaRia.Agent;

internal static partial class Program
{
    /// <summary>
    /// Every exception from a handler, including a missing required option raised by Args.Required,
    /// ends in the catch below and becomes exit code 1.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // L'eseguibile è console (l'UI lo avvia senza finestra): ci si aggancia alla console di chi lo ha lanciato (.cmd, prompt...) per vedere l'output.
        if (OperatingSystem.IsWindows()) AttachConsole(-1);
        // Args lowercases the command, so the switch below matches it in any letter case.
        var a = new Args(args);
        try
        {
            // The folders are created before configuration is read or any log file is opened.
            AppPaths.EnsureFolders();
            // A configuration that cannot be read is ignored only here; handlers that call
            // ConfigStore.Load again will fail at that point and exit with 1.
            try { Lang.Set(ConfigStore.Load().Language); } catch { /* lingua non letta: predefinita italiana */ }
            // An empty or unknown command falls through to Usage. The backup command maps its
            // boolean result to 0 or 1.
            return a.Command switch
            {
                "autorizza" => await AutorizzaAsync(a),
                "invia" => await InviaAsync(a),
                "programmati" => await ProgrammatiAsync(a),
                "backup" => await BackupService.RunAsync(a.Has("no-mail")) ? 0 : 1,
                "revoca" => await RevocaAsync(a),
                "modifica" => await ModificaAsync(a),
                "prova-login" => await ProvaLoginAsync(),
                "prova-chiusura" => await ProvaChiusuraAsync(a),
                "confronta-psv" => await ConfrontaPsvAsync(a),
                "prova-firma" => ProvaFirma(a),
                "prova-attivita" => ProvaAttivita(),
                "certificati" => Certificati(),
                "importa" => Importa(a),
                "dividi-storico" => DividiStorico(a),
                _ => Usage()
            };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ERRORE: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Prints the command summary and returns 2, which keeps a usage request distinct from a
    /// runtime failure (1).
    /// </summary>
    private static int Usage()
    {
        Console.WriteLine("""
Uso: CalderaAgent <comando> [opzioni]
  autorizza [--forza] [--no-mail]          autorizzazione giornaliera (se non gia' fatta)
  invia [--file F] [--alle HH:MM:SS | --subito] [--prova] [--no-mail]
                                           invia gli ordini del file (default ordini\ordini.csv alle 17:29:58 ora GME)
  programmati [--prova]                    avvia gli ordini a orario libero in scadenza (ogni minuto)
  backup [--no-mail]                       copia log, messaggi e ordini nella cartella di backup
  revoca --societa CODICE --offerte ID[,ID]
  modifica --societa CODICE --offerta ID --prodotto P --tipo A|V --quantita N --prezzo X
  prova-login                              accesso e letture (nessun invio)
  dividi-storico [--prova]                 divide per societa' registri, archivio ordini e messaggi delle versioni precedenti
  prova-chiusura [--range X]              cosa farebbe la chiusura nel range PSV sulle offerte aperte (nessun invio)
  prova-firma <file.xml> [n]               firma di prova (nessun invio)
""");
        return 2;
    }

    /// <summary>
    /// Each call opens a new FileLog with the given name and echoes every written line to the
    /// console.
    /// </summary>
    private static FileLog Log(string name)
    {
        var log = new FileLog(name);
        log.LineWritten += Console.WriteLine;
        return log;
    }

    /// <summary>
    /// Always writes the company, user and detail to the log. When the license is invalid it
    /// throws, so the caller stops before any market access.
    /// </summary>
    private static async Task CheckLicenseAsync(FileLog log)
    {
        var lic = await new LicenseService().CheckFromConfigAsync();
        log.Write($"Licenza (societa' {lic.Company}, utente {lic.User}): {lic.Detail}");
        if (!lic.Valid)
            throw new InvalidOperationException(lic.Message + " [" + lic.Detail + "]");
    }

    /// <summary>
    /// Returns 0 both when the user is newly authorised and when it was already authorised, and 1
    /// on any error. Unless --no-mail is given, a mail is sent in every case, including on error.
    /// </summary>
    private static async Task<int> AutorizzaAsync(Args a)
    {
        var log = Log("caldera_auth");
        var cfg = ConfigStore.Load();
        log.Write("=== Avvio autorizzazione CALDERA (operatore " + cfg.OperatorCode + ") ===");

        var rc = 0;
        string esito;
        List<string> dettagli;
        try
        {
            // A license failure lands in the catch below, so it produces the error mail rather
            // than leaving the process silently.
            await CheckLicenseAsync(log);
            // Già abilitato per questa sessione → nessun accesso al GME, salvo --forza.
            if (!a.Has("forza") && cfg.AuthSession == Schedule.MarketSession(DateTime.Now))
            {
                // This branch is reached when the stored AuthSession equals the current market
                // session. EnsureAsync gets a null client and force false here, only to produce
                // the detail lines for the mail.
                using var signerLight = new SignerHost();
                (_, dettagli) =
                    await AuthorizationService.EnsureAsync(null!, signerLight, log, false);
                esito = "utente gia abilitato";
            }
            else
            {
                // Connection and login failures fall into the catch and are reported as ERRORE.
                using var client = await CalderaClient.ConnectAsync(cfg);
                log.Write($"Login OK: {client.Login.User}");
                using var signer = new SignerHost();
                var (outcome, d) = await AuthorizationService.EnsureAsync(client, signer, log, a.Has("forza"));
                dettagli = d;
                // Any outcome other than Authorized is reported as already enabled.
                esito = outcome == AuthOutcome.Authorized ? "utente abilitato" : "utente gia abilitato";
            }
        }
        catch (Exception ex)
        {
            log.Write("ERRORE: " + ex.Message);
            esito = "ERRORE";
            dettagli =
            [
                Lang.T("ATTENZIONE: autorizzazione giornaliera NON riuscita.",
                       "WARNING: daily authorisation FAILED."),
                Lang.T("Errore: " + ex.Message, "Error: " + ex.Message),
                "",
                Lang.T(
                    "Senza autorizzazione GME rifiuta le offerte (OF200): autorizzarsi dal sito o rilanciare l'autorizzazione dal tool.",
                    "Without authorisation GME rejects the offers (OF200): authorise on the website or run the authorisation again from the tool.")
            ];
            rc = 1;
        }

        if (!a.Has("no-mail"))
        {
            // The body is a heading line, a blank line, the detail lines, another blank line and
            // the attachment note, joined with CRLF.
            var body = string.Join("\r\n", new[]
            {
                Lang.T("Esito autorizzazione giornaliera CALDERA:", "CALDERA daily authorisation outcome:"), ""
            }.Concat(dettagli).Concat(new[] { "", Lang.T("Log in allegato.", "Log attached.") }));
            // esito always holds one of three Italian literals, so in English the two success
            // texts are translated and anything else becomes ERROR.
            esito = Lang.IsEnglish ? (esito == "utente abilitato" ? "user enabled" : esito == "utente gia abilitato" ? "user already enabled" : "ERROR") : esito;
            // Configuration is reloaded to get the mail settings, and the current log file is
            // attached. The send result is only logged and does not change rc.
            var r = await Mailer.SendAsync(ConfigStore.Load().Mail,
                Lang.T($"[CALDERA] Autorizzazione {DateTime.Now:dd/MM/yyyy}: {esito}", $"[CALDERA] Authorisation {DateTime.Now:dd/MM/yyyy}: {esito}"),
                body, [log.CurrentFile]);
            log.Write("Mail: " + r);
        }
        return rc;
    }

    /// <summary>Registra solo il book delle 17:30 con un proprio accesso GME; un errore
    /// finisce nel log senza interrompere.</summary>
    private static async Task RecordBookOnlyAsync(FileLog log)
    {
        // Every failure, license included, is logged as a book not recorded. Only cancellation
        // propagates to the caller.
        try
        {
            await CheckLicenseAsync(log);
            using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
            // Records the book at the first time in Book1730.Times for today through the main
            // session.
            await Book1730.RecordAsync(client.Main, DateTime.Today, Book1730.Times[0], log.Write);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.Write("Book delle 17:30 non registrato: " + ex.Message);
        }
    }

    /// <summary>Avvia gli ordini a orario libero in scadenza, ciascuno con un processo "invia"
    /// separato. Lanciato ogni minuto dall'operazione pianificata.</summary>
    private static async Task<int> ProgrammatiAsync(Args a)
    {
        var dry = a.Has("prova");
        // The callback starts a child process of this same executable with "invia --file F --alle
        // hh:mm:ss" and returns its process id. ArgumentList quotes paths that contain spaces.
        await ScheduledLauncher.RunAsync((file, at) =>
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("invia");
            psi.ArgumentList.Add("--file"); psi.ArgumentList.Add(file);
            // The time is formatted with hours, minutes and seconds; for example 9:05 becomes
            // "09:05:00", the form --alle expects.
            psi.ArgumentList.Add("--alle"); psi.ArgumentList.Add(at.ToString(@"hh\:mm\:ss"));
            // In dry-run mode the child is also started with --prova and --no-mail, so it neither
            // sends nor mails.
            if (dry) { psi.ArgumentList.Add("--prova"); psi.ArgumentList.Add("--no-mail"); }
            return Process.Start(psi)!.Id;
        }, dry);
        // Always returns 0; failures inside a child process do not affect this exit code.
        return 0;
    }

    private static async Task<int> RevocaAsync(Args a)
    {
        await CheckLicenseAsync(Log("caldera_revoke"));
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        using var signer = new SignerHost();
        // The offer list is split on commas, trimmed, and empty parts are dropped; "12, 15,,"
        // gives ["12","15"], and a missing --offerte gives an empty list.
        var ids = (a.Value("offerte") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var ok = await new OfferChanges(client, signer).RevokeAsync(a.Required("societa"), ids, a.Has("no-mail"));
        return ok ? 0 : 1;
    }

    private static async Task<int> ModificaAsync(Args a)
    {
        await CheckLicenseAsync(Log("caldera_modify"));
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        using var signer = new SignerHost();
        // --tipo keeps only its first character, uppercased, so "vendita" becomes 'V'. An empty
        // --tipo throws and exits with 1 through Main.
        return await new OfferChanges(client, signer).ModifyAsync(
            a.Required("societa"), a.Required("offerta"), a.Required("prodotto"),
            char.ToUpperInvariant(a.Required("tipo")[0]),
            ItNumber.Parse(a.Required("quantita")).Value, ItNumber.Parse(a.Required("prezzo")).Value, a.Has("no-mail"))
            ? 0 : 1;
    }

    private static async Task<int> ProvaLoginAsync()
    {
        // The stopwatch is restarted before each phase, so each printed time covers only that
        // step.
        var sw = Stopwatch.StartNew();
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        Console.WriteLine($"Login OK in {sw.ElapsedMilliseconds} ms: {client.Login.User}, societa': {string.Join(", ", client.Operators.Select(o => o.Name))}");
        sw.Restart();
        var book = await CalderaApi.GetBookAsync(client.Main);
        Console.WriteLine($"Book: {book.Count} prodotti in {sw.ElapsedMilliseconds} ms");
        foreach (var op in client.Operators)
        {
            sw.Restart();
            // Each operator gets its own session, which is used for its open orders, daily
            // activity and guarantees.
            var s = await client.SessionForAsync(op.Code);
            var open = await CalderaApi.GetOpenOrdersAsync(s, op);
            var act = await CalderaApi.GetDailyActivityAsync(s, op, DateTime.Today);
            string garanzie;
            // Only a CalderaException from the guarantee query is tolerated and shown inline; any
            // other error aborts the whole test.
            try { var g = await CalderaApi.GetGuaranteeAsync(s, op); garanzie = $"capienza {g.Capacity}"; }
            catch (CalderaException ex) { garanzie = "garanzie non disponibili (" + ex.Message + ")"; }
            Console.WriteLine($"  {op.Name}: {open.Count} aperte, {act.Count} attivita', {garanzie} ({sw.ElapsedMilliseconds} ms)");
        }
        sw.Restart();
        var offset = await CalderaApi.MeasureClockOffsetAsync(client.Main, 3);
        // A positive offset means the PC is ahead. The value is in milliseconds, so -1250 prints
        // as behind by 1.25 s.
        Console.WriteLine($"Orologio: PC {(offset >= 0 ? "avanti" : "indietro")} di {Math.Abs(offset) / 1000.0:0.00} s rispetto al GME (misurato in {sw.ElapsedMilliseconds} ms)");
        return 0;
    }

    /// <summary>Confronto, giorno per giorno, tra il prezzo PSV secondo la regola, l'ultimo
    /// scambio fino alle 17:30, la VWAP 17:25-17:30 e la media del book 17:30 registrato.
    /// Solo lettura: nessuna offerta inviata o modificata.</summary>
    private static async Task<int> ConfrontaPsvAsync(Args a)
    {
        // Both dates use dd/MM/yyyy and the current culture; a malformed date throws and exits
        // with 1.
        var from = DateTime.ParseExact(a.Required("dal"), "dd/MM/yyyy", null);
        var to = DateTime.ParseExact(a.Required("al"), "dd/MM/yyyy", null);
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        // Matches are fetched once for the whole span, from the trade day of the first date up to
        // that of the day after the last date.
        var matches = await CalderaApi.GetMatchesAsync(client.Main,
            ClosingPrices.TradeDayFor(from), ClosingPrices.TradeDayFor(to.AddDays(1)));
        Console.WriteLine("giorno gas;prodotto;regola 17:30:00;ultimo <=17:30;VWAP 17:25-17:30;media book 17:30");
        // The loop includes both end dates.
        for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
        {
            var psv = ClosingPrices.Compute(d, matches);
            var prod = psv.Product;
            var close = psv.TradeDay + ClosingPrices.Close;
            var day = matches.Where(m => m.Product == prod && m.Time.Date == psv.TradeDay).ToList();
            // This is the last trade at or before the close, or null when there is none.
            var prev = day.Where(m => m.Time <= close).OrderBy(m => m.Time).LastOrDefault();
            // The five-minute window excludes its start and includes the close.
            var win = day.Where(m => m.Time > close.AddMinutes(-5) && m.Time <= close).ToList();
            // VWAP is sum(quantity × price) / sum(quantity), rounded to 3 decimals. For example,
            // 10 @ 30 and 30 @ 31 give 1230 / 40 = 30.750. It is null when the window has no
            // quantity, which avoids a division by zero.
            decimal? vwap = win.Sum(m => m.Quantity) > 0
                ? Math.Round(win.Sum(m => m.Quantity * m.Price) / win.Sum(m => m.Quantity), 3) : null;

            // This stays empty when the book file, the row, or a parsable bid and ask is missing.
            string prezzo1730 = "";
            var path = Book1730.FileFor(psv.TradeDay);
            if (File.Exists(path))
            {
                // Media tra le colonne 4 e 5 della riga 17:30:00 del prodotto nel CSV del book 17:30.
                var row = File.ReadAllLines(path).Skip(1).Select(l => l.Split(';'))
                    .FirstOrDefault(c => c.Length >= 6 && c[0].StartsWith("17:30:00") && c[1] == prod);
                // The header is skipped, and only rows with at least 6 fields whose time starts
                // with 17:30:00 and whose product matches are used. Bid 30.100 and ask 30.300 give
                // 30.200.
                if (row != null && decimal.TryParse(row[3], System.Globalization.CultureInfo.InvariantCulture, out var bid)
                    && decimal.TryParse(row[4], System.Globalization.CultureInfo.InvariantCulture, out var ask))
                    prezzo1730 = ItNumber.Format(Math.Round((bid + ask) / 2, 3));
            }

            // Prints one semicolon-separated line per day; F turns missing values into empty
            // fields.
            Console.WriteLine($"{d:dd/MM/yyyy};{prod};{F(psv.Price)};{F(prev?.Price)};{F(vwap)};{prezzo1730}");
        }
        return 0;
    }

    private static async Task<int> ProvaChiusuraAsync(Args a)
    {
        // --range overrides the EffectivePsvRange from configuration.
        var range = a.Value("range") is { } r ? ItNumber.Parse(r).Value : ConfigStore.Load().EffectivePsvRange;
        using var client = await CalderaClient.ConnectAsync(ConfigStore.Load());
        using var signer = new SignerHost();
        var closer = new PsvCloser(client, signer, Log("caldera_prova_chiusura"));
        var open = await closer.ReadAllOpenAsync();
        Console.WriteLine($"Offerte aperte: {open.Count}; range PSV +/- {ItNumber.Format(range)}");
        // Prints, for each planned offer, either the new price or no change, followed by the
        // reason. NewPrice is read only when Modify is set.
        foreach (var (o, d) in await closer.PlanAsync(open, open, range))
            Console.WriteLine($"  {PsvCloser.Describe(o)}: {(d.Modify ? $"MODIFICHEREBBE a {ItNumber.Format(d.NewPrice!.Value)}" : "nessuna modifica")} - {d.Reason}");
        return 0;
    }

    /// <summary>
    /// Prova della registrazione delle operazioni pianificate in una cartella di prova (mai
    /// quella reale), che alla fine viene eliminata.
    /// </summary>
    private static int ProvaAttivita()
    {
        // All tasks are registered under this test folder of the task scheduler.
        const string folder = "\\DaldaRia PROVA";
        try
        {
            ScheduledTasks.InstallWithoutPassword(Environment.ProcessPath!, folder, false);
            foreach (var t in ScheduledTasks.Status(folder))
                Console.WriteLine($"  {t.Name,-20} {(t.Exists ? "registrata" : "MANCANTE"),-11} {(t.Enabled ? "ATTIVA" : "disattivata"),-12} {t.Schedule}");
            return 0;
        }
        catch (Exception ex)
        {
            // The full exception, stack included, is printed before rethrowing, so Main then
            // prints the message and returns 1.
            Console.Error.WriteLine(ex.ToString());
            throw;
        }
        finally
        {
            // Runs on both success and failure, so the test folder is removed either way. The
            // printed flag is true only if no task in it still exists.
            ScheduledTasks.Remove(folder);
            Console.WriteLine($"Cartella di prova eliminata: {ScheduledTasks.Status(folder).All(s => !s.Exists)}");
        }
    }

    private static int Importa(Args a)
    {
        // --da is required and --impostazioni is optional. --ordini, --prova and --solo-archivi
        // are flags that never take a value.
        Migration.Run(new Migration.Options(
            a.Required("da"), a.Value("impostazioni"), a.Has("ordini"), a.Has("prova"), a.Has("solo-archivi")), Log("caldera_import"));
        return 0;
    }

    /// <summary>Divide per società i registri, l'archivio ordini e i messaggi delle versioni
    /// precedenti.</summary>
    private static int DividiStorico(Args a)
    {
        // --prova is passed as the first argument to HistorySplit.Run, together with a dedicated
        // log.
        HistorySplit.Run(a.Has("prova"), Log("caldera_dividi_storico"));
        return 0;
    }

    /// <summary>
    /// Formats a value with ItNumber, and turns null into an empty field.
    /// </summary>
    private static string F(decimal? v) => v is { } x ? ItNumber.Format(x) : "";

    private static int Certificati()
    {
        // Prints each certificate's thumbprint, display name and provider, one per line.
        foreach (var c in CertificateCatalog.List())
            Console.WriteLine($"{c.Thumbprint}  {c.Display}  [{c.Provider}]");
        return 0;
    }

    private static int ProvaFirma(Args a)
    {
        // The first positional argument is required; the optional second one is the number of
        // signatures.
        var file = a.Positional(0) ?? throw new ArgumentException("indicare il file XML");
        // The count defaults to 1 when it is absent or not an integer.
        var n = int.TryParse(a.Positional(1), out var v) ? v : 1;
        using var signer = new SignerHost();
        Console.WriteLine($"Firma aperta in {signer.Open()} ms");
        byte[] signed = [];
        // Each round signs the file again and times it; only the last signature is kept.
        for (var i = 0; i < n; i++)
        {
            var sw = Stopwatch.StartNew();
            signed = signer.SignFile(file);
            Console.WriteLine($"Firma {i + 1}: {sw.ElapsedMilliseconds} ms, {signed.Length} byte");
        }
        var cms = new SignedCms();
        cms.Decode(signed);
        // Passing true checks the signature itself but not the certificate chain.
        cms.CheckSignature(true);
        Console.WriteLine($"Verifica SignedCms OK: contenuto {cms.ContentInfo.Content.Length} byte, attributi firmati {cms.SignerInfos[0].SignedAttributes.Count}");
        return 0;
    }

    /// <summary>
    /// Called from Main with -1, which attaches to the console of the parent process.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);

    /// <summary>
    /// Parses the arguments after the command: "--name" tokens become options, and every other
    /// token becomes a positional argument in order.
    /// </summary>
    private sealed class Args
    {
        /// <summary>
        /// Option names match case-insensitively, and a repeated option overwrites the earlier
        /// value.
        /// </summary>
        private readonly Dictionary<string, string?> _opts = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _pos = [];
        public string Command { get; }

        public Args(string[] args)
        {
            Command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            for (var i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith("--"))
                {
                    var name = args[i][2..];
                    // An option takes the next token as its value only if that token does not
                    // start with "--".
                    var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
                    // The listed flags never take a value, so "--prova a.csv" leaves a.csv
                    // positional; "--file a.csv --subito" gives file=a.csv and subito with no
                    // value.
                    _opts[name] = hasValue && name is not ("prova" or "subito" or "forza" or "no-mail" or "ordini" or "solo-archivi")
                        ? args[++i]
                        : null;
                }
                else
                {
                    _pos.Add(args[i]);
                }
            }
        }

        /// <summary>
        /// This is true for an option given with or without a value.
        /// </summary>
        public bool Has(string name) => _opts.ContainsKey(name);
        public string? Value(string name) => _opts.GetValueOrDefault(name);
        /// <summary>
        /// Throws when the option is absent, and also when it was given without a value.
        /// </summary>
        public string Required(string name) => Value(name) ?? throw new ArgumentException("opzione --" + name + " mancante");
        public string? Positional(int i) => i < _pos.Count ? _pos[i] : null;
    }
}
