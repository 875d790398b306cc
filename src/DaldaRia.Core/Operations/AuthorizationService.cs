/*
 * Makes sure a short-term authorization has been sent to the remote site for the current market
 * session, and skips the work when the saved config or the site's own authorization list shows one
 * already exists. The flow reads the last-login time from the site and checks the authorization
 * rows sent since then. It then creates a new request by form post, fetches its payload, writes it
 * to the work folder, has the signer sign it and uploads the signed bytes with the request's
 * hidden form fields. Finally it polls the authorization list until the new row appears, stores
 * the session token in the config and returns an outcome with explanation lines. The force flag
 * bypasses both skip checks.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DaldaRia.Core.Config;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;
using DaldaRia.Core.SmartCard;

namespace DaldaRia.Core.Operations;

public static partial class AuthorizationService
{
    /// <summary>
    /// Group 1 captures the day in dd/MM/yyyy form and group 2 the time in HH:mm form that follows
    /// the opening parenthesis; both are joined into the cutoff time below.
    /// </summary>
    [GeneratedRegex("(\\d{2}/\\d{2}/\\d{4}) \\((\\d{2}:\\d{2})")] private static partial Regex LastLoginAt();
    /// <summary>
    /// Matches only inputs whose attributes appear in the order name, type="hidden", value; group 1
    /// is the field name and group 2 the raw, still HTML-encoded value.
    /// </summary>
    [GeneratedRegex("<input[^>]*name=\"([^\"]+)\"[^>]*type=\"hidden\"[^>]*value=\"([^\"]*)\"")] private static partial Regex HiddenInput();
    /// <summary>
    /// System name used both in the new request form and as the filter for every authorization row
    /// lookup.
    /// </summary>
    private const string SiteSystem = "MTGasWebSite";

    /// <summary>
    /// Sends the short-term authorization at most once per market session: nothing is sent when the session is
    /// already recorded or when an authorization was sent since the last login; otherwise the request is signed,
    /// uploaded and awaited until it appears. Returns the outcome plus explanation lines for the interface.
    /// </summary>
    public static async Task<(AuthOutcome Outcome, List<string> Detail)> EnsureAsync(CalderaClient client, SignerHost signer, FileLog log, bool force = false, CancellationToken ct = default)
    {
        AppConfig config = ConfigStore.Load();
        string session = Schedule.MarketSession(DateTime.Now);
        // The first skip check is purely local: it compares the saved session key with the current
        // one and makes no network call.
        if (!force && config.AuthSession == session)
        {
            // The stored key is in yyyyMMdd form, so it is parsed back only to show it as
            // dd/MM/yyyy.
            DateTime sessionDay = DateTime.ParseExact(session, "yyyyMMdd", CultureInfo.InvariantCulture);
            string marketDay = sessionDay.ToString("dd/MM/yyyy");
            log.Write("Autorizzazione già registrata per la sessione di mercato del " + marketDay + ": nessun accesso al GME.");
            return (AuthOutcome.AlreadyAuthorized, Lang.IsEnglish ? ["User already enabled for the market session of " + marketDay + ": authorisation already sent from this PC.", "GME was not contacted; to repeat it run autorizza --forza."] : ["Utente già abilitato per la sessione di mercato del " + marketDay + ": autorizzazione già inviata da questo PC.", "Nessun accesso al GME; per ripeterla lanciare autorizza --forza."]);
        }

        CalderaSession main = client.Main;
        // Captured before any remote call so the polling loop can recognise rows created by this
        // run.
        DateTime sendTime = DateTime.Now;
        // An empty configured operator code leaves whatever operator the session already has.
        if (!string.IsNullOrWhiteSpace(config.OperatorCode) && main.SelectedOperator != config.OperatorCode)
        {
            await main.SelectOperatorAsync(config.OperatorCode, false, ct);
            log.Write("Selezionato l'operatore " + config.OperatorCode);
        }

        string lastLoginHtml = await main.GetTextAsync("/Pages/Authorizations/LastLogin.aspx", ct);
        Match match = LastLoginAt().Match(lastLoginHtml);
        if (!match.Success)
        {
            throw new CalderaException("Data dell'ultimo accesso non trovata nella pagina GME.");
        }
        // Any mismatch with this exact format throws FormatException rather than CalderaException.
        DateTime cutoff = DateTime.ParseExact(match.Groups[1].Value + " " + match.Groups[2].Value, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        log.Write("Ultimo accesso GME: " + match.Groups[1].Value + " ore " + match.Groups[2].Value);
        // The token saved on success comes from the last-login date, not from the session computed
        // above.
        string sessionToken = cutoff.ToString("yyyyMMdd");

        List<AuthRow> rows = await CalderaApi.GetAuthRowsAsync(main, ct);
        // The second skip check: an authorization row for this system sent at or after the last
        // login means no new request is needed.
        if (!force && rows.Any(row => row.System == SiteSystem && row.Action == "Authorization" && row.SendDate >= cutoff))
        {
            log.Write("Autorizzazione già inviata dopo l'ultimo accesso: nessun nuovo invio.");
            ConfigStore.Update(c => c.AuthSession = sessionToken);
            // Repeats the filter without the cutoff and takes the newest row, so First cannot be
            // empty once Any matched.
            AuthRow active = rows.Where(row => row.System == SiteSystem && row.Action == "Authorization").OrderByDescending(row => row.SendDate).First();
            return (AuthOutcome.AlreadyRegistered, Lang.IsEnglish
                ? ["User " + active.User + " already enabled after the last login (" + match.Groups[1].Value + " at " + match.Groups[2].Value + ").",
                   "Authorisation already present, sent on " + active.SendDate.ToString("dd/MM/yyyy HH:mm:ss") + " for " + active.System + " - " + active.Action + ").",
                   "No new authorisation sent."]
                : ["Utente " + active.User + " già abilitato dopo l'ultimo accesso (" + match.Groups[1].Value + " alle " + match.Groups[2].Value + ").",
                   "Autorizzazione già presente, inviata il " + active.SendDate.ToString("dd/MM/yyyy HH:mm:ss") + " per " + active.System + " - " + active.Action + ").",
                   "Nessuna nuova autorizzazione inviata."]);
        }

        Dictionary<string, string> inputData = new()
        {
            ["System"] = SiteSystem,
            ["ShortTerm"] = "true",
            ["Confirm"] = "true",
            ["StartDate"] = "",
            ["StartTime"] = "",
            ["EndDate"] = "",
            ["EndTime"] = "",
            ["Reference"] = "",
            ["Notes"] = ""
        };

        // Blank start, end, reference and notes together with ShortTerm=true describe the
        // short-term form; the response page carries the request code and the hidden fields.
        string requestHtml = await main.PostFormAsync("/Pages/Authorizations/NewRequest.aspx", inputData, ct: ct);
        List<KeyValuePair<string, string>> hidden = [];
        foreach (Match m in HiddenInput().Matches(requestHtml))
        {
            // When a name repeats, only its first occurrence is kept.
            if (hidden.All(kv => kv.Key != m.Groups[1].Value))
            {
                hidden.Add(new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)));
            }
        }

        string code = hidden.FirstOrDefault(kv => kv.Key == "RequestCode").Value;
        if (string.IsNullOrEmpty(code))
        {
            throw new CalderaException("Codice della richiesta di autorizzazione non trovato nella risposta GME.");
        }
        log.Write("Richiesta di autorizzazione creata (codice " + code + ")");

        // The response body is parsed as JSON whose Payload property holds the document to sign.
        string payloadJson = await main.GetTextAsync("/Pages/Authorizations/Payload.aspx?RequestCode=" + code + "&System=" + SiteSystem + "&Format=xml", ct);
        using JsonDocument json = JsonDocument.Parse(payloadJson);
        string? payload = json.RootElement.GetProperty("Payload").GetString();
        if (string.IsNullOrEmpty(payload))
        {
            throw new CalderaException("La risposta GME non contiene il payload dell'autorizzazione.");
        }

        Directory.CreateDirectory(AppPaths.Work);
        // The timestamp in the name keeps repeated runs from overwriting each other's files.
        string payloadPath = Path.Combine(AppPaths.Work, "autorizzazione_" + config.OperatorCode + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml");
        // Written as UTF-8 without a byte order mark, because the signer reads the file from disk.
        File.WriteAllText(payloadPath, payload, new UTF8Encoding(false));
        log.Write("Payload dell'autorizzazione salvato in " + payloadPath);
        byte[] data = signer.SignFile(payloadPath);
        log.Write("Firmato " + payloadPath + " (" + data.Length + " byte)");
        // The upload name is the payload file name with .p7m appended, and the hidden fields from
        // the request page go with it.
        UploadResult result = await CalderaApi.UploadSignedAsync(main, Path.GetFileName(payloadPath) + ".p7m", data, hidden, ct);
        // An unconfirmed upload is only logged; whether it worked is decided by the polling below.
        log.Write("Upload autorizzazione: " + (result.Confirmed ? result.Esito : "esito non confermato: " + result.Esito));

        AuthRow? row = null;
        // At most 6 tries with a 5000 ms wait before each, so about 30 seconds in all.
        for (int i = 0; i < 6 && row == null; i++)
        {
            await Task.Delay(5000, ct);
            // Accepts rows sent up to two minutes before sendTime, which allows for a small gap
            // between local and server clocks, and takes the newest one.
            row = (await CalderaApi.GetAuthRowsAsync(main, ct)).Where(r => r.System == SiteSystem && r.Action == "Authorization" && r.SendDate >= sendTime.AddMinutes(-2)).OrderByDescending(r => r.SendDate).FirstOrDefault();
        }

        if (row == null)
        {
            throw new CalderaException("L'autorizzazione inviata non compare fra le autorizzazioni GME dopo 30 secondi.");
        }
        log.Write("Autorizzazione registrata: " + row.User + " " + row.SendDate.ToString("dd/MM/yyyy HH:mm:ss") + " " + row.System + " " + row.Action);
        // The session token is saved only after the row is seen, so a failed or timed-out run
        // leaves the first skip check open for the next attempt.
        ConfigStore.Update(c => c.AuthSession = sessionToken);
        return (AuthOutcome.Authorized, Lang.IsEnglish
            ? ["User " + row.User + " enabled after the last login (" + match.Groups[1].Value + " at " + match.Groups[2].Value + ").",
               "Authorisation sent on " + row.SendDate.ToString("dd/MM/yyyy HH:mm:ss") + " for " + row.System + " - " + row.Action + ").",
               "The session's offers can now be sent."]
            : ["Utente " + row.User + " abilitato dopo l'ultimo accesso (" + match.Groups[1].Value + " alle " + match.Groups[2].Value + ").",
               "Autorizzazione inviata il " + row.SendDate.ToString("dd/MM/yyyy HH:mm:ss") + " per " + row.System + " - " + row.Action + ").",
               "Le offerte della sessione possono essere inviate."]);
    }
}
