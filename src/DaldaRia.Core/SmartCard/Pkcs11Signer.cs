/*
 * Finds a certificate on an inserted smart card by its SHA-1 thumbprint, logs in with a PIN, and
 * signs SHA-256 digests with the matching RSA private key through the PKCS#11 module. Open walks
 * every slot that has a token, opening one session per slot and closing it again unless that slot
 * yields the signer, which then owns the session and its login until Dispose. SignData serializes
 * use of that session under a lock, wraps the digest in a DigestInfo before the raw RSA mechanism,
 * and checks the result against the certificate's public key. FindObjects and GetBytes keep
 * managed buffers pinned only for the native calls that read or fill them.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DaldaRia.Core.SmartCard;

/// <summary>
/// PKCS#11 modülü hatası; Code, modülün döndürdüğü değerdir.
/// </summary>
public sealed class Pkcs11Exception : Exception
{
    /// <summary>
    /// Raw CKR value from the module, e.g. 0xA0 for a wrong PIN, so callers can branch on the code.
    /// </summary>
    public uint Code { get; }
    public Pkcs11Exception(uint code, string message) : base(message) => Code = code;
}

/// <summary>
/// PKCS#11 imzacı: sertifikayı parmak iziyle bulur, PIN ile oturum açar, SHA-256 özetini
/// CKM_RSA_PKCS ile imzalar. PIN/kart ömrü Open..Dispose arası.
/// </summary>
public sealed class Pkcs11Signer : IDisposable
{
    /// <summary>
    /// PIN kept for the instance's whole lifetime so keys that demand it can log in again on each
    /// signature; zeroed in Dispose.
    /// </summary>
    private readonly byte[] pin;
    /// <summary>
    /// Session opened in Open and owned by this instance; SignData and Dispose both use it.
    /// </summary>
    private uint session;
    /// <summary>
    /// Set only after C_Login succeeded or reported an existing login; Dispose logs out and closes
    /// the session only when it is true.
    /// </summary>
    private bool loggedIn;
    private bool disposed;

    public X509Certificate2 Certificate { get; }
    /// <summary>CKA_ALWAYS_AUTHENTICATE — true ise her imzada PIN yeniden verilir.</summary>
    public bool AlwaysAuthenticate { get; private set; }

    /// <summary>
    /// Serializes SignData and Dispose, because a PKCS#11 session runs one signing operation at a
    /// time and must not be closed mid-sign.
    /// </summary>
    private readonly object gate = new();

    private Pkcs11Signer(string pin, X509Certificate2 cert)
    {
        // Under Encoding.ASCII any non-ASCII character becomes '?', so only ASCII PINs reach the
        // card unchanged.
        this.pin = Encoding.ASCII.GetBytes(pin);
        Certificate = cert;
    }

    public static Pkcs11Signer Open(string thumbprint, string pin, string? libraryPath = null)
    {
        Pkcs11Native.SetLibraryPath(libraryPath);
        // ResultAlreadyInitialized is accepted so a later Open in the same process reuses the
        // module already initialized.
        uint rv = Pkcs11Native.Initialize(IntPtr.Zero);
        if (rv != Pkcs11Native.ResultOk && rv != Pkcs11Native.ResultAlreadyInitialized) Pkcs11Native.ThrowIfError(rv, "C_Initialize");

        uint count = 0;
        // tokenPresent = 1 lists only slots with a card inserted; if the number grows before the
        // second call, that call fails and throws.
        Pkcs11Native.ThrowIfError(Pkcs11Native.GetSlotList(1, null, ref count), "C_GetSlotList");
        uint[] allSlots = new uint[count];
        Pkcs11Native.ThrowIfError(Pkcs11Native.GetSlotList(1, allSlots, ref count), "C_GetSlotList");

        // Take(count) covers the second call reporting fewer slots than the first.
        foreach (uint slot in allSlots.Take((int)count))
        {
            // CKF_SERIAL_SESSION | CKF_RW_SESSION
            Pkcs11Native.ThrowIfError(Pkcs11Native.OpenSession(slot, Pkcs11Native.FlagSerialSession | Pkcs11Native.FlagRwSession, IntPtr.Zero, IntPtr.Zero, out uint session),
                "C_OpenSession");
            // keep turns true only on the path that returns a signer; every other exit, including
            // exceptions from login or key search, closes this slot's session in the finally.
            bool keep = false;
            try
            {
                // Template matching every certificate object; the class value is passed as the 4
                // bytes of the uint in machine byte order.
                foreach (uint obj in FindObjects(session, (CKA_CLASS, BitConverter.GetBytes(CKO_CERTIFICATE))))
                {
                    byte[] derCandidate = GetBytes(session, obj, CKA_VALUE);
                    // Example: a thumbprint "ab 12 …" loses its spaces and is compared
                    // case-insensitively with the uppercase hex SHA-1 of the DER read from
                    // CKA_VALUE; certificates that differ are skipped.
                    if (!Convert.ToHexString(SHA1.HashData(derCandidate)).Equals(thumbprint.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The certificate's CKA_ID is the value the private key search below must
                    // match.
                    byte[] idBytes = GetBytes(session, obj, CKA_ID);
                    var signer = new Pkcs11Signer(pin, X509CertificateLoader.LoadCertificate(derCandidate)) { session = session };
                    // Login happens only once a matching certificate is found, so no PIN is sent
                    // to cards that do not hold it.
                    rv = Pkcs11Native.Login(session, Pkcs11Native.LoginUserType, signer.pin, (uint)signer.pin.Length);
                    // A wrong or locked PIN ends the whole search at once instead of moving on to
                    // other slots, so the same PIN is not tried again.
                    if (rv == Pkcs11Native.ResultPinIncorrect || rv == Pkcs11Native.ResultPinLocked)
                        throw new CapiPin.PinRejectedException(
                            Lang.T($"La smart card ha rifiutato il PIN (CKR 0x{rv.ToString("X8")}). Controllare il PIN salvato nelle impostazioni prima di riprovare: altri tentativi errati bloccano la carta.",
                                $"The smart card rejected the PIN (CKR 0x{rv.ToString("X8")}). Check the PIN stored in the settings before trying again: further wrong attempts lock the card."),
                            null);
                    // CKR_USER_ALREADY_LOGGED_IN: oturum zaten açık — hata DEĞİL.
                    if (rv != Pkcs11Native.ResultOk && rv != Pkcs11Native.ResultUserAlreadyLoggedIn)
                        Pkcs11Native.ThrowIfError(rv, "C_Login");
                    signer.loggedIn = true;

                    IReadOnlyList<uint> keys = FindObjects(session,
                        (CKA_CLASS, BitConverter.GetBytes(CKO_PRIVATE_KEY)),
                        (CKA_ID, idBytes));
                    if (keys.Count == 0)
                        throw new InvalidOperationException(
                            Lang.T("Nessuna chiave privata associata al certificato di firma sulla smart card.", "No private key matching the signing certificate was found on the smart card."));
                    // If several private keys share the ID, the first handle the search returned
                    // is used.
                    signer.keyObject = keys[0];
                    try
                    {
                        // A token that cannot report this attribute fails with a CKR error, which
                        // the catch below turns into false.
                        byte[] alwaysAuthenticate = GetBytes(session, keys[0], CKA_ALWAYS_AUTHENTICATE);
                        signer.AlwaysAuthenticate = alwaysAuthenticate is not null && alwaysAuthenticate.Length >= 1 && alwaysAuthenticate[0] != 0;
                    }
                    catch (Pkcs11Exception) { signer.AlwaysAuthenticate = false; }
                    keep = true;
                    return signer;
                }
            }
            finally
            {
                if (!keep) Pkcs11Native.CloseSession(session);
            }
        }
        // Reached when no slot has a token or none holds a certificate with this thumbprint.
        throw new CapiPin.CardNotAvailableException(
            Lang.T("Il certificato di firma non si trova su nessuna smart card inserita: inserire la chiavetta e riprovare.", "The signing certificate is not on any inserted smart card: plug in the smart card and try again."), null);
    }

    /// <summary>
    /// Hashes data with SHA-256 and returns a PKCS#1 v1.5 RSA signature over it, e.g. 256 bytes for
    /// a 2048-bit key; throws ObjectDisposedException after Dispose.
    /// </summary>
    public byte[] SignData(byte[] data)
    {
        byte[] digest = SHA256.HashData(data);
        byte[] signature;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var mech = new Pkcs11Native.Pkcs11Mechanism { Mechanism = CKM_RSA_PKCS };
            Pkcs11Native.ThrowIfError(Pkcs11Native.SignInit(session, ref mech, keyObject), "C_SignInit");
            // For keys flagged CKA_ALWAYS_AUTHENTICATE, PKCS#11 requires a context-specific login
            // after C_SignInit and before C_Sign.
            if (AlwaysAuthenticate)
            {
                uint lr = Pkcs11Native.Login(session, CKU_CONTEXT_SPECIFIC, pin, (uint)pin.Length); // imza işlemi için PIN'i yeniden ver
                if (lr != Pkcs11Native.ResultOk)
                {
                    // a C_Sign that is not a size query ends the operation C_SignInit started
                    uint ended = 0;
                    // Results are ignored: the calls exist only to end the pending operation, so
                    // the next C_SignInit on this session is not refused as already active.
                    Pkcs11Native.Sign(session, digest, (uint)digest.Length, null, ref ended);
                    Pkcs11Native.Sign(session, digest, (uint)digest.Length, new byte[ended], ref ended);
                    throw new CapiPin.PinRejectedException(
                        Lang.T($"La smart card ha rifiutato il PIN per la firma (CKR 0x{lr.ToString("X8")}). Controllare il PIN salvato nelle impostazioni prima di riprovare: altri tentativi errati bloccano la carta.",
                            $"The smart card rejected the PIN for signing (CKR 0x{lr.ToString("X8")}). Check the PIN stored in the settings before trying again: further wrong attempts lock the card."),
                        null);
                }
            }
            // CKM_RSA_PKCS pads but neither hashes nor encodes, so the 19-byte DigestInfo header
            // plus the 32-byte digest, 51 bytes in all, is what gets signed, giving a standard
            // RSA/SHA-256 signature.
            byte[] input = Pkcs1Sha256DigestInfoPrefix.Concat(digest).ToArray();
            uint len = 0;
            // This call with a null buffer only asks for the length and keeps the operation open;
            // the next call writes the signature and ends it.
            Pkcs11Native.ThrowIfError(Pkcs11Native.Sign(session, input, (uint)input.Length, null, ref len),
                "C_Sign (lunghezza firma)");
            signature = new byte[len];
            Pkcs11Native.ThrowIfError(Pkcs11Native.Sign(session, input, (uint)input.Length, signature, ref len),
                "C_Sign");
            // The module may report a shorter length on the second call, so the buffer is trimmed
            // to it.
            if (len != signature.Length) Array.Resize(ref signature, (int)len);
        }

        // Mekanizma başarılı ≠ imza doğru: sertifikanın RSA genel anahtarıyla PKCS#1 v1.5 doğrula
        // (public op; karta tekrar round-trip yok).
        using RSA pub = Certificate.GetRSAPublicKey()
            ?? throw new InvalidOperationException("Il certificato di firma non contiene una chiave pubblica RSA.");
        // The check runs outside the lock and uses only the certificate, so it costs no further
        // card access.
        if (!pub.VerifyHash(digest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("La firma prodotta dalla smart card non corrisponde alla chiave pubblica del certificato.");
        return signature;
    }

    private static readonly byte[] Pkcs1Sha256DigestInfoPrefix =
        Convert.FromHexString("3031300D060960864801650304020105000420");

    /// <summary>
    /// Runs one PKCS#11 search using the given (type, value) pairs as the template and returns
    /// every matching handle.
    /// </summary>
    private static List<uint> FindObjects(uint sess, params (uint Type, byte[] Value)[] attrs)
    {
        var pinnedHandles = new List<GCHandle>();
        try
        {
            // ToArray forces the lazy Select, so every value is pinned and its handle recorded
            // before the native call; the outer finally frees them even if FindObjectsInit throws.
            var requested = attrs.Select(a =>
            {
                var handle = GCHandle.Alloc(a.Value, GCHandleType.Pinned);
                pinnedHandles.Add(handle);
                return new Pkcs11Native.Pkcs11Attribute { Type = a.Type, ValuePointer = handle.AddrOfPinnedObject(), ValueLength = (uint)a.Value.Length };
            }).ToArray();
            Pkcs11Native.ThrowIfError(Pkcs11Native.FindObjectsInit(sess, requested, (uint)requested.Length), "C_FindObjects");
            var found = new List<uint>();
            // Handles arrive in batches of up to 32 and a batch of 0 ends the loop, e.g. 70
            // objects come as 32, 32, 6 and then 0.
            var batch = new uint[32];
            try
            {
                do
                {
                    Pkcs11Native.ThrowIfError(Pkcs11Native.FindObjects(sess, batch, (uint)batch.Length, out uint count), "C_FindObjects");
                    if (count == 0) break;
                    found.AddRange(batch.Take((int)count));
                } while (true);
            }
            finally
            {
                // Ends the search even when a batch call failed, since a session allows one active
                // search and a later FindObjectsInit would otherwise be refused.
                Pkcs11Native.FindObjectsFinal(sess);
            }

            return found;
        }
        finally
        {
            foreach (GCHandle handle in pinnedHandles) handle.Free();
        }
    }

    /// <summary>
    /// Reads one attribute in two calls: the first, with a zero pointer, learns its length, e.g.
    /// 1200 for a certificate; the second fills a pinned buffer of that size.
    /// </summary>
    private static byte[] GetBytes(uint sess, uint obj, uint type)
    {
        var attrs = new[] { new Pkcs11Native.Pkcs11Attribute { Type = type } };
        Pkcs11Native.ThrowIfError(Pkcs11Native.GetAttributeValue(sess, obj, attrs, 1), "C_GetAttributeValue");
        byte[] buf = new byte[attrs[0].ValueLength];
        GCHandle h = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try
        {
            attrs[0].ValuePointer = h.AddrOfPinnedObject();
            Pkcs11Native.ThrowIfError(Pkcs11Native.GetAttributeValue(sess, obj, attrs, 1), "C_GetAttributeValue");
        }
        finally { h.Free(); }

        return buf;
    }

    private const uint CKA_CLASS = 0x000000;
    private const uint CKA_VALUE = 0x000011;
    private const uint CKA_ID = 0x000102;
    private const uint CKA_ALWAYS_AUTHENTICATE = 0x000202;
    private const uint CKO_CERTIFICATE = 1;
    private const uint CKO_PRIVATE_KEY = 3;
    private const uint CKM_RSA_PKCS = 1;
    private const uint CKU_CONTEXT_SPECIFIC = 2;

    /// <summary>
    /// Private key handle found in Open; SignData passes it to C_SignInit.
    /// </summary>
    private uint keyObject;

    /// <summary>
    /// A repeated call returns inside the lock before any cleanup, so the logout, the session close
    /// and the certificate disposal each happen once; the native result codes are ignored so the
    /// PIN is always cleared.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            if (loggedIn)
            {
                Pkcs11Native.Logout(session);
                Pkcs11Native.CloseSession(session);
            }
            Array.Clear(pin);
        }
        Certificate.Dispose();
    }
}
