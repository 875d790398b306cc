using System.Net.Http.Headers;
using System.Net.Http.Json;
using App.Text;
using MailKit.Net.Smtp;
using MailKit.Security;
using DaldaRia.Core.Config;
using MimeKit;

namespace DaldaRia.Core.Notifications;

public static class Mailer
{
    public static bool IsEnabled(MailSettings m)
        => m.Provider == StringTable.GetString501() || m.Provider == StringTable.CachedText212();

    public static bool IsSent(string outcome)
        => outcome.StartsWith(StringTable.GetString502(), StringComparison.Ordinal);

    /// <summary>Sends the mail and returns a short outcome text.</summary>
    public static async Task<string> SendAsync(MailSettings m, string subject, string body,
        IEnumerable<string>? attachments = null, CancellationToken ct = default)
    {
        if (!IsEnabled(m)) return StringTable.CachedText1036();
        var to = (m.To ?? StringTable.CachedText62()).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (to.Length == 0 || string.IsNullOrWhiteSpace(m.From)) return StringTable.CachedText1037();
        var files = (attachments ?? []).Where(File.Exists).ToList();
        try
        {
            if (m.Provider == StringTable.GetString501()) await SendSmtpAsync(m, to!, subject, body, files, ct);
            else await SendGraphAsync(m, to!, subject, body, files, ct);
            return StringTable.CachedText1038() + string.Join(StringTable.CachedText345(), to);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return StringTable.CachedText1039() + ex.Message; }
    }

    // ---- Graph: secret → token → send ---------------------------------------
    private static async Task SendGraphAsync(MailSettings m, string[] to, string subject, string body,
        List<string> files, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var secret = Secrets.Unprotect(m.GraphSecretProtected)
            ?? throw new InvalidOperationException(StringTable.CachedText1040());
        using var tokenResp = await http.PostAsync(StringTable.CachedText1041() + m.GraphTenantId + StringTable.CachedText1042(),
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                [StringTable.CachedText1043()] = m.GraphClientId ?? StringTable.CachedText62(),
                [StringTable.CachedText1044()] = secret,
                [StringTable.CachedText1045()] = StringTable.CachedText1046(),
                [StringTable.CachedText1047()] = StringTable.CachedText1048(),
            }), ct);
        var tok = await tokenResp.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(ct);
        if (!tok.TryGetProperty(StringTable.CachedText1049(), out var accessToken))
            throw new InvalidOperationException(StringTable.CachedText1050()
                + (tok.TryGetProperty(StringTable.CachedText1051(), out var e) ? e.GetString() : (object)tokenResp.StatusCode));

        var payload = new Dictionary<string, object?>
        {
            [StringTable.CachedText1052()] = new Dictionary<string, object?>
            {
                [StringTable.CachedText1053()] = subject,
                [StringTable.CachedText1054()] = new Dictionary<string, string> { [StringTable.CachedText1033()] = StringTable.CachedText1055(), [StringTable.CachedText1056()] = body },
                [StringTable.CachedText1057()] = to.Select(a => new Dictionary<string, object> { [StringTable.CachedText1028()] = new Dictionary<string, string> { [StringTable.CachedText1029()] = a } }).ToList(),
                [StringTable.CachedText1058()] = files.Select(f => new Dictionary<string, object>
                {
                    [StringTable.CachedText1030()] = StringTable.CachedText1031(),
                    [StringTable.CachedText1032()] = Path.GetFileName(f),
                    [StringTable.CachedText1033()] = StringTable.CachedText1034(),
                    [StringTable.CachedText1035()] = Convert.ToBase64String(ReadFileShared(f)),
                }).ToList(),
            },
            [StringTable.CachedText1059()] = true,
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, StringTable.CachedText1060() + m.From + StringTable.CachedText1061());
        req.Headers.Authorization = new AuthenticationHeaderValue(StringTable.CachedText1062(), accessToken.GetString());
        req.Content = JsonContent.Create(payload);
        using var resp = await http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(string.Format(StringTable.CachedText1063(), (int)resp.StatusCode,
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
        foreach (var f in files) bb.Attachments.Add(f, ReadFileShared(f), ContentType.Parse(StringTable.CachedText1034()));
        msg.Body = bb.ToMessageBody();
        using var client = new SmtpClient { Timeout = 60000 };
        var secure = m.SmtpSecurity == StringTable.CachedText1064() ? SecureSocketOptions.SslOnConnect
            : m.SmtpSecurity == StringTable.CachedText1065() ? SecureSocketOptions.None
            : SecureSocketOptions.StartTls; // StartTLS (default)
        if (string.IsNullOrWhiteSpace(m.SmtpHost))
            throw new InvalidOperationException(StringTable.CachedText1066());
        await client.ConnectAsync(m.SmtpHost, m.SmtpPort, secure, ct);
        if (!string.IsNullOrWhiteSpace(m.SmtpUser))
            await client.AuthenticateAsync(m.SmtpUser, Secrets.Unprotect(m.SmtpPasswordProtected) ?? StringTable.CachedText62(), ct);
        await client.SendAsync(msg, ct);
        await client.DisconnectAsync(true, ct);
    }

    private static byte[] ReadFileShared(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        return ms.ToArray();
    }
}
