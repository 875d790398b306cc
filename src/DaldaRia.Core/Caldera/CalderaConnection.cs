/*
 * Opens a client-certificate connection to the service. Open requires a configured thumbprint,
 * finds that certificate in the current user's personal store and unlocks its card PIN through
 * CapiPin before anything is sent. NewSession then builds a separate handler for each session:
 * each has its own cookies, but all present the same certificate over TLS 1.2. Dispose disposes
 * that shared certificate.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using DaldaRia.Core.Config;
using DaldaRia.Core.SmartCard;
using static DaldaRia.Core.SmartCard.CapiPin;

namespace DaldaRia.Core.Caldera;

/// <summary>
/// Client-certificate connection to the service: the smart card certificate is
/// presented over TLS, and the card PIN is unlocked through CAPI when opening.
/// </summary>
public sealed class CalderaConnection : IDisposable
{
    public static string NoCardMessage => Lang.T(
        "The smart card is not in the reader (or not available). Plug it in and try again.",
        "Смарткартата не е в четеца (или не е достъпна). Сложи я и опитай отново.");

    private CalderaConnection(Uri baseUri, X509Certificate2 cert)
    {
        BaseUri = baseUri;
        Certificate = cert;
    }

    public Uri BaseUri { get; }
    public X509Certificate2 Certificate { get; }

    public static CalderaConnection Open(AppConfig cfg)
    {
        if (string.IsNullOrWhiteSpace(cfg.AuthCertThumbprint))
            throw new InvalidOperationException(Lang.T(
                "Missing smart card certificate identifier. Restart the tool and choose your smart card and certificate again.",
                "Липсва идентификатор на сертификата от смарткартата. Пусни отново програмата и избери смарткартата и сертификата."));

        var cert = FindCertificate(cfg.AuthCertThumbprint)
            ?? throw new CardNotAvailableException(NoCardMessage);

        // Only a card-not-available failure is rewrapped, with the shared no-card message and the
        // original as inner exception; other unlock errors propagate unchanged.
        try { CapiPin.Unlock(cert, Secrets.RequirePin(cfg)); }
        catch (CardNotAvailableException e) { throw new CardNotAvailableException(NoCardMessage, e); }

        var baseUri = new Uri(cfg.BaseUrl.EndsWith('/') ? cfg.BaseUrl : cfg.BaseUrl + "/");
        return new CalderaConnection(baseUri, cert);
    }

    public static X509Certificate2? FindCertificate(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        // Spaces are stripped so thumbprints pasted in spaced groups still match. validOnly false
        // also returns expired or untrusted certificates, and the first match wins.
        var hits = store.Certificates.Find(X509FindType.FindByThumbprint,
            thumbprint.Replace(" ", ""), validOnly: false);
        return hits.Count > 0 ? hits[0] : null;
    }

    /// <summary>
    /// A new HTTP session with its own cookies, presenting the card certificate.
    /// </summary>
    public CalderaSession NewSession()
    {
        // A fresh CookieContainer per handler keeps each session's login and selected operator
        // apart from the others.
        var handler = new SocketsHttpHandler
        {
            CookieContainer = new CookieContainer(),
            UseCookies = true,
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(10),
            PooledConnectionLifetime = TimeSpan.FromHours(4),
            MaxConnectionsPerServer = 8,
            SslOptions =
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12,
                ClientCertificates = new X509CertificateCollection { Certificate },
                // Always present the card certificate.
                LocalCertificateSelectionCallback = (_, _, _, _, _) => Certificate,
            },
        };
        return new CalderaSession(this, handler);
    }

    public void Dispose() => Certificate.Dispose();
}
