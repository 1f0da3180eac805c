// The net48 build only: what .NET Framework lacks and no package fills. The .NET 10 build has
// all of it in its own library and compiles none of this file.
#if NETFRAMEWORK
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace System
{
    public static class Net48Members
    {
        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
            public static double Abs(double value) => Math.Abs(value);
            public static double Atan2(double y, double x) => Math.Atan2(y, x);
            public static double Tan(double x) => Math.Tan(x);
        }

        extension(Math)
        {
            public static double Tau => 2 * Math.PI;
        }

        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(RuntimeInformation)
        {
            /// The platform and architecture of the running process, as .NET names them ("linux-x64").
            public static string RuntimeIdentifier =>
                (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win" : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx" : "linux")
                + "-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        }

        extension(ArgumentNullException)
        {
            public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
            {
                if (argument is null) throw new ArgumentNullException(paramName);
            }
        }

        extension(string)
        {
            public static string Create(IFormatProvider? provider, [InterpolatedStringHandlerArgument(nameof(provider))] FormatHandler handler) => handler.ToString();
        }

        extension(Environment)
        {
            /// Milliseconds of a monotonic clock that does not wrap.
            public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }

        extension(Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        /// Reads a PEM public key (SubjectPublicKeyInfo) of a P-256 key: its last 64 bytes are the point's X and Y.
        public static void ImportFromPem(this ECDsa key, string pem)
        {
            string body = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
            byte[] der = Convert.FromBase64String(body);
            byte[] point = der.AsSpan(der.Length - 65).ToArray();
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = point.AsSpan(1, 32).ToArray(), Y = point.AsSpan(33, 32).ToArray() }
            });
        }
    }

    /// Builds an interpolated string with the given format provider (string.Create's handler).
    [InterpolatedStringHandler]
    public readonly struct FormatHandler(int literalLength, int formattedCount, IFormatProvider? provider)
    {
        private readonly StringBuilder text = new(literalLength + 8 * formattedCount);

        public void AppendLiteral(string value) => text.Append(value);
        public void AppendFormatted<T>(T value, string? format = null) =>
            text.Append(value is IFormattable formattable ? formattable.ToString(format, provider) : value?.ToString());
        public override string ToString() => text.ToString();
    }

    /// A calendar date: the members the catalogues and the PDF options use.
    public readonly record struct DateOnly(DateTime Date)
    {
        public static DateOnly FromDateTime(DateTime value) => new(value.Date);

        public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
        {
            bool parsed = DateTime.TryParseExact(s, format, provider, style, out var value);
            result = new(value.Date);
            return parsed;
        }

        public static bool operator <(DateOnly a, DateOnly b) => a.Date < b.Date;
        public static bool operator >(DateOnly a, DateOnly b) => a.Date > b.Date;
        public static bool operator <=(DateOnly a, DateOnly b) => a.Date <= b.Date;
        public static bool operator >=(DateOnly a, DateOnly b) => a.Date >= b.Date;
    }
}

namespace System.Runtime.InteropServices
{
    public delegate IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    /// Loads a native library by path: LoadLibrary on Windows, dlopen elsewhere (Mono).
    public static class NativeLibrary
    {
        private static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static IntPtr Load(string path)
        {
            IntPtr handle = Windows ? LoadLibrary(path) : dlopen(path, 2);
            return handle != IntPtr.Zero ? handle : throw new DllNotFoundException(path);
        }

        public static void Free(IntPtr handle)
        {
            if (Windows) FreeLibrary(handle);
            else dlclose(handle);
        }

        public static IntPtr GetExport(IntPtr handle, string name)
        {
            IntPtr export = Windows ? GetProcAddress(handle, name) : dlsym(handle, name);
            return export != IntPtr.Zero ? export : throw new EntryPointNotFoundException(name);
        }

        /// .NET Framework has no resolver hook: a DllImport name binds to the library that Load
        /// already mapped under that name, so the resolver is not kept.
        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver) { }

        [DllImport("kernel32", CharSet = CharSet.Unicode)] private static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32")] private static extern bool FreeLibrary(IntPtr handle);
        [DllImport("kernel32", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr handle, string name);
        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string path, int flags);
        [DllImport("libdl.so.2")] private static extern int dlclose(IntPtr handle);
        [DllImport("libdl.so.2")] private static extern IntPtr dlsym(IntPtr handle, string name);
    }
}

namespace System.Collections.Generic
{
    /// A read-only view of a set; on net48 HashSet<T> does not implement the interface, so this
    /// is a class that a HashSet<T> converts to.
    public sealed class IReadOnlySet<T>(HashSet<T> set) : IReadOnlyCollection<T>
    {
        public int Count => set.Count;
        public bool Contains(T item) => set.Contains(item);
        public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => set.GetEnumerator();
        public static implicit operator IReadOnlySet<T>?(HashSet<T>? set) => set is null ? null : new(set);
    }
}
#endif
