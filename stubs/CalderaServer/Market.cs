// Stand-in for GME's CALDERA platform: the market in memory (operators, products, resting
// offers, trades, activity, messages, authorisations), the grids read from it and the signed
// uploads that change it. Words, columns and formats follow DaldaRia's Core, never the reverse.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CalderaServer;

public sealed class Market
{
    // What Core reads: the sides of OpenOrder.SideOf, the match word of ActivityRow.IsMatch,
    // the insert/closed words of OfferSender and PsvCloser, the authorisation rows of AuthorizationService.
    const string Buy = "Acquisto", Sell = "Vendita";
    const string Inserted = "inserita", Matched = "abbinata", Modified = "modificata", Revoked = "revocata";
    const string AuthSystem = "MTGasWebSite", AuthAction = "Authorization";
    static readonly CultureInfo It = CultureInfo.GetCultureInfo("it-IT");
    static string T(DateTime t) => t.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    static string Day(DateTime t) => t.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    // Quantities and prices without thousands points (ItNumber reads "1.000" as 1), amounts in EUR with two decimals.
    static string N(decimal? v) => v is { } x ? x.ToString("0.###", It) : "";
    static string A(decimal v) => v.ToString("#,##0.00", It);
    static string E(string s) => WebUtility.HtmlEncode(s);

    public sealed class Session { public string Operator = ""; }

    sealed class Product
    {
        public string Name = "", Market = "";
        public DateTime Start, End;
        public decimal? ControlPrice;
        public decimal Alpha;
        public List<DateTime> Days = [];
        public decimal Hours => 24m * Math.Max(1, Days.Count);
    }

    sealed class Offer
    {
        public long Id;
        public string Operator = "", Product = "";
        public char Side;
        public decimal Quantity, Remaining, Price;
        public DateTime Time;
    }

    sealed record Trade(long Id, string Product, decimal Quantity, decimal Price, DateTime Time);
    sealed record Activity(DateTime Time, string Operator, string Product, char Side, decimal Quantity,
        decimal Price, string Operation, string OfferId, string MatchId);
    sealed record Message(long In, long Out, string Operator, string Subject, string FileName, DateTime Time,
        string Content, string Response);
    sealed record AuthRow(string User, DateTime Time, string System, string Action);
    sealed class Refusal(string code, string text) : Exception(text) { public string Code => code; }

    readonly Seed _seed;
    readonly Dictionary<string, Product> _products = [];
    readonly List<Offer> _offers = [];
    readonly List<Trade> _trades = [];
    readonly List<Activity> _activity = [];
    readonly List<Message> _messages = [];
    readonly List<AuthRow> _auth = [];
    readonly Dictionary<string, string> _payloads = [];     // RequestCode -> authorisation payload
    readonly Dictionary<string, Session> _sessions = [];
    readonly DateTime _lastLogin;
    long _nextOffer = 1001, _nextTrade = 1, _nextMessage = 5001, _nextRequest = 701;

    public Market(Seed seed, DateTime now)
    {
        _seed = seed;
        if (seed.Operators is not { Count: > 0 }) throw new InvalidDataException("seed: nessun operatore");
        _lastLogin = seed.LastLogin ?? now;
        foreach (var p in seed.Products ?? [])
            _products[p.Name] = new Product
            {
                Name = p.Name, Market = p.Name.Split('-')[0], ControlPrice = p.ControlPrice, Alpha = p.Alpha,
                Start = p.TradingStart ?? now.Date, End = p.TradingEnd ?? now.Date.AddDays(1).AddSeconds(-1),
                Days = DeliveryDays(p.Name),
            };
        foreach (var a in seed.Authorizations ?? [])
            _auth.Add(new AuthRow(seed.User, a.Time, a.System, a.Action));
        foreach (var s in seed.Offers ?? [])
        {
            if (!_products.ContainsKey(s.Product)) throw new InvalidDataException("seed: prodotto sconosciuto " + s.Product);
            var o = new Offer
            {
                Id = s.Id ?? _nextOffer, Operator = s.Operator, Product = s.Product, Side = char.ToUpperInvariant(s.Side[0]),
                Quantity = s.Quantity, Remaining = s.Quantity, Price = s.Price, Time = s.Time ?? now,
            };
            _nextOffer = Math.Max(_nextOffer, o.Id + 1);
            _offers.Add(o);
            Log(o, Inserted, o.Quantity, o.Price, o.Time, "");
        }
        foreach (var t in seed.Trades ?? [])
        {
            var id = _nextTrade++;
            _trades.Add(new Trade(id, t.Product, t.Quantity, t.Price, t.Time));
            if (t.Buyer is { } b) _activity.Add(new(t.Time, b, t.Product, 'A', t.Quantity, t.Price, Matched, "", id.ToString()));
            if (t.Seller is { } v) _activity.Add(new(t.Time, v, t.Product, 'V', t.Quantity, t.Price, Matched, "", id.ToString()));
        }
    }

    // Delivery days from the product code, as GuaranteeCalculator.DeliveryDays reads it.
    static List<DateTime> DeliveryDays(string name)
    {
        var d = Regex.Match(name, @"^(MGP|MI)-(\d{4}-\d{2}-\d{2})$");
        if (d.Success) return [DateTime.ParseExact(d.Groups[2].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture)];
        var w = Regex.Match(name, @"^(WE|WD)-(\d{4})-(\d{1,2})$");
        if (!w.Success) return [];
        var monday = ISOWeek.ToDateTime(int.Parse(w.Groups[2].Value), int.Parse(w.Groups[3].Value), DayOfWeek.Monday);
        return w.Groups[1].Value == "WE" ? [monday.AddDays(5), monday.AddDays(6)]
                                         : Enumerable.Range(0, 5).Select(i => monday.AddDays(i)).ToList();
    }

    void Log(Offer o, string operation, decimal qty, decimal price, DateTime time, string matchId) =>
        _activity.Add(new(time, o.Operator, o.Product, o.Side, qty, price, operation, o.Id.ToString(), matchId));

    // ---- sessions and the login page (CalderaSession.ParseLogin / SelectOperatorAsync) ----

    public Session GetSession(string? id, Action<string> setCookie)
    {
        lock (this)
        {
            if (id != null && _sessions.TryGetValue(id, out var s)) return s;
            id = Guid.NewGuid().ToString("N");
            _sessions[id] = s = new Session { Operator = _seed.DefaultOperator ?? _seed.Operators[0].Code };
            setCookie(id);
            return s;
        }
    }

    public bool Switch(Session s, string code)
    {
        lock (this)
        {
            if (_seed.Operators.All(o => o.Code != code)) return false;
            s.Operator = code;
            return true;
        }
    }

    public string LoginPage(Session s, string? note = null)
    {
        var sb = new StringBuilder("<html><head><title>CALDERA - Impostazioni</title></head><body>\n");
        sb.Append($"<div>Utente: <span class=\"userContent\">{E(_seed.User)}</span></div>\n");
        if (note != null) sb.Append($"<div class=\"error\">{E(note)}</div>\n");
        sb.Append("<form method=\"post\" action=\"OtherCardSelect.aspx\"><select name=\"en_OTHERCARD\">\n");
        lock (this)
            foreach (var o in _seed.Operators)
                sb.Append($"<option value='{E(o.Code)}'{(o.Code == s.Operator ? "selected=\"selected\"" : "")}>{E(o.Name)}</option>\n");
        return sb.Append("</select></form></body></html>\n").ToString();
    }

    // ---- grids (CalderaApi): rows of strings, from the state and the filter ----

    public List<string[]>? Grid(string name, Session s, IReadOnlyDictionary<string, string> f)
    {
        lock (this)
            return name switch
            {
                "Book" => Book(),
                "Matches" => Matches(f),
                "GasDays" => GasDays(),
                "Products" => Products(f),
                "WarrantyVectors" => Warranty(),
                "OpenOrders" => OpenOrders(s.Operator),
                "Activity" => ActivityRows(s.Operator, f),
                "Guarantee" => Guarantee(s.Operator),
                "Messages" => Messages(s.Operator, f),
                "AuthRows" => _auth.OrderByDescending(a => a.Time).Select(a => new[] { a.User, T(a.Time), a.System, a.Action }).ToList(),
                _ => null,
            };
    }

    // dd/MM/yyyy; Core formats filter dates in the current culture, so any date separator is taken.
    static DateTime? Date(IReadOnlyDictionary<string, string> f, string key) =>
        f.TryGetValue(key, out var v) && DateTime.TryParseExact(Regex.Replace(v.Trim(), @"\D", "/"), "dd/MM/yyyy",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    static bool InRange(DateTime t, IReadOnlyDictionary<string, string> f, string from, string to) =>
        t.Date >= (Date(f, from) ?? DateTime.MinValue) && t.Date <= (Date(f, to) ?? DateTime.MaxValue);

    // Book: product, bid qty, bid price, ask price, ask qty, last price, last qty, last time, market.
    List<string[]> Book() => _products.Values.OrderBy(p => p.Name).Select(p =>
    {
        var bids = _offers.Where(o => o.Product == p.Name && o.Side == 'A').ToList();
        var asks = _offers.Where(o => o.Product == p.Name && o.Side == 'V').ToList();
        decimal? bp = bids.Count > 0 ? bids.Max(o => o.Price) : null, ap = asks.Count > 0 ? asks.Min(o => o.Price) : null;
        decimal? bq = bp is null ? null : bids.Where(o => o.Price == bp).Sum(o => o.Remaining);
        decimal? aq = ap is null ? null : asks.Where(o => o.Price == ap).Sum(o => o.Remaining);
        var last = _trades.Where(t => t.Product == p.Name).MaxBy(t => (t.Time, t.Id));
        return new[] { p.Name, N(bq), N(bp), N(ap), N(aq), N(last?.Price), N(last?.Quantity), last is null ? "" : T(last.Time), p.Market };
    }).ToList();

    // Matches: product, quantity, price, time (MatchRow takes column 1 as Quantity, 2 as Price), id.
    List<string[]> Matches(IReadOnlyDictionary<string, string> f) => _trades
        .Where(t => InRange(t.Time, f, "TimeProtectionStart", "EndDate")).OrderBy(t => t.Time)
        .Select(t => new[] { t.Product, N(t.Quantity), N(t.Price), T(t.Time), t.Id.ToString() }).ToList();

    // Gas days: day, product, average price, quantity (from the trades), min and max SRG (seed).
    List<string[]> GasDays() => (_seed.GasDays ?? []).OrderBy(g => g.Day).Select(g =>
    {
        var d = g.Day.Date;
        var name = d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday
            ? $"WE-{ISOWeek.GetYear(d)}-{ISOWeek.GetWeekOfYear(d):00}" : $"MGP-{d:yyyy-MM-dd}";
        var ts = _trades.Where(t => t.Product == name).ToList();
        var q = ts.Sum(t => t.Quantity);
        string Or(decimal? v) => v is null ? "&nbsp;" : N(v);
        return new[] { Day(d), name, Or(q > 0 ? Math.Round(ts.Sum(t => t.Price * t.Quantity) / q, 3) : null),
                       Or(q > 0 ? q : null), Or(g.MinSrg), Or(g.MaxSrg) };
    }).ToList();

    // Products trading on MarketDate: id, name, trading start/end, delivery start/end, market, area, days, control price.
    List<string[]> Products(IReadOnlyDictionary<string, string> f)
    {
        var day = Date(f, "MarketDate");
        return _products.Values.Where(p => day is not { } d || (p.Start < d.AddDays(1) && p.End >= d)).OrderBy(p => p.Name)
            .Select((p, i) => new[] { (i + 1).ToString(), p.Name, T(p.Start), T(p.End),
                p.Days.Count > 0 ? Day(p.Days[0]) : "", p.Days.Count > 0 ? Day(p.Days[^1]) : "",
                p.Market, "GAS", Math.Max(1, p.Days.Count).ToString(), N(p.ControlPrice) }).ToList();
    }

    // Warranty vectors per delivery day: 'R' the control price, 'I' the alpha (as LiveData uses them).
    List<string[]> Warranty() => _products.Values.Where(p => p.ControlPrice is not null)
        .SelectMany(p => p.Days.SelectMany(d => new[]
        {
            new[] { "", Day(d), p.Name, "R", N(p.ControlPrice) },
            new[] { "", Day(d), p.Name, "I", N(p.Alpha) },
        }))
        .Select((r, i) => { r[0] = (i + 1).ToString(); return r; }).ToList();

    // Open orders (OpenOrder): 1 id, 2 product, 4 remaining, 6 type, 7 price, 9 time, 13 status, 14 expiry.
    List<string[]> OpenOrders(string op) => _offers.Where(o => o.Operator == op).OrderBy(o => o.Time)
        .Select((o, i) =>
        {
            var p = _products[o.Product];
            return new[] { (i + 1).ToString(), o.Id.ToString(), o.Product, p.Market, N(o.Remaining), N(o.Quantity),
                o.Side == 'A' ? Buy : Sell, N(o.Price), A(o.Remaining * p.Hours * o.Price), T(o.Time),
                _seed.User, o.Operator, "Limite", o.Remaining < o.Quantity ? "Parzialmente abbinata" : "Attiva", T(p.End) };
        }).ToList();

    // Activity (ActivityRow): 2 product, 3 qty, 4 type, 5 price, 6 value, 9 status, 10 time, 12 OTC player,
    // 13 mode, 14 user, 15 volumes, 16 operation, 17 offer id, 18 match id, 19 code, 20-23 notes/action, 24 auction.
    List<string[]> ActivityRows(string op, IReadOnlyDictionary<string, string> f) => _activity
        .Where(a => a.Operator == op && InRange(a.Time, f, "StartDate", "EndDate")).OrderBy(a => a.Time)
        .Select((a, i) =>
        {
            var hours = _products.TryGetValue(a.Product, out var p) ? p.Hours : 24m;
            return new[] { (i + 1).ToString(), "GAS", a.Product, N(a.Quantity), a.Side == 'A' ? Buy : Sell, N(a.Price),
                A(a.Quantity * hours * a.Price), p?.Days.Count > 0 ? Day(p.Days[0]) : "", p?.Days.Count > 0 ? Day(p.Days[^1]) : "",
                "Accettata", T(a.Time), "", "&nbsp;", "Limite", _seed.User, N(a.Quantity * hours), a.Operation, a.OfferId, a.MatchId,
                a.Operator, "", "", "", a.Operation.ToUpperInvariant(), "No" };
        }).ToList();

    // Guarantee: key/value rows; the need follows GuaranteeCalculator's rule on the open orders.
    List<string[]> Guarantee(string op)
    {
        decimal limit = _seed.Operators.First(o => o.Code == op).Guarantee;
        decimal needed = Math.Round(_offers.Where(o => o.Operator == op).Sum(o =>
        {
            var p = _products[o.Product];
            var b = p.ControlPrice is > 0 ? p.ControlPrice.Value : o.Price;
            var q = o.Remaining * p.Hours;
            return o.Side == 'A' ? q * Math.Max(o.Price, b) : q * (p.Alpha * b + Math.Max(0m, b - o.Price));
        }), 2);
        return [["BookCompaniesTotalGuaranteeNeededAmount", A(needed)], ["BookCompaniesTotalSurplusAmount", A(limit - needed)],
                ["BookCompaniesTotalGuaranteeLimitAmount", A(limit)]];
    }

    // Messages (CalderaMessage): 0 and 1 links with msdID (in, out), 3 subject, 8 file name, 9 time.
    List<string[]> Messages(string op, IReadOnlyDictionary<string, string> f) => _messages
        .Where(m => m.Operator == op && InRange(m.Time, f, "StartModificationDateTime", "EndModificationDateTime"))
        .OrderByDescending(m => m.In)
        .Select(m => new[] { $"<a href=\"Response.aspx?msdID={m.In}\">{m.In}</a>", $"<a href=\"Response.aspx?msdID={m.Out}&amp;Search=0\">{m.Out}</a>",
            "IN", m.Subject, m.Operator, m.Response.Contains("ResponseMessageStatus=\"0\"") ? "OK" : "KO", "", "", m.FileName, T(m.Time) }).ToList();

    public string? MessageText(string msdId)
    {
        lock (this)
            return _messages.FirstOrDefault(m => m.Out.ToString() == msdId)?.Response
                ?? _messages.FirstOrDefault(m => m.In.ToString() == msdId)?.Content;
    }

    // ---- the authorisation pages (AuthorizationService) ----

    public string LastLoginPage() =>
        $"<html><body><span id=\"lblUltimoAccesso\">Ultimo accesso: {Day(_lastLogin)} ({_lastLogin.ToString("HH:mm", CultureInfo.InvariantCulture)})</span></body></html>\n";

    public string NewRequestPage(Session s, IReadOnlyDictionary<string, string> form, DateTime now)
    {
        if (form.GetValueOrDefault("System") != AuthSystem)
            return "<html><body><div class=\"error\">Sistema non valido</div></body></html>\n";
        string code;
        lock (this)
        {
            code = (_nextRequest++).ToString();
            _payloads[code] = new XElement("AuthorizationRequest", new XAttribute("RequestCode", code),
                new XAttribute("System", AuthSystem), new XAttribute("User", _seed.User), new XAttribute("Operator", s.Operator),
                new XAttribute("ShortTerm", form.GetValueOrDefault("ShortTerm") ?? ""), new XAttribute("Created", T(now)))
                .ToString(SaveOptions.DisableFormatting);
        }
        var state = Convert.ToBase64String(Encoding.UTF8.GetBytes("req:" + code));
        return $"<html><body><form method=\"post\" action=\"../Upload.aspx\">\n<input name=\"__VIEWSTATE\" type=\"hidden\" value=\"{state}\" />\n" +
               $"<input name=\"RequestCode\" type=\"hidden\" value=\"{code}\" />\n<input name=\"System\" type=\"hidden\" value=\"{AuthSystem}\" />\n</form></body></html>\n";
    }

    public string? Payload(string code)
    {
        lock (this) return _payloads.GetValueOrDefault(code);
    }

    // ---- uploads (CalderaApi.UploadSignedAsync, CalderaXml): verify, process, answer ----

    public (bool Ok, string Outcome, long Id) Upload(Session s, string fileName, byte[] p7m,
        IReadOnlyDictionary<string, string> fields, DateTime now)
    {
        string text;
        try
        {
            var cms = new SignedCms();
            cms.Decode(p7m);
            cms.CheckSignature(true);
            text = Encoding.UTF8.GetString(cms.ContentInfo.Content).TrimStart('\uFEFF');
        }
        catch (CryptographicException e) { return (false, "negativo - firma non valida: " + e.Message, 0); }
        lock (this)
        {
            long id = _nextMessage;
            _nextMessage += 2;
            string subject = "Messaggio", response;
            try
            {
                var root = XElement.Parse(text);
                subject = root.Name.LocalName == "AuthorizationRequest" ? "Autorizzazione" : (string?)root.Attribute("Type") switch
                {
                    "OFF" when root.Element("Offer")?.Attribute("OfferId") != null => "Modifica offerta",
                    "OFF" => "Offerta",
                    "REV" => "Revoca",
                    _ => subject,
                };
                response = new XElement("CalderaResponse", new XAttribute("MessageId", id), new XAttribute("ResponseMessageStatus", "0"),
                    new XAttribute("RefId", Process(s, root, fields, now)), new XElement("Reason", "OK"),
                    new XElement("ReasonText", subject + " accettata")).ToString();
            }
            catch (Exception e) when (e is Refusal or System.Xml.XmlException)
            {
                response = new XElement("CalderaResponse", new XAttribute("MessageId", id), new XAttribute("ResponseMessageStatus", "1"),
                    new XElement("Error", new XAttribute("Code", (e as Refusal)?.Code ?? "XML01"), new XAttribute("Description", e.Message))).ToString();
            }
            _messages.Add(new Message(id, id + 1, s.Operator, subject, fileName, now, text, response));
            return (true, "positivo", id);
        }
    }

    string Process(Session s, XElement root, IReadOnlyDictionary<string, string> fields, DateTime now)
    {
        if (root.Name.LocalName == "AuthorizationRequest")
        {
            var code = (string?)root.Attribute("RequestCode") ?? "";
            if (_payloads.GetValueOrDefault(code) != root.ToString(SaveOptions.DisableFormatting) || fields.GetValueOrDefault("RequestCode") != code)
                throw new Refusal("AU100", "Richiesta di autorizzazione " + code + " sconosciuta o alterata");
            _payloads.Remove(code);
            _auth.Add(new AuthRow(_seed.User, now, AuthSystem, AuthAction));
            return code;
        }
        if (root.Name.LocalName != "CalderaMessage") throw new Refusal("XML02", "Documento non riconosciuto: " + root.Name.LocalName);
        var op = (string?)root.Attribute("Operator") ?? "";
        if (op != s.Operator)
            throw new Refusal("OF120", $"L'operatore del messaggio ({op}) non è quello della sessione ({s.Operator})");
        if (_seed.RequireAuthorization && !_auth.Any(a => a.System == AuthSystem && a.Action == AuthAction && a.Time >= _lastLogin))
            throw new Refusal("OF200", "Utente non autorizzato dopo l'ultimo accesso: inviare l'autorizzazione");
        switch ((string?)root.Attribute("Type"))
        {
            case "OFF":
                return PlaceOffer(s, root.Element("Offer") ?? throw new Refusal("XML03", "Elemento Offer mancante"), now);
            case "REV":
                var rid = (string?)root.Element("Revocation")?.Attribute("OfferId") ?? "";
                var r = _offers.FirstOrDefault(o => o.Id.ToString() == rid && o.Operator == op)
                    ?? throw new Refusal("OF130", $"Offerta {rid} non presente tra le offerte aperte di {op}");
                _offers.Remove(r);
                Log(r, Revoked, r.Remaining, r.Price, now, "");
                return rid;
            default:
                throw new Refusal("XML04", "Tipo di messaggio sconosciuto: " + (string?)root.Attribute("Type"));
        }
    }

    string PlaceOffer(Session s, XElement e, DateTime now)
    {
        var name = (string?)e.Attribute("Product") ?? "";
        if (!_products.TryGetValue(name, out var p)) throw new Refusal("OF100", "Prodotto sconosciuto: " + name);
        if (now < p.Start || now > p.End)
            throw new Refusal("OF110", $"Prodotto {name} non negoziabile ora (negoziazione dal {T(p.Start)} al {T(p.End)})");
        var type = (string?)e.Attribute("Type");
        if (type is not ("A" or "V")
            || !decimal.TryParse((string?)e.Attribute("Quantity"), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty <= 0
            || !decimal.TryParse((string?)e.Attribute("Price"), NumberStyles.Number | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var price))
            throw new Refusal("OF140", "Tipo, quantità o prezzo non validi");
        Offer o;
        if ((string?)e.Attribute("OfferId") is { } id)
        {
            o = _offers.FirstOrDefault(x => x.Id.ToString() == id && x.Operator == s.Operator)
                ?? throw new Refusal("OF130", $"Offerta {id} non presente tra le offerte aperte di {s.Operator}");
            if (o.Product != name || o.Side != type[0])
                throw new Refusal("OF131", $"La modifica dell'offerta {id} non può cambiarne prodotto o tipo");
            (o.Quantity, o.Remaining, o.Price, o.Time) = (qty, qty, price, now);
            Log(o, Modified, qty, price, now, "");
        }
        else
        {
            o = new Offer { Id = _nextOffer++, Operator = s.Operator, Product = name, Side = type[0], Quantity = qty, Remaining = qty, Price = price, Time = now };
            _offers.Add(o);
            Log(o, Inserted, qty, price, now, "");
        }
        // Against the other operators' resting offers, best price first, then time; at the resting price.
        foreach (var r in _offers.Where(x => x.Product == name && x.Side != o.Side && x.Operator != o.Operator
                     && (o.Side == 'A' ? x.Price <= o.Price : x.Price >= o.Price))
                 .OrderBy(x => o.Side == 'A' ? x.Price : -x.Price).ThenBy(x => x.Time).ToList())
        {
            if (o.Remaining <= 0) break;
            var q = Math.Min(o.Remaining, r.Remaining);
            var t = new Trade(_nextTrade++, name, q, r.Price, now);
            _trades.Add(t);
            o.Remaining -= q;
            r.Remaining -= q;
            Log(r, Matched, q, r.Price, now, t.Id.ToString());
            Log(o, Matched, q, r.Price, now, t.Id.ToString());
        }
        _offers.RemoveAll(x => x.Remaining <= 0);
        return o.Id.ToString();
    }
}
