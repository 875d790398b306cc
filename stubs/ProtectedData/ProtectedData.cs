// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI, CryptProtectData /
// CryptUnprotectData) on non-Windows builds.
// CurrentUser: AES-256-GCM under a random key kept per user in
// $XDG_CONFIG_HOME (or ~/.config)/DaldaRia.ProtectedData/user.key, created on first use with mode 600
// in a folder with mode 700. LocalMachine: a key derived (HKDF) from /etc/machine-id, which every
// local user can read, as DPAPI's machine scope lets every local user decrypt.
// The optional entropy and the scope are authenticated with the data: other entropy, another
// user's key or altered bytes make Unprotect throw CryptographicException.
using System.Text;

namespace System.Security.Cryptography;

public static class ProtectedData
{
    // blob: version (1) | scope (1) | nonce (12) | tag (16) | ciphertext
    const byte Version = 1;
    const int HeaderSize = 2, NonceSize = 12, TagSize = 16, KeySize = 32;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var key = Key(scope);
        var blob = new byte[HeaderSize + NonceSize + TagSize + userData.Length];
        blob[0] = Version;
        blob[1] = (byte)scope;
        var nonce = blob.AsSpan(HeaderSize, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(key, TagSize);
        gcm.Encrypt(nonce, userData, blob.AsSpan(HeaderSize + NonceSize + TagSize),
            blob.AsSpan(HeaderSize + NonceSize, TagSize), Aad(blob[0], blob[1], optionalEntropy));
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < HeaderSize + NonceSize + TagSize || encryptedData[0] != Version)
            throw new CryptographicException("The data is not a protected blob.");
        if (encryptedData[1] != (byte)scope)
            throw new CryptographicException("The data was protected with another scope.");
        var key = Key(scope);
        var plain = new byte[encryptedData.Length - HeaderSize - NonceSize - TagSize];
        using var gcm = new AesGcm(key, TagSize);
        // AuthenticationTagMismatchException is a CryptographicException.
        gcm.Decrypt(encryptedData.AsSpan(HeaderSize, NonceSize),
            encryptedData.AsSpan(HeaderSize + NonceSize + TagSize),
            encryptedData.AsSpan(HeaderSize + NonceSize, TagSize), plain,
            Aad(encryptedData[0], encryptedData[1], optionalEntropy));
        return plain;
    }

    static byte[] Aad(byte version, byte scope, byte[]? entropy) =>
        [.. "DaldaRia.ProtectedData"u8, version, scope, .. entropy ?? []];

    static byte[] Key(DataProtectionScope scope) => scope switch
    {
        DataProtectionScope.CurrentUser => UserKey(),
        DataProtectionScope.LocalMachine => MachineKey(),
        _ => throw new ArgumentOutOfRangeException(nameof(scope)),
    };

    static string UserKeyFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "DaldaRia.ProtectedData", "user.key");

    static byte[] UserKey()
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("On Windows DaldaRia uses DPAPI, the real ProtectedData package.");
        var file = UserKeyFile;
        if (!File.Exists(file))
        {
            var dir = Path.GetDirectoryName(file)!;
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var tmp = Path.Combine(dir, $".user.key.{Environment.ProcessId}.{Guid.NewGuid():N}");
            using (var fs = new FileStream(tmp, new FileStreamOptions
                   {
                       Mode = FileMode.CreateNew, Access = FileAccess.Write,
                       UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                   }))
                fs.Write(RandomNumberGenerator.GetBytes(KeySize));
            try { File.Move(tmp, file, overwrite: false); }
            catch (IOException) when (File.Exists(file)) { File.Delete(tmp); } // another process made it first
        }
        var key = File.ReadAllBytes(file);
        if (key.Length != KeySize)
            throw new CryptographicException($"The protection key {file} is damaged.");
        return key;
    }

    static byte[] MachineKey()
    {
        var idFile = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.FirstOrDefault(File.Exists)
                     ?? throw new CryptographicException("No machine id (/etc/machine-id) for the machine scope.");
        var id = File.ReadAllText(idFile).Trim();
        if (id.Length == 0)
            throw new CryptographicException($"{idFile} is empty.");
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.ASCII.GetBytes(id), KeySize,
            info: "DaldaRia.ProtectedData LocalMachine"u8.ToArray());
    }
}
