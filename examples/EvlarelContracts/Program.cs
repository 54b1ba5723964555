// Reads one RSC service contract by reflection: the data a proxy generator consumes.
using System.Reflection;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Hardware.ResourceMonitor.Services.Internal;

// Optional argument: full name of another contract, e.g. Evlarel.Hardware.RealTimeClock.Services.Internal.IRtcService
Type service = args.Length > 0
    ? typeof(ICpuService).Assembly.GetType(args[0], throwOnError: true)!
    : typeof(ICpuService);
// Stops with InvalidOperationException before any output when the chosen type lacks
// RscServiceAttribute.
var rsc = service.GetCustomAttribute<RscServiceAttribute>()
          ?? throw new InvalidOperationException($"{service} is not an RSC service");
Console.WriteLine($"Service:  {service.FullName}");
Console.WriteLine($"Provider: {rsc.Provider}");

// Each public method needs RscMethodAttribute, or the null-forgiving access throws once the loop
// runs; lines print in Index order, not declaration order.
var methods = service.GetMethods()
    .Select(m => (Method: m, Index: m.GetCustomAttribute<RscMethodAttribute>()!.Index))
    .OrderBy(x => x.Index);
foreach (var (m, index) in methods)
{
    var parameters = string.Join(", ", m.GetParameters().Select(p => $"{p.ParameterType.Name} {p.Name}{Limit(p)}"));
    Console.WriteLine($"  [{index}] {m.ReturnType.Name}{Limit(m.ReturnParameter)} {m.Name}({parameters})");
}

// Gives " [MaxStringSize 512]" for a parameter or return value marked with Size 512, and nothing
// when it is unmarked.
static string Limit(ParameterInfo p) =>
    p.GetCustomAttribute<MaxStringSizeAttribute>() is { } max ? $" [MaxStringSize {max.Size}]" : "";
