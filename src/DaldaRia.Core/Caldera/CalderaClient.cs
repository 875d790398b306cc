using DaldaRia.Core.Config;
using DaldaRia.Core.SmartCard;

namespace DaldaRia.Core.Caldera;

/// <summary>
/// One connection ↔ one card ↔ potentially several operators. The client logs in
/// once and hands out sessions bound to the operators the card grants access to.
/// </summary>
public sealed class CalderaClient : IDisposable
{
    private readonly CalderaConnection _connection;
    /// <summary>
    /// True only for clients made by ConnectAsync; only those dispose the connection.
    /// </summary>
    private readonly bool _ownsConnection;
    private readonly Dictionary<string, CalderaSession> _sessions = [];
    /// <summary>
    /// Serializes SessionForAsync so two callers never create or cache a session for the same code
    /// at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The card-level connection this client is bound to.</summary>
    public CalderaConnection Connection => _connection;

    /// <summary>The card-level session created at login.</summary>
    public CalderaSession Main { get; }

    public LoginInfo Login { get; private set; }

    /// <summary>The code/name pairs the card grants access to.</summary>
    public IReadOnlyList<Operator> Operators => Login.Operators;

    private CalderaClient(CalderaConnection connection, bool ownsConnection, CalderaSession main, LoginInfo login)
    {
        _connection = connection;
        _ownsConnection = ownsConnection;
        Main = main;
        Login = login;
    }

    /// <summary>Opens the connection (the card PIN is unlocked here) and logs in.
    /// The connection is disposed if the login fails.</summary>
    public static async Task<CalderaClient> ConnectAsync(AppConfig cfg, CancellationToken ct = default)
    {
        var conn = CalderaConnection.Open(cfg);
        try
        {
            return await FromConnectionAsync(conn, ownsConnection: true, ct);
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    }

    /// <summary>Logs in on a new session of an already open connection and
    /// remembers the operators the card grants access to.</summary>
    public static async Task<CalderaClient> FromConnectionAsync(CalderaConnection conn, bool ownsConnection = false,
                                                             CancellationToken ct = default)
    {
        var main = conn.NewSession();
        try
        {
            var login = await main.LoginAsync(ct);
            // Done before the client is returned, so a failed login records nothing.
            CompanyFolders.Remember(login.Operators);
            return new CalderaClient(conn, ownsConnection, main, login);
        }
        catch
        {
            main.Dispose();
            throw;
        }
    }

    /// <summary>The operator with the given code; throws if the card has no access to it.</summary>
    public Operator Operator(string code) =>
        Operators.FirstOrDefault(c => c.Code == code) ?? throw new CalderaException($"Без доступ до оператор {code}");

    /// <summary>Returns a session bound to the given operator code, creating one
    /// (its own HTTP cookies) on first use.</summary>
    public async Task<CalderaSession> SessionForAsync(string code, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);    // sessions are created one at a time
        try
        {
            if (_sessions.TryGetValue(code, out var s))
            {
                // Re-select the operator silently; if that fails the cached
                // session is dropped and a fresh one is created.
                try { await s.SelectOperatorAsync(code, force: true, ct); return s; }
                catch (CalderaException) { s.Dispose(); _sessions.Remove(code); }
            }

            // A cached session that failed reselection, or a missing one, is replaced by a freshly
            // logged-in session.
            var fresh = _connection.NewSession();
            try
            {
                await fresh.LoginAsync(ct);
                // With force false, no switch is posted when the login page already shows this
                // operator selected.
                await fresh.SelectOperatorAsync(code, force: false, ct);
            }
            catch
            {
                fresh.Dispose();
                throw;
            }
            // Cached only after both login and selection succeed, so the cache never holds a
            // half-ready session.
            _sessions[code] = fresh;
            return fresh;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Always a brand new session for the given operator code.</summary>
    public async Task<CalderaSession> NewOperatorSessionAsync(string code, CancellationToken ct = default)
    {
        // Not cached; the caller owns the session and must dispose it.
        var s = _connection.NewSession();
        try
        {
            await s.LoginAsync(ct);
            await s.SelectOperatorAsync(code, force: false, ct);
        }
        catch
        {
            s.Dispose();
            throw;
        }
        return s;
    }

    /// <summary>Control prices and alphas (the warranty vectors) read on a new session of the given
    /// connection, so the reading does not queue behind the sessions in use.</summary>
    public async Task<(Dictionary<string, decimal> ControlPrices, Dictionary<string, decimal> Alphas)> GetControlsViaSignerAsync(
        CalderaConnection connection, CancellationToken ct = default)
    {
        // Disposed once the vectors are read; Main and the cached sessions are left as they are.
        using var s = connection.NewSession();
        await s.LoginAsync(ct);
        return await CalderaApi.GetWarrantyVectorsAsync(s, ct);
    }

    public void Dispose()
    {
        // Cached sessions first, then Main; the connection is disposed only when this client owns
        // it.
        foreach (var s in _sessions.Values) s.Dispose();
        _sessions.Clear();
        Main.Dispose();
        if (_ownsConnection) _connection.Dispose();
    }
}
