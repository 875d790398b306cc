/*
 * Tests the card commands and PIN handling. CardTests runs CalderaAgent as a separate process:
 * NewCard inserts a card with a chosen holder into a fresh card HOME, AddToStore adds plain
 * self-signed certificates next to it, and certificati, prova-firma and importa are checked on
 * output, exit code, written files and the resulting config.json. CardPinTests works in-process on
 * TestHome.Root and this process's HOME. It changes the stored PIN to make SignerHost.Open fail
 * and restores it afterwards, and it feeds Secrets.RequirePin stored values that cannot give a
 * PIN.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using DaldaRia.Core.Config;
using DaldaRia.Core.SmartCard;

namespace DaldaRia.Tests;

/// <summary>The card commands through CalderaAgent, each test with its own data root and its own
/// card HOME (the card, the user's certificate store and the protection key live under HOME).</summary>
public class CardTests
{
    /// <summary>
    /// 24680 is stored as the card's PIN, which is the value RequirePin returns in CardPinTests.
    /// The returned config is read from the new data root and holds the card's authentication and
    /// signing thumbprints.
    /// </summary>
    private static (string Home, string CardHome, AppConfig Config) NewCard(string holder)
    {
        string home = TestHome.NewFolder(), cardHome = TestHome.NewFolder();
        Harness.InsertCard(home, cardHome, "24680", "--titolare", holder);
        return (home, cardHome, ConfigStore.Load(Path.Combine(home, "config.json")));
    }

    /// <summary>A self-signed certificate put in the X509Store My/CurrentUser of cardHome.</summary>
    private static X509Certificate2 AddToStore(string cardHome, string name, DateTime notAfter, bool withKey)
    {
        // Valid for the two years before notAfter. The store folder is not created here, so it
        // must already exist under cardHome.
        using var key = RSA.Create(2048);
        var cert = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(notAfter.AddYears(-2), notAfter);
        // Without the key, the certificate is reloaded from its DER bytes alone, so the exported
        // PFX carries no private key.
        var stored = withKey ? cert : X509CertificateLoader.LoadCertificate(cert.RawData);
        var store = Path.Combine(cardHome, ".dotnet", "corefx", "cryptography", "x509stores", "my");
        File.WriteAllBytes(Path.Combine(store, cert.Thumbprint + ".pfx"), stored.Export(X509ContentType.Pfx));
        return cert;
    }

    [Fact]
    public void Certificati_ListsKeyedCertificates_LatestExpiryFirst_CardOnesWithTheirProvider()
    {
        var (home, cardHome, cfg) = NewCard("Anna Verdi");
        var today = DateTime.Today;
        var later = AddToStore(cardHome, "Lunga Durata", today.AddYears(5), true);
        var recent = AddToStore(cardHome, "Scaduta Da Poco", today.AddDays(-30), true);
        AddToStore(cardHome, "Scaduta Da Tempo", today.AddDays(-400), true);   // more than a year ago: left out
        AddToStore(cardHome, "Senza Chiave", today.AddYears(1), false);        // no private key: left out

        var (code, output) = Harness.AgentWithCard(home, cardHome, "certificati");
        Assert.Equal(0, code);
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Four lines: the two card certificates plus the two plain ones with a private key and an
        // expiry no more than a year ago.
        Assert.Equal(4, lines.Length);
        // Not a card certificate: no CRYPT_KEY_PROV_INFO, empty provider.
        string Plain(X509Certificate2 c, string n) => $"{c.Thumbprint}  {n} — {n} — {c.NotAfter:yyyy-MM-dd}  []";
        Assert.Equal(Plain(later, "Lunga Durata"), lines[0]);
        Assert.Equal(Plain(recent, "Scaduta Da Poco"), lines[3]);
        // The card's two certificates may come in either order; the first 40 characters are the
        // SHA-1 thumbprint in hex.
        Assert.Equal(new[] { cfg.AuthCertThumbprint, cfg.SignCertThumbprint }.Order(),
            lines[1..3].Select(l => l[..40]).Order());
        Assert.All(lines[1..3], l =>
        {
            Assert.StartsWith(l[..40] + "  Anna Verdi — ", l);
            Assert.EndsWith("  [Bit4id Universal Middleware Provider]", l);
        });
    }

    [Fact]
    public void ProvaFirma_SignsNTimesWithTheSignCertificate_WithoutCardOrCertificateRefuses()
    {
        var (home, cardHome, cfg) = NewCard("Mario Rossi");
        var xml = Path.Combine(home, "offerta.xml");
        File.WriteAllText(xml, "<Offerte><Offerta Tipo=\"A\" Quantita=\"10\" Prezzo=\"30.5\"/></Offerte>");

        // "3" asks for three signatures, so there must be a third and no fourth.
        var (code, output) = Harness.AgentWithCard(home, cardHome, "prova-firma", xml, "3");
        Assert.Equal(0, code);
        Assert.Contains("Firma 3:", output);
        Assert.DoesNotContain("Firma 4:", output);
        Assert.Contains($"Verifica SignedCms OK: contenuto {new FileInfo(xml).Length} byte", output);
        var cms = new SignedCms();
        cms.Decode(File.ReadAllBytes(xml + ".p7m"));
        // true checks the signature only, without building a chain for the self-issued card
        // certificate.
        cms.CheckSignature(true);
        Assert.Equal(File.ReadAllBytes(xml), cms.ContentInfo.Content);
        Assert.Equal(cfg.SignCertThumbprint, cms.SignerInfos[0].Certificate!.Thumbprint);

        // Card taken out of the reader: the signing certificate is on no inserted card.
        Assert.Equal(0, Harness.Run("InsertCard.dll", home, cardHome, "--rimuovi").Code);
        var removed = Harness.AgentWithCard(home, cardHome, "prova-firma", xml);
        Assert.Equal((1, true), (removed.Code, removed.Output.Contains("ERRORE: Il certificato di firma non si trova su nessuna smart card inserita: inserire la chiavetta e riprovare.")));

        // No signing certificate chosen in the settings.
        var unset = Harness.AgentWithCard(TestHome.NewFolder(), cardHome, "prova-firma", xml);
        Assert.Equal((1, true), (unset.Code, unset.Output.Contains("ERRORE: Certificato di firma non impostato: sceglierlo nelle impostazioni.")));
    }

    [Fact]
    public void Importa_StandalonePs1_StoresMailPasswordProtected_UnlessExplicitMailWins()
    {
        string home = TestHome.NewFolder(), old = TestHome.NewFolder();
        const string password = "s3gr=t0 di posta";
        // The commented-out MAIL_PASSWORD line must be ignored, and both single and double quotes
        // must be accepted.
        File.WriteAllText(Path.Combine(old, "DaldaRia.ps1"), $"""
            MAIL_TENANT = "tenant-1"
            MAIL_CLIENTID = 'client-2'
            MAIL_PASSWORD = "{password}"
            # MAIL_PASSWORD = "vecchia"
            MAIL_FROM = "desk@alfa.it"
            MAIL_TO = "ufficio@alfa.it"
            """);
        // An explicit settings file whose mail section is strategy-only: the DaldaRia.ps1 mail is taken.
        var strategy = Path.Combine(old, "strategia.json");
        File.WriteAllText(strategy, """{"mail":{"provider":"strategy","mittente":"x@y.it"}}""");

        // The agent runs with this process's HOME: its protection key is this process's own.
        Assert.Equal(0, Harness.Agent(home, "importa", "--da", old, "--impostazioni", strategy).Code);
        var file = Path.Combine(home, "config.json");
        // The password, or its first letters, must not appear in plain text in config.json.
        Assert.DoesNotContain("s3gr", File.ReadAllText(file));
        var mail = ConfigStore.Load(file).Mail;
        Assert.Equal(("graph", "tenant-1", "client-2", "desk@alfa.it", "ufficio@alfa.it"),
            (mail.Provider, mail.GraphTenantId, mail.GraphClientId, mail.From, mail.To));
        // The agent ran under this process's HOME, so this process can unprotect what it wrote.
        Assert.Equal(password, Secrets.Unprotect(mail.GraphSecretProtected));

        // An explicit settings file with a real mail provider wins over DaldaRia.ps1.
        var smtp = Path.Combine(old, "smtp.json");
        File.WriteAllText(smtp, """{"mail":{"provider":"smtp","smtp_host":"127.0.0.1","mittente":"a@b.it"}}""");
        Assert.Equal(0, Harness.Agent(home, "importa", "--da", old, "--impostazioni", smtp).Code);
        mail = ConfigStore.Load(file).Mail;
        // Importing with an SMTP provider also drops the Graph secret kept from the first import.
        Assert.Equal(("smtp", "127.0.0.1", "a@b.it", null), (mail.Provider, mail.SmtpHost, mail.From, mail.GraphSecretProtected));
    }
}

/// <summary>In-process: the card of this process's HOME, its PIN in TestHome.Root's config.json.</summary>
[Collection("TestHome")]
public class CardPinTests
{
    [Fact]
    public void SignerHost_WrongStoredPin_PinRejected()
    {
        // 13579 is the PIN both stored and set on the card.
        Harness.InsertCard(TestHome.Root, TestHome.Home, "13579");
        NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "bit4xpki.dll"));
        // Protected by InsertCard's process, read back here: same HOME, same key.
        Assert.Equal("13579", Secrets.RequirePin(ConfigStore.Load()));
        try
        {
            // A different PIN is stored; the finally block puts 13579 back so later tests in the
            // collection find a working PIN.
            ConfigStore.Update(c => c.PinProtected = Secrets.Protect("97531"));
            using var host = new SignerHost();
            // The card turns down the PIN, the message carries the card's return code, and the
            // host stays closed.
            var ex = Assert.Throws<CapiPin.PinRejectedException>(() => host.Open());
            Assert.Contains("CKR 0x000000A0", ex.Message);
            Assert.False(host.IsOpen);
        }
        finally { ConfigStore.Update(c => c.PinProtected = Secrets.Protect("13579")); }
    }

    [Fact]
    public void RequirePin_NoneOrUndecryptable_RefusesNamingTheUser()
    {
        // Flipping the lowest bit of the last byte keeps the value valid base64 but makes it
        // impossible to decrypt.
        var altered = Convert.FromBase64String(Secrets.Protect("13579")!);
        altered[^1] ^= 1;
        // No PIN stored, text that is not base64, and a tampered blob must all give the same
        // refusal.
        foreach (var stored in new[] { null, "non base64!", Convert.ToBase64String(altered) })
        {
            var ex = Assert.Throws<InvalidOperationException>(() => Secrets.RequirePin(new AppConfig { PinProtected = stored }));
            // The message names the current Windows or system user, taken from
            // Environment.UserName.
            Assert.Equal("PIN della smart card non salvato per l'utente " + Environment.UserName + ": inserirlo nelle impostazioni di DaldaRia.", ex.Message);
        }
    }
}
