/*
 * Wraps one HttpClient bound to a connection's base address and offers text, form, raw-content and
 * grid (JSON) requests against that server, plus a login flow that reads the signed-in user and
 * the operator list out of HTML. Every request goes through SendAsync, which applies an optional
 * per-call timeout, records the server's Date header, and turns timeouts and non-success statuses
 * into exceptions. LoginAsync and SelectOperatorAsync both set SelectedOperator from the HTML the
 * server returns, and SelectOperatorAsync relies on that cached value to skip redundant posts.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaldaRia.Core.Caldera;

public sealed partial class CalderaSession : IDisposable
{
    private readonly HttpClient _http;
    public CalderaConnection Connection { get; }
    public string? SelectedOperator { get; private set; }
    public DateTimeOffset? LastServerDate { get; private set; }

    internal CalderaSession(CalderaConnection connection, HttpMessageHandler handler)
    {
        Connection = connection;
        // The session owns the handler from here on, so disposing the session also disposes the
        // handler and the caller must not reuse it.
        _http = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = connection.BaseUri,
            Timeout = TimeSpan.FromSeconds(30),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(CalderaApi.UserAgent);
    }

    // --- HTTP plumbing ---------------------------------------------------

    public async Task<string> GetTextAsync(string path, CancellationToken ct = default)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, path), ct);
        return await ReadTextAsync(response, ct);
    }

    public async Task<string> PostFormAsync(string path, IEnumerable<KeyValuePair<string, string>> form,
        IDictionary<string, string>? headers = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // Extra headers are added without validation, so values such as Origin are sent exactly as
        // given.
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) };
        if (headers != null)
            foreach (var (name, value) in headers)
                request.Headers.TryAddWithoutValidation(name, value);
        using var response = await SendAsync(request, ct, timeout);
        return await ReadTextAsync(response, ct);
    }

    public async Task<string> PostContentAsync(string path, HttpContent content,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Post, path) { Content = content }, ct, timeout);
        return await ReadTextAsync(response, ct);
    }

    public async Task<JsonDocument> PostGridAsync(string path, int rows = 500, string sord = "asc",
        string sidx = "", TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["_search"] = "false",
            ["rows"] = rows.ToString(),
            ["page"] = "1",
            ["sidx"] = sidx,
            ["sord"] = sord,
        };
        // Allows three attempts in total: a body that fails to parse on attempts 1 or 2 waits 300
        // ms and re-posts the same form, and a third failure is wrapped with a summary of the
        // body. HTTP errors thrown by PostFormAsync are not retried.
        for (var attempt = 1; ; attempt++)
        {
            var text = await PostFormAsync(path, form, timeout: timeout, ct: ct);
            try
            {
                return JsonDocument.Parse(text);
            }
            catch (JsonException) when (attempt < 3)
            {
                await Task.Delay(300, ct);
                continue;
            }
            catch (JsonException ex)
            {
                throw new CalderaException($"{CalderaApi.Grid} for {path} returned unparsable data: {Summarize(text)}.", ex);
            }
        }
    }

    private static string Summarize(string response)
    {
        // Prefers the page title when the body is HTML; otherwise strips tags and trims. For
        // example, a 400-character body without a title becomes its first 150 characters plus
        // "...[truncated]".
        var m = Regex.Match(response, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var text = m.Success ? $"[title: {m.Groups[1].Value}]" : Regex.Replace(response, @"<[^>]+>", " ").Trim();
        return text.Length == 0 ? "[empty response]" : text.Length > 150 ? text[..150] + "...[truncated]" : text;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct, TimeSpan? timeout = null)
    {
        // The linked source lets a per-call timeout cancel only this request while the caller's
        // token still applies; the client's 30-second Timeout also stays in force.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is { } t) linked.CancelAfter(t);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, linked.Token);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // The filter separates a timeout from caller cancellation: if the caller's token
            // fired, the cancellation exception propagates unchanged instead of being reported as
            // an unresponsive server.
            throw new CalderaException($"The server stopped answering about {request.RequestUri}.", ex);
        }
        // Runs before the status check, so the server date is also recorded from failing
        // responses.
        if (response.Headers.Date is { } date) LastServerDate = date;
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            // The caller never receives a failing response, so it is disposed here before
            // throwing.
            response.Dispose();
            throw new CalderaHttpException(status, $"The server answered with HTTP {status} for {request.RequestUri}.");
        }
        return response;
    }

    private static async Task<string> ReadTextAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        // The charset comes from the Content-Type header with any quotes trimmed; a missing or
        // unrecognised name falls back to UTF-8.
        var charset = response.Content.Headers.ContentType?.CharSet;
        var encoding = System.Text.Encoding.UTF8;
        if (!string.IsNullOrEmpty(charset))
        {
            try { encoding = System.Text.Encoding.GetEncoding(charset.Trim('"')); }
            catch (ArgumentException) { }
        }
        return encoding.GetString(bytes);
    }

    // --- Login -------------------------------------------------------------

    public async Task<LoginInfo> LoginAsync(CancellationToken ct = default)
    {
        var html = await GetTextAsync(CalderaApi.Settings, ct);
        var info = ParseLogin(html);
        SelectedOperator = info.SelectedOperator;
        return info;
    }

    public static LoginInfo ParseLogin(string html)
    {
        // With no match, the group value is an empty string, so a page without the user span
        // throws here.
        var ident = SignedInUser().Match(html).Groups[1].Value;
        if (string.IsNullOrWhiteSpace(ident))
            throw new CalderaException("The login page did not show who is signed in.", null);
        var operators = new List<Operator>();
        foreach (Match m in OperatorOption().Matches(html))
        {
            var name = WebUtility.HtmlDecode(m.Groups[2].Value).Trim();
            // Duplicate option codes are skipped, keeping the name from the first occurrence.
            if (operators.All(o => o.Code != m.Groups[1].Value))
                operators.Add(new Operator(name, m.Groups[1].Value));
        }
        var current = SelectedOption().Match(html);
        return new LoginInfo(WebUtility.HtmlDecode(ident).Trim(), operators, current.Success ? current.Groups[1].Value : null);
    }

    [GeneratedRegex("<span class=\"userContent\">(.*?)</span>", RegexOptions.Singleline)]
    private static partial Regex SignedInUser();

    /// <summary>
    /// The optional selected attribute must follow the closing quote directly, which is the same
    /// layout SelectedOption expects.
    /// </summary>
    [GeneratedRegex("<option value='([^']+)'(?:selected=\"selected\")?\\s*>([^<]+)</option>")]
    private static partial Regex OperatorOption();

    [GeneratedRegex("<option value='([^']+)'selected")]
    private static partial Regex SelectedOption();

    public async Task SelectOperatorAsync(string code, bool force = false, CancellationToken ct = default)
    {
        // Unless forced, nothing is posted when the cached operator already matches.
        if (!force && SelectedOperator == code) return;
        var response = await PostFormAsync(CalderaApi.OtherCardSelect,
            new Dictionary<string, string> { ["en_OTHERCARD"] = code },
            new Dictionary<string, string> { ["Origin"] = Connection.BaseUri.ToString() },
            TimeSpan.FromSeconds(15), ct);
        var match = SelectedOption().Match(response);
        var current = match.Success ? match.Groups[1].Value : null;
        // The cache is updated even when the switch fails, so a later call with the same code will
        // post again rather than return early.
        SelectedOperator = current;
        if (current != code)
            throw new CalderaException($"The server did not switch to operator {code} (currently {current}).", null);
    }

    public void Dispose() => _http.Dispose();
}
