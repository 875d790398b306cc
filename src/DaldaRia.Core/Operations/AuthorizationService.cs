using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Text;
using DaldaRia.Core.Config;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;
using DaldaRia.Core.SmartCard;

namespace DaldaRia.Core.Operations;

public static partial class AuthorizationService
{
    [GeneratedRegex("(\\d{2}/\\d{2}/\\d{4}) \\((\\d{2}:\\d{2})")] private static partial Regex LastLogAt();
    [GeneratedRegex("<input[^>]*name=\"([^\"]+)\"[^>]*type=\"hidden\"[^>]*value=\"([^\"]*)\"")] private static partial Regex HiddenInput();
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
        if (!force && config.AuthSession == session)
        {
            DateTime sessionDay = System.DateTime.ParseExact(session, StringTable.GetString377(), CultureInfo.InvariantCulture);
            string marketDay = sessionDay.ToString(StringTable.CachedText93());
            log.Write(StringTable.GetString708() + marketDay + StringTable.GetString709());
            return (AuthOutcome.AlreadyAuthorized, Lang.IsEnglish ? [StringTable.GetString713() + marketDay + StringTable.GetString714(), StringTable.GetString715()] : [StringTable.GetString710() + marketDay + StringTable.GetString711(), StringTable.GetString712()]);
        }

        CalderaSession main = client.Main;
        DateTime sendTime = DateTime.Now;
        if (!string.IsNullOrWhiteSpace(config.OperatorCode) && main.SelectedOperator != config.OperatorCode)
        {
            await main.SelectOperatorAsync(config.OperatorCode, false, ct);
            log.Write(StringTable.GetString716() + config.OperatorCode);
        }

        string bntp3cp = await main.GetTextAsync(StringTable.GetString717(), ct);
        Match match = LastLogAt().Match(bntp3cp);
        if (!match.Success)
        {
            throw new CalderaException(StringTable.GetString718());
        }
        DateTime cutoff = System.DateTime.ParseExact(match.Groups[1].Value + StringTable.CachedText114() + match.Groups[2].Value, StringTable.GetString719(), CultureInfo.InvariantCulture);
        log.Write(StringTable.GetString720() + match.Groups[1].Value + StringTable.GetString721() + match.Groups[2].Value);
        string sessionToken = cutoff.ToString(StringTable.GetString377());

        List<AuthRow> rows = await CalderaApi.GetAuthRowsAsync(main, ct);
        if (!force && rows.Any(row => row.System == StringTable.GetString705() && row.Action == StringTable.GetString706() && row.SendDate >= cutoff))
        {
            log.Write(StringTable.GetString722());
            ConfigStore.Update(c => c.AuthSession = sessionToken);
            AuthRow active = rows.Where(row => row.System == StringTable.GetString705() && row.Action == StringTable.GetString706()).OrderByDescending(row => row.SendDate).First();
            return (AuthOutcome.AlreadyRegistered, Lang.IsEnglish
                ? [StringTable.GetString730() + active.User + StringTable.GetString731() + match.Groups[1].Value + StringTable.GetString732() + match.Groups[2].Value + StringTable.GetString726(),
                   StringTable.GetString733() + active.SendDate.ToString(StringTable.GetString525()) + StringTable.GetString734() + active.System + StringTable.CachedText91() + active.Action + StringTable.CachedText64(),
                   StringTable.GetString735()]
                : [StringTable.GetString723() + active.User + StringTable.GetString724() + match.Groups[1].Value + StringTable.GetString725() + match.Groups[2].Value + StringTable.GetString726(),
                   StringTable.GetString727() + active.SendDate.ToString(StringTable.GetString525()) + StringTable.GetString728() + active.System + StringTable.CachedText91() + active.Action + StringTable.CachedText64(),
                   StringTable.GetString729()]);
        }

        Dictionary<string, string> inputData = new()
        {
            [StringTable.GetString737()] = StringTable.GetString705(),
            [StringTable.GetString738()] = StringTable.CachedText268(),
            [StringTable.GetString739()] = StringTable.CachedText268(),
            [StringTable.GetString740()] = StringTable.CachedText62(),
            [StringTable.GetString741()] = StringTable.CachedText62(),
            [StringTable.GetString742()] = StringTable.CachedText62(),
            [StringTable.GetString743()] = StringTable.CachedText62(),
            [StringTable.GetString744()] = StringTable.CachedText62(),
            [StringTable.GetString745()] = StringTable.CachedText62()
        };

        string bntp2Html = await main.PostFormAsync(StringTable.GetString736(), inputData, ct: ct);
        List<KeyValuePair<string, string>> hidden = [];
        foreach (Match m in HiddenInput().Matches(bntp2Html))
        {
            if (hidden.All(kv => kv.Key != m.Groups[1].Value))
            {
                hidden.Add(new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)));
            }
        }

        string code = hidden.FirstOrDefault(kv => kv.Key == StringTable.GetString707()).Value;
        if (string.IsNullOrEmpty(code))
        {
            throw new CalderaException(StringTable.GetString746());
        }
        log.Write(StringTable.GetString747() + code + StringTable.CachedText67());

        string bntp1Raw = await main.GetTextAsync(StringTable.GetString748() + code + StringTable.CachedText749() + StringTable.GetString705() + StringTable.CachedText750() + StringTable.CachedText751(), ct);
        using JsonDocument json = JsonDocument.Parse(bntp1Raw);
        string? payload = json.RootElement.GetProperty(StringTable.CachedText752()).GetString();
        if (string.IsNullOrEmpty(payload))
        {
            throw new CalderaException(StringTable.CachedText753());
        }

        Directory.CreateDirectory(AppPaths.Work);
        string payloadPath = Path.Combine(AppPaths.Work, StringTable.CachedText754() + config.OperatorCode + StringTable.CachedText755() + DateTime.Now.ToString(StringTable.CachedText357()) + StringTable.CachedText756());
        File.WriteAllText(payloadPath, payload, new UTF8Encoding(false));
        log.Write(StringTable.CachedText757() + payloadPath);
        byte[] data = signer.SignFile(payloadPath);
        log.Write(StringTable.CachedText758() + payloadPath + StringTable.CachedText759() + data.Length + StringTable.CachedText760());
        UploadResult result = await CalderaApi.UploadSignedAsync(main, Path.GetFileName(payloadPath) + StringTable.CachedText136(), data, hidden, ct);
        log.Write(StringTable.CachedText761() + (result.Confirmed ? result.Esito : StringTable.CachedText762() + result.Esito));

        AuthRow? row = null;
        for (int i = 0; i < 6 && row == null; i++)
        {
            await Task.Delay(5000, ct);
            row = (await CalderaApi.GetAuthRowsAsync(main, ct)).Where(r => r.System == StringTable.GetString705() && r.Action == StringTable.GetString706() && r.SendDate >= sendTime.AddMinutes(-2)).OrderByDescending(r => r.SendDate).FirstOrDefault();
        }

        if (row == null)
        {
            throw new CalderaException(StringTable.CachedText763());
        }
        log.Write(StringTable.CachedText764() + row.User + StringTable.CachedText114() + row.SendDate.ToString(StringTable.GetString525()) + StringTable.CachedText114() + row.System + StringTable.CachedText114() + row.Action);
        ConfigStore.Update(c => c.AuthSession = sessionToken);
        return (AuthOutcome.Authorized, Lang.IsEnglish
            ? [StringTable.GetString730() + row.User + StringTable.CachedText768() + match.Groups[1].Value + StringTable.GetString732() + match.Groups[2].Value + StringTable.GetString726(),
               StringTable.CachedText769() + row.SendDate.ToString(StringTable.GetString525()) + StringTable.GetString734() + row.System + StringTable.CachedText91() + row.Action + StringTable.CachedText64(),
               StringTable.CachedText770()]
            : [StringTable.GetString723() + row.User + StringTable.CachedText765() + match.Groups[1].Value + StringTable.GetString725() + match.Groups[2].Value + StringTable.GetString726(),
               StringTable.CachedText766() + row.SendDate.ToString(StringTable.GetString525()) + StringTable.GetString728() + row.System + StringTable.CachedText91() + row.Action + StringTable.CachedText64(),
               StringTable.CachedText767()]);
    }
}
