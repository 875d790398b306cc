using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DaldaRia.Tests;

/// <summary>The data root of this test process: AppPaths reads DALDARIA_HOME once, so it is
/// set before any test touches Core. Tests that need a root of their own start the agent.
/// HOME (the card stand-in, the certificate store, the protection key) is the process's own too:
/// set for .NET and for the native stand-ins, which read it from the C environment.</summary>
internal static class TestHome
{
    /// <summary>
    /// The process id keeps concurrent test runs apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "daldaria-tests-" + Environment.ProcessId);
    public static readonly string Home = Path.Combine(Root, "home");

    /// <summary>
    /// Runs when the test assembly loads, before any test can reach AppPaths.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("DALDARIA_HOME", Root);
        Environment.SetEnvironmentVariable("HOME", Home);
        // Cleared so that per-user folders come from HOME alone.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // On Unix, .NET keeps its own copy of the environment, so native code sees HOME only
        // through setenv.
        if (!OperatingSystem.IsWindows())
        {
            SetEnv("HOME", Home, 1);
            UnsetEnv("XDG_CONFIG_HOME");
        }
    }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int UnsetEnv(string name);

    /// <summary>A new empty folder under the system's temporary folder.</summary>
    public static string NewFolder()
    {
        // Twelve hex digits of a new GUID keep names apart. The folder is not under Root.
        var dir = Path.Combine(Path.GetTempPath(), "daldaria-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
