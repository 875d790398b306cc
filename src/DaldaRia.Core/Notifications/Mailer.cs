/*
 * Sends a notification e-mail through one of two transports, chosen by the settings' provider, and
 * reports the result as a short Italian outcome string instead of throwing. SendAsync validates
 * settings and recipients, filters attachments to existing files, then hands off to either the
 * SMTP path or the Graph path. The Graph path first trades the stored secret for a token, then
 * posts a JSON message. Both paths read attachments through ReadFileShared. IsSent classifies the
 * returned outcome by its prefix.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using MailKit.Net.Smtp;
using MailKit.Security;
using DaldaRia.Core.Config;
using MimeKit;

namespace DaldaRia.Core.Notifications;

public static class Mailer
{
    /// <summary>
    /// Only the exact lowercase values "smtp" and "graph" enable mail; null, other casing or any
    /// other value disables it.
    /// </summary>
    public static bool IsEnabled(MailSettings m)
        => m.Provider == "smtp" || m.Provider == "graph";

    /// <summary>
    /// Success outcomes start with "Inviata a", and every failure text starts with "Non inviata",
    /// so an ordinal prefix check tells them apart.
    /// </summary>
    public static bool IsSent(string outcome)
        => outcome.StartsWith("Inviata", StringComparison.Ordinal);

    /// <summary>Sends the mail and returns a short outcome text.</summary>
    public static async Task<string> SendAsync(MailSettings m, string subject, string body,
        IEnumerable<string>? attachments = null, CancellationToken ct = default)
    {
        if (!IsEnabled(m)) return "Non inviata: notifiche e-mail disattivate";
        // For example, "a@x; ;b@y " yields two addresses, because blank entries are dropped and
        // spaces are trimmed.
        var to = (m.To ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (to.Length == 0 || string.IsNullOrWhiteSpace(m.From)) return "Non inviata: mittente o destinatari mancanti";
        // Paths that do not exist are silently skipped rather than failing the send.
        var files = (attachments ?? []).Where(File.Exists).ToList();
        try
        {
            // IsEnabled has already passed, so the else branch is always the Graph provider.
            if (m.Provider == "smtp") await SendSmtpAsync(m, to!, subject, body, files, ct);
            else await SendGraphAsync(m, to!, subject, body, files, ct);
            return "Inviata a " + string.Join(";", to);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return "Non inviata: " + ex.Message; }
    }

    // ---- Graph: secret → token → send ---------------------------------------
    private static async Task SendGraphAsync(MailSettings m, string[] to, string subject, string body,
        List<string> files, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // A secret that is missing or cannot be unprotected aborts the send here, and SendAsync
        // reports it as an outcome.
        var secret = Secrets.Unprotect(m.GraphSecretProtected)
            ?? throw new InvalidOperationException("Secret dell'applicazione Microsoft Graph mancante o non leggibile: reinserirlo nelle impostazioni.");
        using var tokenResp = await http.PostAsync("https://login.microsoftonline.com/" + m.GraphTenantId + "/oauth2/v2.0/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = m.GraphClientId ?? "",
                ["client_secret"] = secret,
                ["scope"] = "https://graph.microsoft.com/.default",
                ["grant_type"] = "client_credentials",
            }), ct);
        var tok = await tokenResp.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(ct);
        // Without a token, the error uses the service's error_description if present, otherwise
        // the HTTP status code.
        if (!tok.TryGetProperty("access_token", out var accessToken))
            throw new InvalidOperationException("Token Microsoft Graph non ottenuto: "
                + (tok.TryGetProperty("error_description", out var e) ? e.GetString() : (object)tokenResp.StatusCode));

        // Attachments are inlined as base64 in the JSON body, so each file is read fully into
        // memory.
        var payload = new Dictionary<string, object?>
        {
            ["message"] = new Dictionary<string, object?>
            {
                ["subject"] = subject,
                ["body"] = new Dictionary<string, string> { ["contentType"] = "Text", ["content"] = body },
                ["toRecipients"] = to.Select(a => new Dictionary<string, object> { ["emailAddress"] = new Dictionary<string, string> { ["address"] = a } }).ToList(),
                ["attachments"] = files.Select(f => new Dictionary<string, object>
                {
                    ["@odata.type"] = "#microsoft.graph.fileAttachment",
                    ["name"] = Path.GetFileName(f),
                    ["contentType"] = "application/octet-stream",
                    ["contentBytes"] = Convert.ToBase64String(ReadFileShared(f)),
                }).ToList(),
            },
            ["saveToSentItems"] = true,
        };
        // The From address serves as the user in the sendMail path.
        using var req = new HttpRequestMessage(HttpMethod.Post, "https://graph.microsoft.com/v1.0/users/" + m.From + "/sendMail");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.GetString());
        req.Content = JsonContent.Create(payload);
        using var resp = await http.SendAsync(req, ct);
        // The rejection message carries the numeric status and the raw response body.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(string.Format("Microsoft Graph ha rifiutato l'invio: HTTP {0} {1}", (int)resp.StatusCode,
                await resp.Content.ReadAsStringAsync(ct)));
    }

    // ---- SMTP -----------------------------------------------------------------
    private static async Task SendSmtpAsync(MailSettings m, string[] to, string subject, string body,
        List<string> files, CancellationToken ct)
    {
        var msg = new MimeMessage();
        msg.From.Add(MailboxAddress.Parse(m.From));
        foreach (var a in to) msg.To.Add(MailboxAddress.Parse(a));
        msg.Subject = subject;
        var bb = new BodyBuilder { TextBody = body };
        foreach (var f in files) bb.Attachments.Add(f, ReadFileShared(f), ContentType.Parse("application/octet-stream"));
        msg.Body = bb.ToMessageBody();
        using var client = new SmtpClient { Timeout = 60000 };
        // "ssl" gives TLS on connect and "nessuna" gives no encryption; any other value, including
        // null, falls back to StartTLS.
        var secure = m.SmtpSecurity == "ssl" ? SecureSocketOptions.SslOnConnect
            : m.SmtpSecurity == "nessuna" ? SecureSocketOptions.None
            : SecureSocketOptions.StartTls; // StartTLS (default)
        // The host is checked only after the message is built, but before any network connection
        // is made.
        if (string.IsNullOrWhiteSpace(m.SmtpHost))
            throw new InvalidOperationException("Server SMTP non impostato nelle impostazioni e-mail.");
        await client.ConnectAsync(m.SmtpHost, m.SmtpPort, secure, ct);
        // Authentication happens only when a user is set; a password that cannot be unprotected is
        // sent as an empty string.
        if (!string.IsNullOrWhiteSpace(m.SmtpUser))
            await client.AuthenticateAsync(m.SmtpUser, Secrets.Unprotect(m.SmtpPasswordProtected) ?? "", ct);
        await client.SendAsync(msg, ct);
        await client.DisconnectAsync(true, ct);
    }

    /// <summary>
    /// Sharing ReadWrite and Delete lets a file that another process still has open for writing be
    /// attached anyway.
    /// </summary>
    private static byte[] ReadFileShared(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        return ms.ToArray();
    }
}
