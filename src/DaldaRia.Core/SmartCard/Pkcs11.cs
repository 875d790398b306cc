/*
 * Binds the PKCS#11 entry points of a native module loaded from a configurable path, and holds the
 * return codes, session flags, object classes and attribute types the signer passes to it.
 * SetLibraryPath must run before the first native call: it installs, once per assembly, a resolver
 * that maps the import name to whatever path is stored when the runtime invokes it. Every import
 * returns a raw CKR code, which callers hand to ThrowIfError to turn a failure into a
 * Pkcs11Exception carrying that code.
 */
using System.Runtime.InteropServices;

namespace DaldaRia.Core.SmartCard;

internal static class Pkcs11Native
{
    /// <summary>
    /// Default module path under the system directory; replaced only by a non-blank argument to
    /// SetLibraryPath.
    /// </summary>
    private static string libraryPath = Path.Combine(Environment.SystemDirectory, "bit4xpki.dll");

    public static void SetLibraryPath(string? path)
    {
        // The lock keeps the path write and the one-time registration together, since registering
        // a second resolver for the same assembly throws.
        lock (sync)
        {
            if (!string.IsNullOrWhiteSpace(path))
                libraryPath = path;
            // Later calls only update the stored path; the resolver already installed reads that
            // field each time it is invoked.
            if (resolverSet) return;
            // Only the import name LibraryName is redirected; returning IntPtr.Zero for any other
            // name leaves it to the runtime's default probing.
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11Native).Assembly,
                (libraryName, assembly, searchPath) => libraryName == LibraryName ? NativeLibrary.Load(libraryPath) : IntPtr.Zero);
            resolverSet = true;
        }
    }
    private static bool resolverSet;
    private static readonly object sync = new();

    /// <summary>
    /// Logical import name that no file needs to carry, because the resolver maps it to
    /// libraryPath.
    /// </summary>
    internal const string LibraryName = "caldera_pkcs11";
    public const uint ResultOk = 0u;
    public const uint ResultPinIncorrect = 0x000000A0u;
    public const uint ResultPinLocked = 0x000000A4u;
    public const uint ResultUserAlreadyLoggedIn = 0x00000100u;
    public const uint ResultAlreadyInitialized = 0x00000191u;
    public const uint FlagRwSession = 2u;
    public const uint FlagSerialSession = 4u;
    public const uint ObjectCertificate = 1u;
    public const uint ClassPublicKey = 2u;
    public const uint AttributeClass = 0u;
    public const uint AttributeValue = 17u;
    public const uint AttributeId = 258u;
    public const uint AttributeAlwaysAuthenticate = 514u;
    public const uint LoginUserType = 1u;
    public const uint ClassPrivateKey = 3u;
    public const uint ClassCertificate = 1u;
    /// <summary>
    /// Every import uses Cdecl and passes handles, flags and lengths as 32-bit uint.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "C_Initialize", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint Initialize(IntPtr initArgs);
    [DllImport(LibraryName, EntryPoint = "C_Finalize", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FinalizeLibrary(IntPtr reserved);
    [DllImport(LibraryName, EntryPoint = "C_GetSlotList", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint GetSlotList(byte tokenPresent, [Out] uint[]? slotList, ref uint count);
    [DllImport(LibraryName, EntryPoint = "C_OpenSession", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint OpenSession(uint slotId, uint flags, IntPtr application, IntPtr notify, out uint session);
    [DllImport(LibraryName, EntryPoint = "C_CloseSession", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint CloseSession(uint session);
    [DllImport(LibraryName, EntryPoint = "C_Login", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint Login(uint session, uint userType, byte[] pin, uint pinLength);
    [DllImport(LibraryName, EntryPoint = "C_Logout", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint Logout(uint session);
    [DllImport(LibraryName, EntryPoint = "C_FindObjectsInit", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FindObjectsInit(uint session, [In] Pkcs11Attribute[] template, uint count);
    [DllImport(LibraryName, EntryPoint = "C_FindObjects", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FindObjects(uint session, [Out] uint[] objects, uint maxCount, out uint count);
    [DllImport(LibraryName, EntryPoint = "C_FindObjectsFinal", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FindObjectsFinal(uint session);
    [DllImport(LibraryName, EntryPoint = "C_GetAttributeValue", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint GetAttributeValue(uint session, uint obj, [In, Out] Pkcs11Attribute[] template, uint count);
    [DllImport(LibraryName, EntryPoint = "C_SignInit", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SignInit(uint session, ref Pkcs11Mechanism mechanism, uint key);
    [DllImport(LibraryName, EntryPoint = "C_Sign", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint Sign(uint session, byte[] data, uint dataLength, [Out] byte[]? signature, ref uint signatureLength);
    /// <summary>
    /// Pack = 1 lays the fields out with no padding between the 4-byte Type and the pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Pkcs11Attribute
    {
        public uint Type;

        /// <summary>
        /// Points at managed memory the caller pins, which must stay pinned until the native call
        /// returns.
        /// </summary>
        public IntPtr ValuePointer;

        public uint ValueLength;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Pkcs11Mechanism
    {
        public uint Mechanism;

        public IntPtr ParameterPointer;

        public uint ParameterLength;
    }

    public static void ThrowIfError(uint result, string operation)
    {
        if (result == ResultOk) return;
        // Example: result 0xA0 and operation "C_Login" give the message "C_Login non riuscita (CKR
        // 0x000000A0)", with the code kept in the exception.
        throw new Pkcs11Exception(result, $"{operation} non riuscita (CKR 0x{result.ToString("X8")})");
    }
}
