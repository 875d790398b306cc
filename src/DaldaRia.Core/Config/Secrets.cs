/*
 * Encrypts strings with Windows DPAPI for the current user and stores the result as Base64. Each
 * pair of methods uses its own entropy bytes, and DPAPI decrypts only with the same entropy, so a
 * value protected by one pair won't open with the other. Unprotect returns null for blank,
 * malformed or undecryptable input, and RequirePin turns that null into an error.
 */
using System.Security.Cryptography;
using System.Text;

namespace DaldaRia.Core.Config;

/// <summary>
/// Protezione dei segreti tramite DPAPI per utente.
/// </summary>
public static class Secrets
{
    /// <summary>
    /// Changing these bytes makes every stored secret decrypt to null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DaldaRia.Secrets");

    public static string? Protect(string plain) => Protect(plain, Entropy);
    public static string? Unprotect(string? b64) => Unprotect(b64, Entropy);

    // Stessa semantica DPAPI ma con un'entropia distinta.
    internal static string? ProtectWithFallbackEntropy(string plain) => Protect(plain, FallbackEntropy);
    internal static string? UnprotectWithFallbackEntropy(string? b64) => Unprotect(b64, FallbackEntropy);

    private static readonly byte[] FallbackEntropy = Encoding.UTF8.GetBytes("DaldaRia.Secrets.Fallback");

    private static string? Protect(string plain, byte[]? entropy)
    {
        // Unlike Unprotect, failures here are not caught and reach the caller.
        return Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plain), entropy, DataProtectionScope.CurrentUser));
    }

    private static string? Unprotect(string? b64, byte[]? entropy)
    {
        if (string.IsNullOrWhiteSpace(b64))
            return null;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(b64), entropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // dato non valido o non decifrabile (cambio utente/macchina)
            return null;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException naming the Windows user when the PIN is missing or can't be
    /// decrypted, for example after switching to another user.
    /// </summary>
    public static string RequirePin(AppConfig cfg)
    {
        return Unprotect(cfg.PinProtected)
               ?? throw new InvalidOperationException("PIN della smart card non salvato per l'utente "
                   + Environment.UserName + ": inserirlo nelle impostazioni di DaldaRia.");
    }
}
