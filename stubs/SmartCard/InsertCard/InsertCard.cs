// Stand-in for the smart card itself, its middleware and issuer, and the settings window's card
// step: "inserts" a new card for the user of $HOME.
//   InsertCard <PIN> [--titolare "Nome Cognome"]  a new card: a CA, two RSA-2048 keys with their
//       certificates (access: digitalSignature + keyEncipherment, EKU clientAuth; signature:
//       nonRepudiation), the keys sealed under the PIN. The certificates go with their keys into
//       X509Store My/CurrentUser; auth_cert_thumbprint, sign_cert_thumbprint and pin_protetto
//       (Secrets.Protect) into config.json of DALDARIA_HOME (ConfigStore). A previous card and its
//       certificates are replaced.
//   InsertCard --rimuovi       takes the card out of the reader (certificates stay in the store)
//   InsertCard --reinserisci   puts the card taken out back
// Card state, read by the native stand-ins (card.h): $HOME/.daldaria-card/{card,provinfo}.
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DaldaRia.Core;
using DaldaRia.Core.Config;

namespace DaldaRia.Stubs.SmartCard;

[UnsupportedOSPlatform("windows")]
public static class InsertCard
{
    const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    const UnixFileMode PrivateDir = PrivateFile | UnixFileMode.UserExecute;
    const string ClientAuthOid = "1.3.6.1.5.5.7.3.2";

    static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify),
        ".daldaria-card");
    static string CardDir => Path.Combine(Root, "card");
    static string RemovedDir => Path.Combine(Root, "estratta");
    static string ProvInfoDir => Path.Combine(Root, "provinfo");

    public static int Main(string[] args)
    {
        try
        {
            switch (args)
            {
                case ["--rimuovi"]:
                    return Move(CardDir, RemovedDir, "Carta estratta dal lettore.");
                case ["--reinserisci"]:
                    return Move(RemovedDir, CardDir, "Carta reinserita nel lettore.");
                case [var pin] when !pin.StartsWith("--"):
                    Insert(pin, "Mario Rossi");
                    return 0;
                case [var pin, "--titolare", var holder] when !pin.StartsWith("--"):
                    Insert(pin, holder);
                    return 0;
                default:
                    Console.Error.WriteLine("""
                        uso: InsertCard <PIN> [--titolare "Nome Cognome"]   inserisce una carta nuova
                             InsertCard --rimuovi                         estrae la carta dal lettore
                             InsertCard --reinserisci                     reinserisce la carta estratta
                        """);
                    return 2;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or CryptographicException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    static int Move(string from, string to, string done)
    {
        if (!Directory.Exists(from))
        {
            Console.Error.WriteLine($"Nessuna carta in {from}.");
            return 1;
        }
        Directory.Move(from, to);
        Console.WriteLine(done);
        return 0;
    }

    public static void Insert(string pin, string holder)
    {
        if (pin.Length is < 4 or > 16 || !pin.All(char.IsAsciiDigit))
            throw new ArgumentException("Il PIN deve avere da 4 a 16 cifre.");

        RemovePreviousCard();
        var now = DateTimeOffset.UtcNow;
        using var caKey = RSA.Create(2048);
        var caReq = new CertificateRequest("CN=DaldaRia Stand-in CA, O=DaldaRia stubs, C=IT", caKey,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
        using var ca = caReq.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));

        using var auth = Issue(ca, $"CN={holder}, OU=Autenticazione, O=DaldaRia stubs, C=IT", now,
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, ClientAuthOid);
        using var sign = Issue(ca, $"CN={holder}, OU=Firma, O=DaldaRia stubs, C=IT", now,
            X509KeyUsageFlags.NonRepudiation, null);

        var staging = Path.Combine(Root, $"card.{Environment.ProcessId}");
        Directory.CreateDirectory(staging, PrivateDir);
        Directory.CreateDirectory(ProvInfoDir, PrivateDir);
        WritePrivate(Path.Combine(staging, "ca.crt"), System.Text.Encoding.ASCII.GetBytes(ca.ExportCertificatePem()));
        var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 20_000);
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            foreach (var cert in new[] { auth, sign })
            {
                using var key = cert.GetRSAPrivateKey()!;
                WritePrivate(Path.Combine(staging, cert.Thumbprint + ".crt"), cert.RawData);
                // The private key is written to a file, sealed under the PIN with PBKDF2 (SHA-256,
                // 20,000 iterations) and AES-256-CBC, and the certificate added to the store also
                // carries that key; a real smart card keeps its private keys on the chip and never
                // exports them.
                WritePrivate(Path.Combine(staging, cert.Thumbprint + ".key"),
                    System.Text.Encoding.ASCII.GetBytes(key.ExportEncryptedPkcs8PrivateKeyPem(pin, pbe)));
                WritePrivate(Path.Combine(ProvInfoDir, cert.Thumbprint), []);
                store.Add(cert);
            }
        }
        Directory.Move(staging, CardDir);

        ConfigStore.Update(c =>
        {
            c.AuthCertThumbprint = auth.Thumbprint;
            c.SignCertThumbprint = sign.Thumbprint;
            c.PinProtected = Secrets.Protect(pin);
        });
        Console.WriteLine($"Carta inserita in {CardDir}");
        Console.WriteLine($"auth_cert_thumbprint {auth.Thumbprint}");
        Console.WriteLine($"sign_cert_thumbprint {sign.Thumbprint}");
        Console.WriteLine($"config {AppPaths.ConfigFile}");
    }

    static X509Certificate2 Issue(X509Certificate2 ca, string subject, DateTimeOffset now,
        X509KeyUsageFlags usages, string? eku)
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(usages, true));
        if (eku is not null)
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(eku)], false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var cert = req.Create(ca, now.AddDays(-1), now.AddYears(3), RandomNumberGenerator.GetBytes(16));
        return cert.CopyWithPrivateKey(key);
    }

    /// Drops the stand-in card inserted before, in or out of the reader, and its certificates.
    static void RemovePreviousCard()
    {
        if (Directory.Exists(ProvInfoDir))
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (var file in Directory.GetFiles(ProvInfoDir))
            {
                foreach (var old in store.Certificates.Find(X509FindType.FindByThumbprint, Path.GetFileName(file), false))
                    store.Remove(old);
                File.Delete(file);
            }
        }
        foreach (var dir in new[] { CardDir, RemovedDir })
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
    }

    static void WritePrivate(string path, byte[] bytes)
    {
        using var fs = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = PrivateFile,
        });
        fs.Write(bytes);
    }
}
