// CalderaServer: a stand-in for GME's CALDERA platform (the gas market's web site), for running
// and testing DaldaRia on machines that cannot reach it. It listens on 127.0.0.1 only, over plain
// HTTP, and answers at the paths Core defines (Caldera/Endpoints.cs, CalderaApi, CalderaSession,
// AuthorizationService): the login page, the operator switch, the grids, signed uploads, messages
// and responses, the authorisation pages. State lives in memory, seeded from a JSON file (Seed.cs).
//
//   dotnet run --project stubs/CalderaServer -- --port 5081 --seed seed.json
//
// --port 0 takes a free port; the first line on stdout is always "CALDERA stand-in: http://127.0.0.1:N/".
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using CalderaServer;

string? Arg(string name) => args.SkipWhile(a => a != "--" + name).Skip(1).FirstOrDefault();
var seedPath = Arg("seed") ?? throw new ArgumentException("uso: CalderaServer --port N --seed seed.json");
var market = new Market(Seed.Parse(File.ReadAllText(seedPath), DateTime.Today), DateTime.Now);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(Arg("port") ?? "0")));
var app = builder.Build();

// The Date header from the clock at each answer (Kestrel's own moves on a timer not aligned to the
// second): MeasureClockOffsetAsync reads when it changes.
app.Use((c, next) =>
{
    c.Response.OnStarting(() => { c.Response.Headers.Date = DateTime.UtcNow.ToString("r"); return Task.CompletedTask; });
    return next(c);
});

const string Cookie = "ASP.NET_SessionId";
Market.Session S(HttpContext c) => market.GetSession(c.Request.Cookies[Cookie],
    id => c.Response.Cookies.Append(Cookie, id, new CookieOptions { Path = "/", HttpOnly = true }));
IResult Html(string text) => Results.Text(text, "text/html; charset=utf-8");
async Task<Dictionary<string, string>> Form(HttpContext c) => c.Request.HasFormContentType
    ? (await c.Request.ReadFormAsync()).ToDictionary(kv => kv.Key, kv => kv.Value.ToString()) : [];

// Login page and operator switch (CalderaSession.LoginAsync, SelectOperatorAsync).
app.MapGet("/Pages/Settings.aspx", (HttpContext c) => Html(market.LoginPage(S(c))));
app.MapPost("/Pages/OtherCardSelect.aspx", async Task<IResult> (HttpContext c) =>
{
    var s = S(c);
    var code = (await Form(c)).GetValueOrDefault("en_OTHERCARD") ?? "";
    return Html(market.LoginPage(s, market.Switch(s, code) ? null : $"Operatore {code} non abilitato per l'utente"));
});

// Grids: POST of the jqGrid form (rows, page, sidx, sord) to Grid/Name.ashx?filter=<text>.
app.MapPost("/Grid/{name}.ashx", async Task<IResult> (HttpContext c, string name) =>
{
    var s = S(c);
    var form = await Form(c);
    var filter = new Dictionary<string, string>();
    // Field >= 'value' / Field='value'; a missing closing quote takes the rest of the text.
    foreach (Match m in Regex.Matches(c.Request.Query["filter"].ToString(), @"(\w+)\s*(?:>=|<=|=)\s*'([^']*)"))
        filter[m.Groups[1].Value] = m.Groups[2].Value.Trim();
    var rows = market.Grid(name, s, filter);
    if (rows is null) return Results.NotFound();
    int max = int.TryParse(form.GetValueOrDefault("rows"), out var r) && r > 0 ? r : rows.Count;
    // open orders and activity come as {"id":..,"Row":[...]}, the rest as plain arrays: Core reads both.
    object Shape(string[] row) => name is "OpenOrders" or "Activity" ? new { id = row[0], Row = row } : row;
    return Results.Text(JsonSerializer.Serialize(new { page = 1, total = 1, records = rows.Count, rows = rows.Take(max).Select(Shape) }),
        "application/json; charset=utf-8");
});

// Signed uploads (CalderaApi.BuildMultipart): the "Esito upload" page with the IdMessage.
app.MapPost("/Pages/Upload.aspx", async Task<IResult> (HttpContext c) =>
{
    var s = S(c);
    if (!c.Request.HasFormContentType) return Results.BadRequest();
    var form = await c.Request.ReadFormAsync();
    var file = form.Files["file"];
    if (file is null) return Html("<html><body><label id=\"lblEsito\">Esito upload : negativo - file mancante</label></body></html>");
    using var ms = new MemoryStream();
    await file.CopyToAsync(ms);
    var (ok, outcome, id) = market.Upload(s, file.FileName, ms.ToArray(),
        form.ToDictionary(kv => kv.Key, kv => kv.Value.ToString()), DateTime.Now);
    return Html("<html><head><title>CALDERA - Upload</title></head><body><form>\n" +
                $"<label id=\"lblEsito\">Esito upload : {WebUtility.HtmlEncode(outcome)}</label>\n" +
                (ok ? $"<input name=\"IdMessage\" type=\"hidden\" value=\"{id}\">\n" : "") + "</form></body></html>\n");
});

// A message's text: the response (out id) or the uploaded document (in id).
app.MapGet("/Pages/Response.aspx", (HttpContext c) =>
    market.MessageText(c.Request.Query["msdID"].ToString()) is { } x ? Results.Text(x, "text/xml; charset=utf-8") : Results.NotFound());

// The daily authorisation (AuthorizationService.EnsureAsync).
app.MapGet("/Pages/Authorizations/LastLogin.aspx", () => Html(market.LastLoginPage()));
app.MapPost("/Pages/Authorizations/NewRequest.aspx", async Task<IResult> (HttpContext c) =>
    Html(market.NewRequestPage(S(c), await Form(c), DateTime.Now)));
app.MapGet("/Pages/Authorizations/Payload.aspx", (HttpContext c) =>
    market.Payload(c.Request.Query["RequestCode"].ToString()) is { } p
        ? Results.Text(JsonSerializer.Serialize(new { RequestCode = c.Request.Query["RequestCode"].ToString(), Format = "xml", Payload = p }),
            "application/json; charset=utf-8")
        : Results.NotFound());

await app.StartAsync();
Console.WriteLine("CALDERA stand-in: " + app.Urls.First().TrimEnd('/') + "/");
await app.WaitForShutdownAsync();
