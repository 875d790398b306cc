/*
 * Keeps at most one card signer open between calls and builds CAdES output with it, opening the
 * card on demand using the thumbprint and PIN from the stored configuration. All access to the
 * signer goes through one lock, so Open, Sign and Close never overlap; after Close the next Sign
 * opens the card again.
 */
using DaldaRia.Core.Config;

namespace DaldaRia.Core.SmartCard;

/// <summary>
/// Kart imzacısını açık tutar ve içerikleri CAdES olarak imzalar.
/// </summary>
public sealed class SignerHost : IDisposable
{
    private readonly object gate = new();
    private Pkcs11Signer? signer;

    public bool IsOpen { get { lock (gate) return signer is not null; } }
    /// <summary>
    /// Local time of the last successful Sign; stays DateTime.MinValue until then.
    /// </summary>
    public DateTime LastUse { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// Returns 0 when already open, otherwise the milliseconds spent finding the certificate and
    /// logging in.
    /// </summary>
    public long Open()
    {
        lock (gate)
        {
            if (signer is not null) return 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var cfg = ConfigStore.Load();
            if (string.IsNullOrWhiteSpace(cfg.SignCertThumbprint))
                throw new InvalidOperationException(
                    Lang.T("Certificato di firma non impostato: sceglierlo nelle impostazioni.", "Signing certificate not set: choose it in the settings."));
            signer = Pkcs11Signer.Open(cfg.SignCertThumbprint, Secrets.RequirePin(cfg));
            return sw.ElapsedMilliseconds;
        }
    }

    /// <summary>Open() gerekiyorsa önceden açar.</summary>
    public byte[] Sign(byte[] content)
    {
        lock (gate)
        {
            // Open takes the same lock again, which a Monitor lock already held by this thread
            // allows.
            if (signer is null) Open();
            // The builder receives the certificate and SignData as the callback that produces the
            // signature bytes.
            byte[] cms = CadesBuilder.Build(content, signer!.Certificate, signer.SignData);
            LastUse = DateTime.Now;
            return cms;
        }
    }

    public byte[] SignFile(string xmlPath)
    {
        byte[] cms = Sign(File.ReadAllBytes(xmlPath));
        // Example: "invoice.xml" is written to "invoice.xml.p7m", replacing any file already
        // there.
        File.WriteAllBytes(xmlPath + ".p7m", cms);
        return cms;
    }

    public void Close()
    {
        lock (gate)
        {
            signer?.Dispose();
            signer = null;
        }
    }

    public void Dispose() => Close();
}
