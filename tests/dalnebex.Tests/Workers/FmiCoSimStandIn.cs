// Stands in for the native FMI co-simulation master libfmi2.so.0 (IFmiNative / FmiNativeBinding): it "loads" the
// extracted FMU by reading its modelDescription.xml, holds every variable's value by value reference (typed from the
// description, started from its start values), checks types, causality and the setup order the way the master does,
// and advances the model with a step rule the test gives it. Written from the callers in FmiWorker.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using dalnebex.Connect.Protocols.Fmi;

namespace dalnebex.Tests.Workers;

internal sealed class FmiCoSimStandIn : IFmiNative
{
    internal sealed class Model
    {
        public required string Directory;
        public readonly Dictionary<uint, object> Values = [];
        public readonly Dictionary<uint, string> Types = [];
        public readonly Dictionary<uint, string> Causality = [];
        public readonly Dictionary<string, uint> ByName = new(StringComparer.Ordinal);
        public bool SetUp;
        public double Time;
        public readonly StringBuilder Log = new();
        public object this[string name] { get => Values[ByName[name]]; set => Values[ByName[name]] = value; }
    }

    private readonly ConcurrentDictionary<long, Model> _masters = new();
    private long _next;

    /// <summary>The model's dynamics: called once per step with the model and the step size.</summary>
    public Action<Model, double> StepRule { get; set; } = (_, _) => { };
    /// <summary>When set and it returns true, the step fails with Error (the FMU's own failure).</summary>
    public Func<Model, bool>? FailStep { get; set; }
    /// <summary>When set, AddFmu fails with LoadFailed and this text in the log.</summary>
    public string? LoadFailureLog { get; set; }

    public int AddFmuCount;
    public readonly ConcurrentQueue<string> Calls = new();
    public Model? Last { get; private set; }

    public bool IsAvailable => true;

    public long MasterCreate()
    {
        long id = Interlocked.Increment(ref _next);
        _masters[id] = new Model { Directory = "" };
        return id;
    }

    public int MasterDestroy(long master) => _masters.TryRemove(master, out _) ? FmiStatus.OK : FmiStatus.Error;

    public int AddFmu(long master, string fmuDirectory, out int fmuIndex)
    {
        fmuIndex = -1;
        Interlocked.Increment(ref AddFmuCount);
        if (!_masters.TryGetValue(master, out var m)) return FmiStatus.Fatal;
        if (LoadFailureLog != null) { m.Log.AppendLine(LoadFailureLog); return FmiStatus.LoadFailed; }
        var path = Path.Combine(fmuDirectory, "modelDescription.xml");
        if (!File.Exists(path)) { m.Log.AppendLine("cannot open " + path); return FmiStatus.LoadFailed; }
        var root = XDocument.Load(path).Root!;
        if (string.IsNullOrEmpty((string?)root.Attribute("instantiationToken"))) { m.Log.AppendLine("no instantiationToken"); return FmiStatus.LoadFailed; }
        var fresh = new Model { Directory = fmuDirectory };
        foreach (var v in root.Element("ModelVariables")!.Elements())
        {
            uint vr = uint.Parse((string)v.Attribute("valueReference")!, CultureInfo.InvariantCulture);
            string type = v.Name.LocalName;
            string? start = (string?)v.Attribute("start") ?? (string?)v.Element("Start")?.Attribute("value");
            fresh.Types[vr] = type;
            fresh.Causality[vr] = (string?)v.Attribute("causality") ?? "local";
            fresh.ByName[(string)v.Attribute("name")!] = vr;
            fresh.Values[vr] = type switch
            {
                "Float64" or "Float32" => double.Parse(start ?? "0", CultureInfo.InvariantCulture),
                "Int32" or "Enumeration" => int.Parse(start ?? "0", CultureInfo.InvariantCulture),
                "Boolean" => start == "true",
                _ => start ?? "",
            };
        }
        _masters[master] = fresh;
        Last = fresh;
        fmuIndex = 0;
        return FmiStatus.OK;
    }

    private int Put(long master, int fmu, uint vr, object value, string[] types, bool start)
    {
        if (!_masters.TryGetValue(master, out var m) || fmu != 0) return FmiStatus.Fatal;
        if (!m.Types.TryGetValue(vr, out var t) || !types.Contains(t)) { m.Log.AppendLine($"vr {vr}: wrong type"); return FmiStatus.Error; }
        // Start values go in before setup only; afterwards only inputs and parameters take values.
        if (start == m.SetUp) return FmiStatus.Error;
        if (!start && m.Causality[vr] is not ("input" or "parameter")) return FmiStatus.Error;
        m.Values[vr] = value;
        Calls.Enqueue($"{(start ? "SetStart" : "Set")} {vr}={Convert.ToString(value, CultureInfo.InvariantCulture)}");
        return FmiStatus.OK;
    }

    private int Take<T>(long master, int fmu, uint vr, string[] types, out T value)
    {
        value = default!;
        if (!_masters.TryGetValue(master, out var m) || fmu != 0 || !m.SetUp) return FmiStatus.Fatal;
        if (!m.Types.TryGetValue(vr, out var t) || !types.Contains(t)) return FmiStatus.Error;
        value = (T)m.Values[vr];
        return FmiStatus.OK;
    }

    private static readonly string[] Reals = ["Float64", "Float32"], Ints = ["Int32", "Enumeration"], Bools = ["Boolean"], Strings = ["String"];

    public int Setup(long master, double startTime, double tolerance)
    {
        if (!_masters.TryGetValue(master, out var m) || m.Types.Count == 0) return FmiStatus.Fatal;
        m.SetUp = true;
        m.Time = startTime;
        Calls.Enqueue("Setup");
        return FmiStatus.OK;
    }

    public int Step(long master, double dt)
    {
        if (!_masters.TryGetValue(master, out var m) || !m.SetUp) return FmiStatus.Fatal;
        if (FailStep?.Invoke(m) == true) { m.Log.AppendLine("solver failed at t=" + m.Time.ToString(CultureInfo.InvariantCulture)); return FmiStatus.Error; }
        StepRule(m, dt);
        m.Time += dt;
        return FmiStatus.OK;
    }

    public void Terminate(long master) { if (_masters.TryGetValue(master, out var m)) m.SetUp = false; }
    public int SetReal(long master, int fmu, uint vr, double value) => Put(master, fmu, vr, value, Reals, false);
    public int SetInt(long master, int fmu, uint vr, int value) => Put(master, fmu, vr, value, Ints, false);
    public int SetBool(long master, int fmu, uint vr, bool value) => Put(master, fmu, vr, value, Bools, false);
    public int SetString(long master, int fmu, uint vr, string value) => Put(master, fmu, vr, value, Strings, false);
    public int GetReal(long master, int fmu, uint vr, out double value) => Take(master, fmu, vr, Reals, out value);
    public int GetInt(long master, int fmu, uint vr, out int value) => Take(master, fmu, vr, Ints, out value);
    public int GetBool(long master, int fmu, uint vr, out bool value) => Take(master, fmu, vr, Bools, out value);
    public int GetString(long master, int fmu, uint vr, out string value) => Take(master, fmu, vr, Strings, out value);
    public int SetStartReal(long master, int fmu, uint vr, double value) => Put(master, fmu, vr, value, Reals, true);
    public int SetStartInt(long master, int fmu, uint vr, int value) => Put(master, fmu, vr, value, Ints, true);
    public int SetStartBool(long master, int fmu, uint vr, bool value) => Put(master, fmu, vr, value, Bools, true);
    public int SetStartString(long master, int fmu, uint vr, string value) => Put(master, fmu, vr, value, Strings, true);

    public string DrainLog(long master)
    {
        if (!_masters.TryGetValue(master, out var m)) return "";
        var s = m.Log.ToString();
        m.Log.Clear();
        return s;
    }
}
