/*
 * Checks a hosted JSON manifest for a newer release, downloads the installer it names, and rejects
 * that file unless its size, SHA-256 and Windows Authenticode signature all check out. CheckAsync
 * validates the manifest and returns an UpdateInfo only when its version is above the running
 * entry assembly's; that UpdateInfo then drives DownloadAndVerifyAsync. The download streams to a
 * fixed temp folder, is hashed, then goes to VerifySignature, which calls WinVerifyTrust through
 * P/Invoke before inspecting the signing certificate. Any failed check deletes the file and
 * throws, so a returned path has passed every check.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DaldaRia.Core.Updates;

public static class UpdateService
{
    public static readonly string LatestUrl =
        "https://updates.example/daldaria/latest.json";
    /// <summary>
    /// Only download URLs starting with this prefix are accepted; both public entry points check
    /// it, so an UpdateInfo built by other code is held to the same rule.
    /// </summary>
    private static readonly string AssetPrefix =
        "https://updates.example/daldaria/releases/";
    private static readonly string ExpectedSignerName =
        "Sample Publisher Ltd";

    /// <summary>
    /// Native entry point: takes an action GUID and a pointer to a native WinTrustData and returns
    /// 0 when the file is trusted, otherwise an error code.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)]
        Guid action, nint data);
    private static readonly Guid ActionGeneric =
        new("00aac56b-cd44-11d0-8cc2-00c04fc295ee");

    /// <summary>
    /// Field order and widths must match the native structures, because they are copied byte for
    /// byte into unmanaged memory.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size; public string FilePath; public nint FileHandle; public nint KnownSubject;
    }
    private struct WinTrustData
    {
        public uint Size; public nint PolicyCallbackData; public nint SipClientData;
        public uint UiChoice; public uint RevocationChecks; public uint UnionChoice;
        public nint FileInfo; public uint StateAction; public nint StateData;
        public nint UrlReference; public uint ProviderFlags; public uint UiContext;
        public nint SignatureSettings;
    }

    public static System.Version CurrentVersion()
    {
        var v = Assembly.GetEntryAssembly()?.GetName().Version ?? new System.Version(0, 0, 0);
        return new System.Version(v.Major, v.Minor, Math.Max(v.Build, 0));
    }

    public static async Task<UpdateInfo?> CheckAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        using var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.CacheControl = System.Net.Http.Headers.CacheControlHeaderValue.Parse("no-cache");
        // The no-cache header and the changing query string keep intermediate caches from
        // returning an older manifest.
        var json = await http.GetStringAsync(LatestUrl + "?t=" + DateTime.UtcNow.Ticks, ct);
        // A JSON null literal deserializes to null and is rejected here.
        var info = JsonSerializer.Deserialize<UpdateInfo>(json)
                   ?? throw new InvalidDataException("latest.json was empty.");
        if (!Version.TryParse(info.Version, out var remote))
            throw new InvalidDataException($"Unparseable version '{info.Version}'.");
        // Defence in depth: never follow a download URL off the release host.
        if (!info.Url.StartsWith(AssetPrefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Manifest URL is not on the expected release host.");
        // Strictly greater only, so a remote 1.4.0 against a current 1.4.0 yields null.
        return remote > CurrentVersion() ? info : null;
    }

    /// <summary>
    /// Downloads the installer into a temporary directory, verifies the size and
    /// SHA-256 from the manifest and the Authenticode signature + certificate name.
    /// Returns the local path of the verified file, or throws.
    /// </summary>
    public static async Task<string> DownloadAndVerifyAsync(
        UpdateInfo info, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        if (!info.Url.StartsWith(AssetPrefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Manifest URL is not on the expected release host.");

        var dir = Path.Combine(Path.GetTempPath(), "daldaria-update");
        Directory.CreateDirectory(dir);
        // Names the file after the URL's last path segment, e.g. .../releases/setup.exe becomes
        // setup.exe; File.Create below overwrites an earlier copy.
        var dest = Path.Combine(dir, Path.GetFileName(new Uri(info.Url).LocalPath));

        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
        {
            // ResponseHeadersRead streams the body instead of buffering the whole installer in
            // memory.
            using var resp = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(dest);
            var buf = new byte[81920];
            long read = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                read += n;
                // Progress is reported only when the manifest gives a size, e.g. 40960 of 163840
                // bytes reports 25.
                if (info.Size > 0) progress?.Report((int)(read * 100 / info.Size));
            }
        }

        var actual = new FileInfo(dest).Length;
        // A size of zero or less skips this check, leaving the hash and signature as the guards.
        if (info.Size > 0 && actual != info.Size)
            Fail(dest, $"Downloaded {actual} bytes, expected {info.Size}");

        string hash;
        await using (var fs = File.OpenRead(dest))
        {
            // ToHexString produces uppercase hex, hence the case-insensitive comparison below.
            hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct));
        }
        if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            Fail(dest, "SHA-256 mismatch.");

        var problem = VerifySignature(dest);
        if (problem is not null) Fail(dest, problem);

        return dest;
    }

    /// <summary>
    /// Always throws, so code after a Fail call runs only when the check passed; an IOException on
    /// delete is swallowed so the rejection reason still surfaces.
    /// </summary>
    private static void Fail(string path, string reason)
    {
        try { File.Delete(path); } catch (IOException) { }
        throw new InvalidDataException("The downloaded update was rejected and deleted: " + reason + ").");
    }

    /// <summary>Returns null when trusted, otherwise a human-readable reason.
    /// The Authenticode signature must verify via WinVerifyTrust, and the
    /// signing certificate must carry the expected signer name and issuer.</summary>
    public static string? VerifySignature(string file)
    {
        var trust = WinVerifyTrust(file);
        if (trust != 0)
            return $"Signature did not verify as trusted via WinVerifyTrust (0x{trust:X8}).";

        // The certificate comes from the file's embedded signature; its simple name must equal
        // ExpectedSignerName exactly, and its issuer must contain the expected text.
        using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
        var name = cert.GetNameInfo(X509NameType.SimpleName, false);
        if (!string.Equals(name, ExpectedSignerName, StringComparison.Ordinal))
            return $"Signer '{name}' is not the expected '{ExpectedSignerName}'.";
        if (!cert.Issuer.Contains("DigiCert", StringComparison.Ordinal))
            return $"Signer issuer '{cert.Issuer}' is not DigiCert.";
        return null;
    }

    private static int WinVerifyTrust(string file)
    {
        // Marshalling FilePath creates a native string copy, which DestroyStructure releases in
        // the finally block.
        var fileInfo = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = file };
        var fileMem = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        var dataMem = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileMem, false);
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,           // WTD_UI_NONE
                UnionChoice = 1,        // WTD_CHOICE_FILE
                FileInfo = fileMem,
                StateAction = 1,        // WTD_STATEACTION_VERIFY
            };
            Marshal.StructureToPtr(data, dataMem, false);
            // Verification runs with no UI; its result is what the method returns.
            var result = WinVerifyTrust(0, ActionGeneric, dataMem);
            // Reads back the StateData the verify call filled in so that the close call can
            // release it.
            data = Marshal.PtrToStructure<WinTrustData>(dataMem);
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            // Passing true frees the previous native contents before the updated structure
            // overwrites them.
            Marshal.StructureToPtr(data, dataMem, true);
            WinVerifyTrust(0, ActionGeneric, dataMem);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(dataMem);
            Marshal.DestroyStructure<WinTrustFileInfo>(fileMem);   // the native copy of FilePath
            Marshal.FreeHGlobal(fileMem);
        }
    }
}
