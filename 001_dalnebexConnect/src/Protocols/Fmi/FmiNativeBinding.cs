using System.Runtime.InteropServices;
using System.Text;

namespace dalnebex.Connect.Protocols.Fmi;

/// <summary>
/// <see cref="IFmiNative"/> over the native co-simulation master (<see cref="FmiNative.LibraryName"/>),
/// loaded on first use. Its C entry points are <c>fmiMaster_*</c>; strings are UTF-8, booleans ints.
/// When the library or an entry point is missing, <see cref="IsAvailable"/> is false and every call
/// returns <see cref="FmiStatus.Fatal"/>.
/// </summary>
public sealed unsafe class FmiNativeBinding : IFmiNative
{
    public static FmiNativeBinding Instance { get; } = new();

    /// <summary>
    /// Load runs at most once, even under concurrent first use. A null result is cached too, so a
    /// missing library is not retried for the rest of the process.
    /// </summary>
    private readonly Lazy<Exports?> _exports = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    private FmiNativeBinding() { }

    public bool IsAvailable => _exports.Value is not null;

    /// <summary>
    /// These are raw function pointers, and calls through them are not checked. Each signature must
    /// match its native export exactly.
    /// </summary>
    private sealed class Exports
    {
        public delegate* unmanaged<long> Create;
        public delegate* unmanaged<long, int> Destroy;
        public delegate* unmanaged<long, byte*, int*, int> AddFmu;
        public delegate* unmanaged<long, double, double, int> Setup;
        public delegate* unmanaged<long, double, int> Step;
        public delegate* unmanaged<long, void> Terminate;
        public delegate* unmanaged<long, int, uint, double, int> SetReal;
        public delegate* unmanaged<long, int, uint, int, int> SetInt;
        public delegate* unmanaged<long, int, uint, int, int> SetBool;
        public delegate* unmanaged<long, int, uint, byte*, int> SetString;
        public delegate* unmanaged<long, int, uint, double*, int> GetReal;
        public delegate* unmanaged<long, int, uint, int*, int> GetInt;
        public delegate* unmanaged<long, int, uint, int*, int> GetBool;
        public delegate* unmanaged<long, int, uint, byte*, int, int> GetString;
        public delegate* unmanaged<long, byte*, int, int> DrainLog;
        public delegate* unmanaged<long, int, uint, double, int> SetStartReal;
        public delegate* unmanaged<long, int, uint, int, int> SetStartInt;
        public delegate* unmanaged<long, int, uint, int, int> SetStartBool;
        public delegate* unmanaged<long, int, uint, byte*, int> SetStartString;
    }

    private static Exports? Load()
    {
        if (!FmiNative.IsSupportedPlatform) return null;
        // The library is resolved relative to this assembly, using the default search paths
        // (null).
        if (!NativeLibrary.TryLoad(FmiNative.LibraryName, typeof(FmiNativeBinding).Assembly, null, out var lib))
            return null;
        try
        {
            // GetExport throws EntryPointNotFoundException for a missing name, so one absent
            // export fails the whole load.
            IntPtr F(string name) => NativeLibrary.GetExport(lib, "fmiMaster_" + name);
            return new Exports
            {
                Create = (delegate* unmanaged<long>)F("Create"),
                Destroy = (delegate* unmanaged<long, int>)F("Destroy"),
                AddFmu = (delegate* unmanaged<long, byte*, int*, int>)F("AddFmu"),
                Setup = (delegate* unmanaged<long, double, double, int>)F("Setup"),
                Step = (delegate* unmanaged<long, double, int>)F("Step"),
                Terminate = (delegate* unmanaged<long, void>)F("Terminate"),
                SetReal = (delegate* unmanaged<long, int, uint, double, int>)F("SetReal"),
                SetInt = (delegate* unmanaged<long, int, uint, int, int>)F("SetInt"),
                SetBool = (delegate* unmanaged<long, int, uint, int, int>)F("SetBool"),
                SetString = (delegate* unmanaged<long, int, uint, byte*, int>)F("SetString"),
                GetReal = (delegate* unmanaged<long, int, uint, double*, int>)F("GetReal"),
                GetInt = (delegate* unmanaged<long, int, uint, int*, int>)F("GetInt"),
                GetBool = (delegate* unmanaged<long, int, uint, int*, int>)F("GetBool"),
                GetString = (delegate* unmanaged<long, int, uint, byte*, int, int>)F("GetString"),
                DrainLog = (delegate* unmanaged<long, byte*, int, int>)F("DrainLog"),
                SetStartReal = (delegate* unmanaged<long, int, uint, double, int>)F("SetStartReal"),
                SetStartInt = (delegate* unmanaged<long, int, uint, int, int>)F("SetStartInt"),
                SetStartBool = (delegate* unmanaged<long, int, uint, int, int>)F("SetStartBool"),
                SetStartString = (delegate* unmanaged<long, int, uint, byte*, int>)F("SetStartString"),
            };
        }
        catch (EntryPointNotFoundException)
        {
            // The library is released again when any export is missing, so a partial binding is
            // never kept.
            NativeLibrary.Free(lib);
            return null;
        }
    }

    private Exports? X => _exports.Value;

    /// <summary>
    /// Appends the NUL terminator the C side expects; a null value becomes an empty string.
    /// </summary>
    private static byte[] Utf8(string value) => Encoding.UTF8.GetBytes((value ?? "") + "\0");

    /// <summary>Reads a UTF-8 string the master writes into a caller buffer; a negative result is the size it needs.</summary>
    private static int ReadString(Func<IntPtr, int, int> call, out string value)
    {
        // Sizes tried are 1024, then after each miss either the size the master asks for or four
        // times the last. Growing by four over eight attempts reaches at most 16 MiB.
        var size = 1024;
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var buffer = new byte[size];
            int written;
            fixed (byte* p = buffer) written = call((IntPtr)p, size);
            // A result equal to the buffer size counts as not fitting.
            if (written >= 0 && written < size)
            {
                value = Encoding.UTF8.GetString(buffer, 0, written);
                return FmiStatus.OK;
            }
            // -1 carries no size hint and only grows the buffer. Anything below -1 is the needed
            // size, used only when it is larger than the current one.
            if (written < -1 && -written > size) size = -written;
            else size *= 4;
        }
        value = "";
        return FmiStatus.Error;
    }

    /// <summary>
    /// 0 means no master, and the worker treats it as a connect failure.
    /// </summary>
    public long MasterCreate() => X is { } x ? x.Create() : 0;
    public int MasterDestroy(long master) => X is { } x ? x.Destroy(master) : FmiStatus.Fatal;

    public int AddFmu(long master, string fmuDirectory, out int fmuIndex)
    {
        fmuIndex = -1;
        if (X is not { } x) return FmiStatus.Fatal;
        var path = Utf8(fmuDirectory);
        int index;
        int rc;
        // The index goes through a pointer to a stack local, which needs no pinning.
        fixed (byte* p = path) rc = x.AddFmu(master, p, &index);
        fmuIndex = index;
        return rc;
    }

    public int Setup(long master, double startTime, double tolerance) => X is { } x ? x.Setup(master, startTime, tolerance) : FmiStatus.Fatal;
    public int Step(long master, double dt) => X is { } x ? x.Step(master, dt) : FmiStatus.Fatal;
    public void Terminate(long master) { if (X is { } x) x.Terminate(master); }

    public int SetReal(long master, int fmu, uint vr, double value) => X is { } x ? x.SetReal(master, fmu, vr, value) : FmiStatus.Fatal;
    public int SetInt(long master, int fmu, uint vr, int value) => X is { } x ? x.SetInt(master, fmu, vr, value) : FmiStatus.Fatal;
    /// <summary>
    /// Booleans cross the boundary as ints, 1 or 0.
    /// </summary>
    public int SetBool(long master, int fmu, uint vr, bool value) => X is { } x ? x.SetBool(master, fmu, vr, value ? 1 : 0) : FmiStatus.Fatal;

    public int GetReal(long master, int fmu, uint vr, out double value)
    {
        value = 0;
        if (X is not { } x) return FmiStatus.Fatal;
        double v;
        var rc = x.GetReal(master, fmu, vr, &v);
        value = v;
        return rc;
    }

    public int GetInt(long master, int fmu, uint vr, out int value)
    {
        value = 0;
        if (X is not { } x) return FmiStatus.Fatal;
        int v;
        var rc = x.GetInt(master, fmu, vr, &v);
        value = v;
        return rc;
    }

    public int GetBool(long master, int fmu, uint vr, out bool value)
    {
        value = false;
        if (X is not { } x) return FmiStatus.Fatal;
        int v;
        var rc = x.GetBool(master, fmu, vr, &v);
        // Any non-zero int reads as true.
        value = v != 0;
        return rc;
    }

    public int SetString(long master, int fmu, uint vr, string value)
    {
        if (X is not { } x) return FmiStatus.Fatal;
        var bytes = Utf8(value);
        fixed (byte* p = bytes) return x.SetString(master, fmu, vr, p);
    }

    public int GetString(long master, int fmu, uint vr, out string value)
    {
        value = "";
        if (X is not { } x) return FmiStatus.Fatal;
        var status = FmiStatus.OK;
        var rc = ReadString((buffer, size) =>
        {
            var n = x.GetString(master, fmu, vr, (byte*)buffer, size);
            // -1 from the master marks a failed read rather than a size request. It is remembered
            // so the result is Error even though ReadString goes on retrying.
            if (n < 0 && n > -2) status = FmiStatus.Error;
            return n;
        }, out value);
        return status != FmiStatus.OK ? status : rc;
    }

    public string DrainLog(long master)
    {
        if (X is not { } x) return "";
        // The status is ignored, so a log that could not be read comes back empty.
        ReadString((buffer, size) => x.DrainLog(master, (byte*)buffer, size), out var log);
        return log;
    }

    public int SetStartReal(long master, int fmu, uint vr, double value) => X is { } x ? x.SetStartReal(master, fmu, vr, value) : FmiStatus.Fatal;
    public int SetStartInt(long master, int fmu, uint vr, int value) => X is { } x ? x.SetStartInt(master, fmu, vr, value) : FmiStatus.Fatal;
    public int SetStartBool(long master, int fmu, uint vr, bool value) => X is { } x ? x.SetStartBool(master, fmu, vr, value ? 1 : 0) : FmiStatus.Fatal;

    public int SetStartString(long master, int fmu, uint vr, string value)
    {
        if (X is not { } x) return FmiStatus.Fatal;
        var bytes = Utf8(value);
        fixed (byte* p = bytes) return x.SetStartString(master, fmu, vr, p);
    }
}
