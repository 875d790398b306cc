/*
 * Wraps a CalderaSession in typed queries. Most calls post an Endpoints clause through
 * PostGridAsync, read the JSON "rows" array, turn each row into string cells with Flatten (or Row,
 * which also cleans them), and map cells by fixed position into records. Numbers are parsed with
 * ItNumber, and exact dates use the "dd/MM/yyyy HH:mm:ss" pattern in the shared culture. Signed
 * uploads flow through BuildMultipart, PostContentAsync and ParseUploadResponse. Response texts
 * and upload pages are read with the source-generated regexes at the end. MeasureClockOffsetAsync
 * depends on the session updating LastServerDate after each grid call.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaldaRia.Core.Caldera;

/// <summary>CALDERA domain calls + multipart upload + response parsing.</summary>
public static partial class CalderaApi
{
    /// <summary>
    /// Culture shared by the exact date parses in this class, so day/month order and separators
    /// follow ItNumber's culture.
    /// </summary>
    static readonly CultureInfo It = ItNumber.Culture;

    /// <summary>Lista dei libri, una riga per libro; la colonna 8 (se presente) e' MarketArea.</summary>
    public static async Task<List<BookRow>> GetBookAsync(CalderaSession s, CancellationToken ct = default)
    {
        // The JsonDocument is disposed at the end of the method, after every row has been copied
        // into plain records.
        using var j = await s.PostGridAsync(Endpoints.Book + "  ORDER BY Book ASC", 200, ", ,  , ,  ,  ,  ,  ,  ,  ,  ,",
            "",
            TimeSpan.FromSeconds(10), ct);
        var list = new List<BookRow>();
        foreach (var r in j.RootElement.GetProperty("rows").EnumerateArray())
        {
            var row = Flatten(r);
            // Cells 0 to 4 are read unconditionally and go through ItNumber.Parse rather than
            // TryParse. A row with fewer than five cells throws IndexOutOfRangeException, and a
            // row with eight or fewer cells gets an empty MarketArea.
            list.Add(new BookRow(row[0], ItNumber.Parse(row[1]), ItNumber.Parse(row[2]),
                ItNumber.Parse(row[3]), ItNumber.Parse(row[4]),
                row.Length > 8 ? row[8] : ""));
        }
        return list;
    }

    /// <summary>
    /// Null, empty, whitespace-only and the literal "&amp;nbsp;" all become "-". For example,
    /// "&amp;nbsp;" gives "-", while "12,5" is returned unchanged.
    /// </summary>
    internal static string OrDefaultText(string? s) =>
        string.IsNullOrWhiteSpace(s) || s == "&nbsp;" ? "-" : s;

    // GME timestamps are "dd/MM/yyyy HH:mm:ss"; unparseable -> null.
    internal static DateTime? ParseOptionalDate(string s) =>
        DateTime.TryParseExact(s, "dd/MM/yyyy HH:mm:ss", It, DateTimeStyles.None, out var t)
            ? t : null;

    /// <summary>Trades whose TimeProtectionStart lies in [from, to], sorted by time; rows
    /// with an unparseable time, price or quantity are skipped.</summary>
    public static async Task<List<MatchRow>> GetMatchesAsync(CalderaSession s,
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Only the date part of from and to reaches the filter, so the time of day on either
        // argument has no effect.
        using var j = await s.PostGridAsync(
            Endpoints.Matches + $" AND TimeProtectionStart >= '{from:dd/MM/yyyy}' AND EndDate='{to:dd/MM/yyyy}' ORDER BY TimeProtectionStart ASC",
            20000, ", ,  , ,  ,  ,  ,  ,  ,  ,  ,",
            "",
            TimeSpan.FromSeconds(30), ct);
        var list = new List<MatchRow>();
        foreach (var el in j.RootElement.GetProperty("rows").EnumerateArray())
        {
            var row = Flatten(el);
            // A row is kept only if all three parses succeed: time from cell 3, price from cell 1
            // and quantity from cell 2. A failed parse drops the row silently instead of failing
            // the call.
            if (DateTime.TryParseExact(row[3], "dd/MM/yyyy HH:mm:ss", It, DateTimeStyles.None, out var t) &&
                ItNumber.TryParse(row[1], out var p) && ItNumber.TryParse(row[2], out var q))
                list.Add(new MatchRow(row[0], p, q, t));
        }
        // Sorting happens client-side after filtering. List.Sort is not stable, so trades with
        // identical timestamps may come out in any relative order.
        list.Sort((a, b) => a.Time.CompareTo(b.Time));
        return list;
    }

    /// <summary>Uno per gas day. Colonne 2/3/4/5 = prezzi del giorno.</summary>
    public static async Task<List<GasDayInfo>> GetGasDayInfoAsync(CalderaSession s,
        CancellationToken ct = default)
    {
        using var j = await s.PostGridAsync(Endpoints.GasDays, 500, ", ,  , ,  ,  ,  ,  ,  ,  ,  ,",
            "", TimeSpan.FromSeconds(15), ct);
        // Cell 0 is kept as is and cell 1 is not read. Cells 2 to 5 pass through OrDefaultText, so
        // blank prices show as "-". A row needs at least six cells.
        return j.RootElement.GetProperty("rows").EnumerateArray().Select(Flatten)
            .Select(r => new GasDayInfo(r[0], OrDefaultText(r[2]), OrDefaultText(r[3]), OrDefaultText(r[4]), OrDefaultText(r[5])))
            .ToList();
    }

    /// <summary>Products of the given market date, keyed by product code.</summary>
    public static async Task<Dictionary<string, ProductInfo>> GetProductsAsync(CalderaSession s,
        DateTime marketDate, CancellationToken ct = default)
    {
        // Only the date part of marketDate is formatted into the filter.
        using var j = await s.PostGridAsync(
            Endpoints.Products + $" AND MarketDate='{marketDate:dd/MM/yyyy}",
            500, ", ,  , ,  ,  ,  ,  ,  ,  ,  ,",
            "", TimeSpan.FromSeconds(30), ct);
        var res = new Dictionary<string, ProductInfo>();
        foreach (var el in j.RootElement.GetProperty("rows").EnumerateArray())
        {
            var r = Flatten(el);
            // The TryParse result is discarded on purpose: an unparseable or empty cell 8 leaves
            // days at 0.
            _ = int.TryParse(r[8], out int days);
            // Assigning by indexer means a later row with the same product code in cell 1 replaces
            // the earlier one instead of throwing. The two dates become null when unparseable, and
            // so does the control price from cell 9.
            res[r[1]] = new ProductInfo(r[1], ParseOptionalDate(r[2]), ParseOptionalDate(r[3]), r[4], r[5], days,
                ItNumber.TryParse(r[9], out var controlPrice) ? controlPrice : null);
        }
        return res;
    }

    /// <summary>For each book the control price ('R') and the alpha ('I') of the warranty
    /// vectors. Keyed by book code.</summary>
    public static async Task<(Dictionary<string, decimal> ControlPrices, Dictionary<string, decimal> Alphas)> GetWarrantyVectorsAsync(CalderaSession s,
        CancellationToken ct = default)
    {
        using var j = await s.PostGridAsync(Endpoints.WarrantyVectors + " ORDER BY Book ASC",
            5000, ", ,  , ,  ,  ,  ,  ,  ,  ,  ,",
            "", TimeSpan.FromSeconds(30), ct);
        var controlPrices = new Dictionary<string, decimal>();
        var alphas = new Dictionary<string, decimal>();
        foreach (var r in j.RootElement.GetProperty("rows").EnumerateArray().Select(Flatten))
        {
            // Rows whose value in cell 4 does not parse are skipped before their type is looked
            // at.
            if (!ItNumber.TryParse(r[4], out decimal v)) continue;
            // Cell 3 selects the target dictionary. Types other than "R" and "I" are ignored, and
            // a repeated book code in cell 1 keeps the last value.
            if (r[3] == "R") controlPrices[r[1]] = v; else if (r[3] == "I") alphas[r[1]] = v;
        }
        return (controlPrices, alphas);
    }

    /// <summary>Open orders of the operator, stamped with the operator's code and name.</summary>
    public static async Task<List<OpenOrder>> GetOpenOrdersAsync(CalderaSession s, Operator op,
        CancellationToken ct = default)
    {
        using var j = await s.PostGridAsync(Endpoints.OpenOrders, 500, ", ,  , ,  ,  ,  ,  ,  ,  ,  ,",
            "", TimeSpan.FromSeconds(15), ct);
        // Row cleans every cell with ItNumber.CleanCell, unlike the Flatten-based queries. Indices
        // up to 14 are read, so each row needs at least fifteen cells. Code and name come from the
        // passed operator, not from the grid.
        return j.RootElement.GetProperty("rows").EnumerateArray().Select(Row)
            .Select(r => new OpenOrder(op.Code, op.Name,
                r[1], r[2], r[4], r[6], r[7], r[9], r[13], r[14]))
            .ToList();
    }

    /// <summary>One day's operator order activity.</summary>
    public static Task<List<ActivityRow>> GetDailyActivityAsync(CalderaSession s, Operator op,
        DateTime day, CancellationToken ct = default) =>
        GetDailyActivityRangeAsync(s, op, day, day, ct);

    /// <summary>
    /// A one-day request (from == to) uses the smaller values. Any wider range uses 20000 and a
    /// 60-second timeout.
    /// </summary>
    public static async Task<List<ActivityRow>> GetDailyActivityRangeAsync(CalderaSession s, Operator op,
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        string df = from.ToString("dd/MM/yyyy"), dt = to.ToString("dd/MM/yyyy");
        // the wider window needs a larger client timeout
        using var j = await s.PostGridAsync(
            Endpoints.Activity + $" AND StartDate='{df}' AND EndDate='{dt}' AND MarketArea='GAS'  ORDER BY ActivityDate ASC",
            from == to ? 500 : 20000, ", ,  , ,  ,  ,  ,  ,  ,  ,  ,  ,  ,  ",
            "",
            TimeSpan.FromSeconds(from == to ? 15 : 60), ct);
        return j.RootElement.GetProperty("rows").EnumerateArray()
            .Select(el =>
            {
                var raw = Flatten(el);
                // The cleaned copy r feeds the record. The uncleaned raw cells are kept only for
                // the InAuction test.
                var r = raw.Select(ItNumber.CleanCell).ToArray();
                // Cells 12 to 23 are optional through Get, which yields "" past the end of the
                // row. The fixed indices up to 18 in the constructor still require at least
                // nineteen cells.
                string Get(int i) => i < r.Length ? r[i] : "";
                // The first constructor argument is cell 10 and the second is the operator's name,
                // so the record's column order differs from the grid's.
                return new ActivityRow(r[10], op.Name, r[2], r[3], r[4], r[5], r[6], r[9], r[16], r[17], r[18], r[14])
                {
                    OtcMarketPlayerName = Get(12), OfferMode = Get(13), Volumes = Get(15),
                    Code = Get(19),
                    Notes = Get(20), CancellationNotes = Get(21), Cancellation = Get(22), Action = Get(23),
                    InAuction = raw.Length > 24 && raw[24].Contains("Sì", StringComparison.OrdinalIgnoreCase)
                };
            })
            .ToList();
    }

    /// <summary>The operator's guarantee summary: needed, surplus and limit amounts.</summary>
    public static async Task<GuaranteeSummary> GetGuaranteeAsync(CalderaSession s, Operator op,
        CancellationToken ct = default)
    {
        using var j = await s.PostGridAsync(Endpoints.Guarantee, 500, ", ,  , ,  ,  ,  ,  ,  ,  ,  ,",
            "", TimeSpan.FromSeconds(15), ct);
        // Each row is read as a key/value pair from cells 0 and 1. Shorter rows are skipped, and a
        // repeated key keeps the last value.
        var f = new Dictionary<string, string>();
        foreach (var r in j.RootElement.GetProperty("rows").EnumerateArray().Select(Flatten))
            if (r.Length >= 2) f[r[0]] = r[1];
        // A missing key gives null instead of throwing. A present key is parsed with
        // ItNumber.Parse.
        decimal? Get(string key) => f.TryGetValue(key, out var v) ? ItNumber.Parse(v) : null;
        return new GuaranteeSummary(op.Code, op.Name,
            Get("BookCompaniesTotalGuaranteeNeededAmount"),
            Get("BookCompaniesTotalSurplusAmount"),
            Get("BookCompaniesTotalGuaranteeLimitAmount"));
    }

    /// <summary>The day's messages for the current operator.</summary>
    public static async Task<List<CalderaMessage>> GetMessagesAsync(CalderaSession s, DateTime day,
        CancellationToken ct = default)
    {
        // The same day is used as both start and end of the modification window.
        string d = day.ToString("dd/MM/yyyy");
        using var j = await s.PostGridAsync(
            Endpoints.Messages + " AND StartModificationDateTime='" + d + "' AND EndModificationDateTime='" + d,
            200, ", ,  , ,  ,  ,  ,  ,  ,  ,  ,  ,  ,  ", "()", TimeSpan.FromSeconds(20), ct);
        // The ids in cells 0 and 1 are the digits after "msdID=". When a cell has no match,
        // Groups[1].Value is "", so the message gets an empty id rather than an exception.
        return j.RootElement.GetProperty("rows").EnumerateArray().Select(Flatten)
            .Select(r => new CalderaMessage(MsdId().Match(r[0]).Groups[1].Value,
                MsdId().Match(r[1]).Groups[1].Value, r[3], r[8], r[9]))
            .ToList();
    }

    /// <summary>Fetch a response's text by msdID and parse it.</summary>
    public static async Task<CalderaResponse> GetResponseAsync(CalderaSession s, string outId, CancellationToken ct = default)
    {
        // outId is appended to the query string without encoding.
        return ParseResponse(await s.GetTextAsync(Endpoints.Response + "?msdID=" + outId + "&Search=0", ct));
    }

    /// <summary>Parse a response wire text into status, reference, reason and message.</summary>
    public static CalderaResponse ParseResponse(string x)
    {
        // When an Error element is present, its Code becomes the reason and its Description the
        // message. Otherwise the Reason and ReasonText elements are used, and only that fallback
        // message is trimmed. Any pattern that does not match contributes "".
        var nack = NackFail().Match(x);
        string reason = nack.Success ? WebUtility.HtmlDecode(nack.Groups[1].Value) : WebUtility.HtmlDecode(ReasonTag().Match(x).Groups[1].Value);
        string msg = nack.Success ? WebUtility.HtmlDecode(nack.Groups[2].Value)
                                  : WebUtility.HtmlDecode(ReasonText().Match(x).Groups[1].Value).Trim();
        // Status and RefId are read whether or not an Error element was found.
        return new CalderaResponse(ResponseMessageStatus().Match(x).Groups[1].Value, Ref().Match(x).Groups[1].Value, reason, msg);
    }

    /// <summary>Operator records, one row each.</summary>
    public static async Task<List<AuthRow>> GetAuthRowsAsync(CalderaSession s, CancellationToken ct = default)
    {
        using var j = await s.PostGridAsync(Endpoints.AuthRows, 50, ", ,  , ,  ,  ,  ,  ,  ,  ,  ,",
            "", default, ct);
        // Unlike ParseOptionalDate, ParseExact throws FormatException when cell 1 is not a full
        // timestamp, failing the whole call.
        return j.RootElement.GetProperty("rows").EnumerateArray().Select(Flatten)
            .Select(r => new AuthRow(r[0], DateTime.ParseExact(r[1], "dd/MM/yyyy HH:mm:ss", It), r[2], r[3]))
            .ToList();
    }

    /// <summary>Upload a CMS .p7m (multipart/form-data), then parse the result page.</summary>
    public static async Task<UploadResult> UploadSignedAsync(CalderaSession s, string fileName, byte[] p7m,
        IEnumerable<KeyValuePair<string, string>>? extraFields = null, CancellationToken ct = default)
    {
        // The multipart content is disposed when the method returns, after the post has completed
        // or failed.
        using var mp = BuildMultipart(fileName, p7m, extraFields);
        string x;
        // The filter order matters. Connection-level failures, caught first, mean nothing reached
        // the server, so NotSent is true. Other CalderaException, HttpRequestException or
        // IOException cases may happen after the body was sent, so NotSent is false. Any other
        // exception propagates, as does a CalderaException thrown by ParseUploadResponse outside
        // the try.
        try
        {
            x = await s.PostContentAsync(Endpoints.Upload, mp, TimeSpan.FromSeconds(60), ct);
        }
        catch (Exception e) when (IsNetworkTransportFailure(e))
        {
            return new UploadResult(fileName, "", false, "Errore di rete: " + e.Message, NotSent: true);
        }
        catch (Exception e) when (e is CalderaException or HttpRequestException or IOException)
        {
            return new UploadResult(fileName, "", false, "Risposta del server non letta (errore di apertura della risposta): " + e.Message + ". L'upload potrebbe essere gia' avanzato alla coda; controllare ack/messaggi.", NotSent: false);
        }
        return ParseUploadResponse(x, fileName);
    }

    /// <summary>multipart/form-data body: caller fields, then the .p7m file part
    /// (application/pkcs7-mime).</summary>
    public static ByteArrayContent BuildMultipart(string fileName, byte[] p7m,
        IEnumerable<KeyValuePair<string, string>>? extraFields = null)
    {
        // A fresh 32-hex-digit boundary is generated for each body. The same string is used in the
        // delimiters and in the Content-Type header.
        string boundary = Guid.NewGuid().ToString("N");
        // The encoder emits no byte-order mark, so the body starts directly with "--" and the
        // boundary.
        var utf8 = new UTF8Encoding(false);
        using var ms = new MemoryStream();
        void Write(string text) { byte[] bytes = utf8.GetBytes(text); ms.Write(bytes, 0, bytes.Length); }
        // Caller fields come before the file part, in enumeration order. Names and values are
        // inserted into the part headers and bodies as given. A null extraFields writes no field
        // parts.
        foreach (var (n, v) in extraFields ?? [])
            Write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + n + "\"\r\n\r\n" + v + "\r\n");
        Write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\nContent-Type: application/pkcs7-mime\r\n\r\n");
        // The signed bytes are copied verbatim, not through the text encoder, so binary content is
        // preserved.
        ms.Write(p7m, 0, p7m.Length);
        // The CRLF ends the file data, and the trailing "--" marks the last part.
        Write("\r\n--" + boundary + "--\r\n");
        var c = new ByteArrayContent(ms.ToArray());
        // TryAddWithoutValidation sets the multipart type with its boundary parameter on the
        // content headers.
        c.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
        return c;
    }

    /// <summary>Reads "Esito upload : …" and the IdMessage hidden field from the result page.</summary>
    public static UploadResult ParseUploadResponse(string html, string fileName)
    {
        // Captures the text after "Esito upload :" up to the closing label tag. If the page has no
        // such label, outcome is "".
        string outcome = UploadOutcome().Match(html).Groups[1].Value.Trim();
        string? msdId = MessageId().Match(html).Groups[1].Value;
        // A non-empty outcome without "positivo" throws. An empty outcome does not throw, but
        // yields a result with success false and an empty message id if the hidden field is
        // absent.
        if (outcome.Length > 0 && !outcome.Contains("positivo"))
            throw new CalderaException("Upload non riuscito: " + outcome);
        return new UploadResult(fileName, msdId, outcome.Length > 0, outcome, false);
    }

    static bool IsNetworkTransportFailure(Exception e)
    {
        // The whole InnerException chain is checked, so a SocketException wrapped inside another
        // exception still counts as a transport failure.
        for (Exception? x = e; x != null; x = x.InnerException)
        {
            if (x is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError } or
                System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.NetworkUnreachable
                                                      or System.Net.Sockets.SocketError.ConnectionRefused
                                                      or System.Net.Sockets.SocketError.HostNotFound })
                return true;
        }
        return false;
    }

    /// <summary>Estimates the local clock's offset from the server's, in milliseconds, by
    /// averaging the round-trip midpoints of requests at which the server date changed.</summary>
    public static async Task<int> MeasureClockOffsetAsync(CalderaSession s, int changes = 3, CancellationToken ct = default)
    {
        DateTimeOffset? last = null;
        var offsets = new List<double>();
        // Polls up to 200 times, about 30 ms apart, until the requested number of server-date
        // changes has been sampled. The first iteration only seeds last.
        for (int i = 0; i < 200 && offsets.Count < changes; i++)
        {
            var sent = DateTimeOffset.Now;
            // The grid body is disposed unread. Only the session's LastServerDate after the call
            // is used.
            using (await s.PostGridAsync(Endpoints.Book + "  ORDER BY Book ASC", 1, ", ,  , ,  ,  ,  ,  ,  ,  ,  ,",
                "", TimeSpan.FromSeconds(10), ct)) { }
            var received = DateTimeOffset.Now;
            var serverDate = s.LastServerDate;
            if (!serverDate.HasValue)
                throw new CalderaException("Il server non ha restituito la data.");
            // Only responses where the reported server date differs from the previous one produce
            // a sample.
            if (last.HasValue && serverDate != last)
            {
                var rtt = received - sent;
                // Samples with a round trip of 300 ms or more are discarded. As an example, with a
                // 120 ms round trip the midpoint is sent + 60 ms. If the server date is 40 ms
                // before sent, the sample is 100 ms.
                if (rtt.TotalMilliseconds < 300)
                    offsets.Add((sent + rtt / 2 - serverDate.Value).TotalMilliseconds);
            }
            last = serverDate;
            await Task.Delay(30, ct);
        }
        if (offsets.Count == 0)
            throw new CalderaException("Impossibile misurare lo scarto dell'orologio.");
        // The mean of the samples is rounded to whole milliseconds. If no sample passed the
        // filters, the call throws instead.
        return (int)Math.Round(offsets.Average());
    }

    // ---- internals ----
    static string[] Row(JsonElement e) =>
        Flatten(e).Select(ItNumber.CleanCell).ToArray();

    /// Row cells as strings; a row packed as an object carries its cells under "Row".
    static string[] Flatten(JsonElement e)
    {
        // A row may be a bare array or an object holding the array under "Row". An object without
        // "Row" reaches EnumerateArray and makes it throw InvalidOperationException.
        var cells = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("Row", out var inner) ? inner : e;
        return cells.EnumerateArray().Select(ReadString).ToArray();
    }

    /// <summary>
    /// Non-string cells use JsonElement.ToString: numbers give their raw text, such as 12.5 giving
    /// "12.5", and a JSON null gives "".
    /// </summary>
    static string ReadString(JsonElement x) =>
        x.ValueKind != JsonValueKind.String ? x.ToString() : x.GetString() ?? "";

    /// <summary>
    /// Patterns used by GetMessagesAsync and ParseResponse. Each captures its value in group 1, or
    /// Code and Description in groups 1 and 2 for the Error element.
    /// </summary>
    [GeneratedRegex("msdID=(\\d+)")] private static partial Regex MsdId();
    [GeneratedRegex("<Error Code=\"([^\"]*)\" Description=\"([^\"]*)\"")] private static partial Regex NackFail();
    [GeneratedRegex("ResponseMessageStatus=\"(\\w+)\"")] private static partial Regex ResponseMessageStatus();
    [GeneratedRegex("RefId=\"(\\d+)\"")] private static partial Regex Ref();
    [GeneratedRegex("<Reason>(.*?)</Reason>", RegexOptions.Singleline)] private static partial Regex ReasonTag();
    [GeneratedRegex("<ReasonText>(.*?)</ReasonText>", RegexOptions.Singleline)] private static partial Regex ReasonText();
    /// <summary>
    /// Used by ParseUploadResponse: the outcome text inside the label and the numeric IdMessage
    /// hidden field.
    /// </summary>
    [GeneratedRegex("Esito upload\\s*:\\s*([^<]*)</label>")] private static partial Regex UploadOutcome();
    [GeneratedRegex("name=\"IdMessage\" type=\"hidden\" value=\"(\\d+)\"")] private static partial Regex MessageId();
}
