using System.Diagnostics;

namespace DaldaRia.Tests;

/// <summary>The programs the tests start from their output folder: CalderaAgent, the card
/// stand-in's InsertCard and the CALDERA stand-in. Each run gets its data root (DALDARIA_HOME)
/// and, for the card and its certificate store, its HOME.</summary>
internal static class Harness
{
    public static (int Code, string Output) Agent(string home, params string[] args) =>
        Run("CalderaAgent.dll", home, null, args);

    public static (int Code, string Output) AgentWithCard(string home, string cardHome, params string[] args) =>
        Run("CalderaAgent.dll", home, cardHome, args);

    /// <summary>A new card with its PIN, its certificates in cardHome's store and its thumbprints
    /// and protected PIN in home's config.json, as the card middleware and the settings window do.</summary>
    public static void InsertCard(string home, string cardHome, params string[] args)
    {
        // With no arguments the card gets PIN 24680.
        var (code, output) = Run("InsertCard.dll", home, cardHome, args.Length > 0 ? args : ["24680"]);
        Assert.True(code == 0, "InsertCard: " + output);
    }

    public static (int Code, string Output) Run(string dll, string home, string? cardHome, params string[] args)
    {
        using var p = Process.Start(Start(dll, home, cardHome, args))!;
        // Closing stdin gives the child an immediate end of input instead of a wait.
        p.StandardInput.Close();
        // Both streams are read at once so neither pipe fills and blocks the child.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120_000))
        {
            // true kills the whole process tree.
            p.Kill(true);
            Assert.Fail(dll + " " + string.Join(' ', args) + ": still running after 120 s");
        }
        // Pipes can stay open after exit while a descendant still holds them, so the wait is
        // bounded.
        Assert.True(Task.WaitAll([output, error], 30_000), dll + ": output still open after exit");
        // Output and error are joined, so a message is found whichever stream it went to.
        return (p.ExitCode, output.Result + error.Result);
    }

    public static ProcessStartInfo Start(string dll, string home, string? cardHome, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            UseShellExecute = false, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["DALDARIA_HOME"] = home;
        psi.Environment["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;   // the PKCS#11 module of the card stand-in
        if (cardHome is not null)
        {
            psi.Environment["HOME"] = cardHome;
            // Removed so nothing resolves against the runner's own config folder instead of the
            // card HOME.
            psi.Environment.Remove("XDG_CONFIG_HOME");
        }
        return psi;
    }
}

/// <summary>The CALDERA stand-in on a free 127.0.0.1 port, seeded with the test's own JSON.</summary>
internal sealed class CalderaStandIn : IDisposable
{
    private readonly Process _process;
    public string BaseUrl { get; }

    public CalderaStandIn(string seedJson)
    {
        var seed = Path.Combine(TestHome.NewFolder(), "seed.json");
        File.WriteAllText(seed, seedJson);
        // Port 0 lets the server pick a free port. Its first stdout line carries the URL.
        _process = Process.Start(Harness.Start("CalderaServer.dll", TestHome.NewFolder(), null, "--port", "0", "--seed", seed))!;
        _process.StandardInput.Close();
        var first = _process.StandardOutput.ReadLineAsync();
        // A null first line means the server ended without printing anything.
        if (!first.Wait(60_000) || first.Result is null)
        {
            _process.Kill(true);   // stderr is read only once it has ended
            Assert.Fail("CALDERA stand-in did not start: " + _process.StandardError.ReadToEnd());
        }
        // The URL runs from the first "http" to the end of that line.
        BaseUrl = first.Result![(first.Result!.IndexOf("http", StringComparison.Ordinal))..].Trim();
        // Both streams keep being drained so the server never blocks on a full pipe.
        _ = _process.StandardOutput.ReadToEndAsync();
        _ = _process.StandardError.ReadToEndAsync();
    }

    /// <summary>config.json of a data root pointing at this stand-in (the card's keys are added by InsertCard).</summary>
    public void Configure(string home, string extraJson = "") =>
        File.WriteAllText(Path.Combine(home, "config.json"), $$"""{"base_url":"{{BaseUrl}}"{{extraJson}}}""");

    public void Dispose()
    {
        // An InvalidOperationException from Kill is ignored so the Process is still disposed.
        try { _process.Kill(true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
