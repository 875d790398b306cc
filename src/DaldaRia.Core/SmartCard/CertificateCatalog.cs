/*
 * Lists the current user's personal certificates that have a private key and expired no more than
 * a year ago, as CertificateInfo records sorted by latest expiry. Each record carries the key
 * usage flags, the EKU flags and the provider name. The provider name is read through crypt32 from
 * the key provider info on the certificate context, and an empty string means that info could not
 * be read.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace DaldaRia.Core.SmartCard;

public sealed record CertificateInfo(
    string Thumbprint,
    string Subject,
    string Issuer,
    DateTime NotAfter,
    string Provider,
    bool NonRepudiation,
    bool ClientAuth)
{
    public bool LooksLikeSignature => NonRepudiation;

    /// <summary>
    /// A certificate with neither NonRepudiation nor client authentication counts as authentication
    /// only, and one with both counts as both.
    /// </summary>
    public bool LooksLikeAuthentication => ClientAuth || !NonRepudiation;

    /// <summary>
    /// The first suffix applies whenever NonRepudiation is set, even alongside ClientAuth, and the
    /// second only for ClientAuth alone.
    /// </summary>
    public string Display => $"{Subject} — {Issuer} — {NotAfter:yyyy-MM-dd}" +
                             (NonRepudiation ? " — подпись" : ClientAuth ? " — вход" : "");
}

public static class CertificateCatalog
{
    private const uint CERT_KEY_PROV_INFO_PROP_ID = 2;

    /// <summary>
    /// User certificates with a private key that expired no more than a
    /// year ago, latest expiry first.
    /// </summary>
    public static List<CertificateInfo> List()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);

        var result = new List<CertificateInfo>();
        foreach (var cert in store.Certificates)
        {
            using var listed = cert;   // each listing makes new certificate objects
            if (!cert.HasPrivateKey)
                continue;
            // The cutoff is relative to today's date: a certificate that expired 11 months ago is
            // kept and one that expired 13 months ago is skipped.
            if (cert.NotAfter < DateTime.Today.AddYears(-1))
                continue;

            // Without a KeyUsage extension this yields the default flags, None, so NonRepudiation
            // is reported as false.
            var keyUsages = cert.Extensions.OfType<X509KeyUsageExtension>()
                .Select(e => e.KeyUsages)
                .FirstOrDefault();
            var eku = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
            // This is true only when an EKU extension exists and lists the client-authentication
            // OID.
            var hasClientAuthEku = eku?.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>()
                .Any(oid => oid.Value == "1.3.6.1.5.5.7.3.2") == true;

            var provider = GetCryptProvInfoProvider(cert);
            result.Add(new CertificateInfo(
                cert.Thumbprint,
                cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
                cert.NotAfter,
                provider,
                NonRepudiation: keyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation),
                ClientAuth: hasClientAuthEku));
        }

        return result
            .OrderByDescending(c => c.NotAfter)
            .ToList();
    }

    private static string GetCryptProvInfoProvider(X509Certificate2 cert)
    {
        uint cbLen = 0;
        // The first call, with a null buffer, only fills cbLen with the required size; if it
        // fails, the certificate has no key provider info.
        if (!CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref cbLen))
            return "";

        var buffer = Marshal.AllocHGlobal((int)cbLen);
        try
        {
            if (!CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, buffer, ref cbLen))
                return "";

            // CRYPT_KEY_PROV_INFO: first field is the PWSTR container name,
            // second is the PWSTR provider name.
            var providerPtr = Marshal.ReadIntPtr(buffer, IntPtr.Size);
            // A null provider pointer gives an empty string.
            return Marshal.PtrToStringUni(providerPtr) ?? "";
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId,
        IntPtr pvData, ref uint pcbData);
}
