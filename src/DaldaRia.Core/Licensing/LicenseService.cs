using System.Net.Http.Json;
using System.Text.Json.Serialization;
using DaldaRia.Core.Config;

namespace DaldaRia.Core.Licensing;

public sealed record LicenseResult(bool Valid, string Message, string Detail, string Company, string User);

/// <summary>Licenza d'uso: la società e la chiave protetta della configurazione, verificate
/// dal server delle licenze a ogni controllo. Solo la sua risposta rende valida la licenza.</summary>
public sealed class LicenseService
{
    public static readonly string CheckUrl =
        "https://licenses.example/daldaria/check";

    /// <summary>
    /// The config is reloaded on every check. Without a company code or a readable key, the result
    /// is invalid and no request is made.
    /// </summary>
    public async Task<LicenseResult> CheckFromConfigAsync(CancellationToken ct = default)
    {
        var cfg = ConfigStore.Load();
        var company = cfg.LicenseCompanyCode?.Trim() ?? "";
        var user = Environment.UserName;
        var key = Secrets.Unprotect(cfg.LicenseKeyProtected);
        if (company.Length == 0 || string.IsNullOrWhiteSpace(key))
            return new LicenseResult(false, Lang.T("Licenza non configurata", "Licence not configured"),
                Lang.T("codice società o chiave di licenza mancanti", "company code or licence key missing"), company, user);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var resp = await http.PostAsJsonAsync(CheckUrl,
                new { company, key, user, machine = Environment.MachineName }, ct);
            // A non-success status becomes HttpRequestException and is reported as "not verified".
            resp.EnsureSuccessStatusCode();
            var answer = await resp.Content.ReadFromJsonAsync<Answer>(ct);
            // Only an explicit "valid": true counts. A null body or a missing flag is invalid.
            return answer is { Valid: true }
                ? new LicenseResult(true, Lang.T("Licenza valida", "Licence valid"), answer.Message ?? "", company, user)
                : new LicenseResult(false, Lang.T("Licenza non valida", "Licence not valid"), answer?.Message ?? "", company, user);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
        {
            return new LicenseResult(false, Lang.T("Licenza non verificata", "Licence not verified"),
                Lang.T("server delle licenze non raggiungibile: ", "licence server not reachable: ") + ex.Message, company, user);
        }
    }

    private sealed record Answer([property: JsonPropertyName("valid")] bool Valid,
                                 [property: JsonPropertyName("message")] string? Message);
}
