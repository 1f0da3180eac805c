/*
 * Gates use of the program on a native license module, with its settings read from assembly
 * metadata. Load checks the module file's SHA-256 against the embedded fingerprint before loading
 * it, then binds its exports once under a lock. CanUse, HardwareId and Install each call Load
 * first. CanUse combines the module's allowed flag, the decoded state and, when required, the
 * online gate fed with the hardware fingerprint. It turns the listed load and I/O failures into
 * false.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GalbeTor.Core.Licensing;

public static partial class NativeLicenseBridge
{
    /// <summary>
    /// Returns the value of the first metadata attribute with this key, or an empty string when
    /// there is none or its value is null.
    /// </summary>
    private static string AssemblyMetadata(string key) =>
        typeof(NativeLicenseBridge).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value ?? string.Empty;

    /// <summary>
    /// Only the exact value "1" turns licensing on, so missing metadata leaves it off.
    /// </summary>
    public static bool Required =>
        AssemblyMetadata("BetaLicense.Required") == "1";

    public static string Product =>
        AssemblyMetadata("BetaLicense.Product") is { Length: > 0 } product
            ? product : "GalbeTor beta";

    public static Uri Endpoint =>
        new(AssemblyMetadata("BetaLicense.Endpoint") is { Length: > 0 } endpoint
            ? endpoint : "https://license.galbetor.cc/v1/check");

    /// <summary>
    /// Stays zero until every export is bound, so a nonzero value marks a completed load and the
    /// delegates below are only set together with it.
    /// </summary>
    private static IntPtr module;
    private static StateDelegate? stateCall;
    private static AllowedDelegate? allowedCall;
    private static HardwareDelegate? hardwareCall;
    private static InstallDelegate? installCall;
    private static InfoDelegate? infoCall;
    private static readonly object Gate = new();

    public static bool CanUse()
    {
        try
        {
            Load();
            BetaLicenseState state = Read();
            // The && chain short-circuits: the date check and the online gate run only after the
            // module reports 1, and the online check runs only when that gate is required.
            return allowedCall!() == 1 && state.AllowsUse(DateTime.Today) &&
                (!OnlineLicenseGate.Required || OnlineLicenseGate.AllowsUse(state, HardwareId()));
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or BadImageFormatException or
            DllNotFoundException or EntryPointNotFoundException or
            InvalidOperationException)
        {
            // The listed failures, including a missing, unreadable or mismatched module, become a
            // refusal; any other exception still propagates.
            return false;
        }
    }

    public static string HardwareId()
    {
        Load();
        // The native call fills up to 256 bytes. The text stops at the first zero byte, or spans
        // the whole buffer if there is none, so bytes 'A','B',0 give "AB".
        var identifier = new byte[256];
        if (hardwareCall!(identifier, identifier.Length) != 1)
            throw new InvalidOperationException("The hardware fingerprint is unavailable.");
        int end = Array.IndexOf(identifier, (byte)0);
        return Encoding.ASCII.GetString(identifier, 0, end < 0 ? identifier.Length : end);
    }

    public static bool Install(string key)
    {
        // Uses the same length bounds as Normalize but only rejects non-ASCII characters and NUL,
        // since the key is marshalled as an ANSI string; it reports false instead of throwing.
        if (key.Length < 16 || key.Length > 60000 ||
            key.Any(c => c > 127 || c == 0)) return false;
        Load();
        return installCall!(key, key.Length) == 1;
    }

    private static void Load()
    {
        lock (Gate)
        {
            // After a successful load this returns at once; a failed load leaves module zero, so
            // the next call tries again.
            if (module != IntPtr.Zero) return;
            string expected = AssemblyMetadata("BetaLicense.ModuleSha256");
            // A SHA-256 digest in hex is exactly 64 digits; the comparison below ignores case
            // because Convert.ToHexString produces uppercase.
            if (expected.Length != 64 || !expected.All(Uri.IsHexDigit))
                throw new InvalidOperationException("The license module fingerprint is invalid.");
            // The module is looked up in a runtime folder next to this assembly's file.
            string path = Path.Combine(
                Path.GetDirectoryName(typeof(NativeLicenseBridge).Assembly.Location)!,
                "runtime", "galbetor-license.dll");
            string actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The license module fingerprint does not match.");
            IntPtr loaded = NativeLibrary.Load(path);
            try
            {
                stateCall = Export<StateDelegate>(loaded, "galbetor_license_state");
                allowedCall = Export<AllowedDelegate>(loaded, "galbetor_license_allowed");
                hardwareCall = Export<HardwareDelegate>(loaded, "galbetor_license_hardware");
                installCall = Export<InstallDelegate>(loaded, "galbetor_license_install");
                infoCall = Export<InfoDelegate>(loaded, "galbetor_license_info");
                // Assigned last so a partial bind never counts as loaded; the catch frees the
                // handle and rethrows.
                module = loaded;
            }
            catch
            {
                NativeLibrary.Free(loaded);
                throw;
            }
        }
    }

    private static T Export<T>(IntPtr loaded, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(loaded, name));

    /// <summary>
    /// Sequential layout keeps the nine 32-bit ints in declaration order for the state export to
    /// fill by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StateDescription
    {
        public int Size;
        public int Protected;
        public int Registration;
        public int Extended;
        public int DaysLeft;
        public int Year, Month, Day;
        public int Restart;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int StateDelegate(ref StateDescription state);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AllowedDelegate();

    /// <summary>
    /// The buffer's length is passed as capacity, and a return of 1 means success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int HardwareDelegate([Out] byte[] output, int capacity);

    /// <summary>
    /// The Unicode charset marshals each StringBuilder as a UTF-16 buffer, with its capacity passed
    /// next to it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int InfoDelegate(
        StringBuilder registrant,
        int registrantCapacity,
        StringBuilder email,
        int emailCapacity,
        StringBuilder phone,
        int phoneCapacity);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int InstallDelegate(
        [MarshalAs(UnmanagedType.LPStr)] string key,
        int length);
}
