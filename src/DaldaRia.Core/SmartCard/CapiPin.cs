using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DaldaRia.Core.SmartCard;

/// <summary>
/// Verifies the PIN of a smart card certificate's CSP container and
/// binds the unlocked provider handle to the certificate, so that later
/// signing with that certificate does not ask for the PIN again.
/// </summary>
public static class CapiPin
{
    /// <summary>
    /// These values must match the native CryptoAPI constants they name.
    /// </summary>
    const uint CertKeyProvInfoPropId = 0x2;
    const uint CertKeyContextPropId = 0x5;
    const uint CryptSilent = 0x40;

    const uint ProvParamKeyExchangePin = 0x20;
    const uint ProvParamSignaturePin = 0x21;
    const uint AtSignature = 0x2;

    /// <summary>
    /// No smart-card session or container for the certificate could be
    /// opened (reader unplugged since the catalog was built, card gone).
    /// </summary>
    public sealed class CardNotAvailableException(string message, Exception? inner = null)
        : Exception(message, inner);

    /// <summary>
    /// The card's provider accepted the container but refused the PIN.
    /// </summary>
    public sealed class PinRejectedException(string message, Exception? inner = null)
        : Exception(message, inner);

    /// <summary>
    /// Verifies <paramref name="pin" /> against the certificate's CSP
    /// container and attaches the unlocked provider handle to the
    /// certificate as its key context.
    /// </summary>
    /// <exception cref="System.ComponentModel.Win32Exception">The certificate has no container info, or the key context could not be set.</exception>
    /// <exception cref="CardNotAvailableException">The card/reader is gone.</exception>
    /// <exception cref="PinRejectedException">The card rejected the PIN.</exception>
    public static void Unlock(X509Certificate2 cert, string pin)
    {
        uint cbLen = 0;
        // The first call passes no buffer and only reports the required size in cbLen.
        if (!CertGetCertificateContextProperty(cert.Handle, CertKeyProvInfoPropId, IntPtr.Zero, ref cbLen))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                "Certificate has no managed CSP/KSP container.");

        var buffer = Marshal.AllocHGlobal((int)cbLen);
        ProviderInfo info;
        try
        {
            if (!CertGetCertificateContextProperty(cert.Handle, CertKeyProvInfoPropId, buffer, ref cbLen))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                    "Could not read certificate container info.");
            // PtrToStructure copies both names into managed strings, so the buffer can be freed
            // right after.
            info = Marshal.PtrToStructure<ProviderInfo>(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        // The silent flag keeps the provider from showing any UI. Any failure here is reported as
        // a missing card.
        if (!CryptAcquireContext(out var hProv, info.ContainerName, info.ProviderName, info.ProviderType,
                CryptSilent))
        {
            throw new CardNotAvailableException("Smart card is no longer present in the reader.",
                new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
        }

        // The container's key spec decides which PIN parameter the provider expects.
        var pinType = info.KeySpec == AtSignature ? ProvParamSignaturePin : ProvParamKeyExchangePin;
        // The PIN is passed as a NUL-terminated ASCII string. Characters outside ASCII are turned
        // into '?' by the encoder.
        if (!CryptSetProvParam(hProv, pinType, Encoding.ASCII.GetBytes(pin + '\0'), 0))
        {
            var err = Marshal.GetLastWin32Error();
            // On failure the handle is not attached to anything yet, so it is released here.
            CryptReleaseContext(hProv, 0);
            throw new PinRejectedException("Card rejected the PIN.", new System.ComponentModel.Win32Exception(err));
        }

        // On success hProv is never released here, because it stays held by the certificate's
        // key-context property.
        var keyContext = new ProviderHandleInfo
        {
            StructSize = (uint)Marshal.SizeOf<ProviderHandleInfo>(),
            ProviderHandle = hProv,
            KeySpec = info.KeySpec
        };

        var buf = Marshal.AllocHGlobal(Marshal.SizeOf<ProviderHandleInfo>());
        try
        {
            // Passing false skips freeing old contents, because the buffer is fresh.
            Marshal.StructureToPtr(keyContext, buf, false);
            if (!CertSetCertificateContextProperty(cert.Handle, CertKeyContextPropId, 0, buf))
            {
                var err = Marshal.GetLastWin32Error();
                CryptReleaseContext(hProv, 0);
                throw new System.ComponentModel.Win32Exception(err, "Could not cache the card PIN.");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// Field order and types must mirror the native provider-info layout, since it is read straight
    /// from unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ProviderInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? ContainerName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ProviderName;
        public uint ProviderType;
        public uint Flags;
        public uint ParamFlags;
        public nint Reserved;
        public uint KeySpec;
    }

    /// <summary>
    /// Sequential by default. Field order must match the native key-context layout.
    /// </summary>
    struct ProviderHandleInfo
    {
        public uint StructSize;
        public nint ProviderHandle;
        public uint KeySpec;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptAcquireContext(out nint phProv, string? szContainer, string? szProvider,
        uint dwProvType, uint dwFlags);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CryptSetProvParam(nint hProv, uint dwParam, byte[] pbData, uint dwFlags);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CryptReleaseContext(nint hProv, uint dwFlags);

    [DllImport("crypt32.dll", SetLastError = true)]
    static extern bool CertGetCertificateContextProperty(nint pCertContext, uint dwPropId, nint pvData,
        ref uint pcbData);

    [DllImport("crypt32.dll", SetLastError = true)]
    static extern bool CertSetCertificateContextProperty(nint pCertContext, uint dwPropId, uint dwFlags,
        nint pvData);
}
