/*
 * Checks Evlarel contracts by value and by reflection: SecurityToken and RscPtr accept a uint and
 * refuse an int, and every interface in the assembly of ICpuService that carries one of the two
 * service attributes must give each method an [RscMethod] with an index unique within that
 * interface, and put [MaxStringSize] on each string parameter and string return. Faults are
 * gathered into one list and asserted empty at the end, so a single run reports all of them.
 */
using System.Reflection;
using Evlarel.Base.Rsc.Commons.Security;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Hardware.ResourceMonitor.Services.Internal;
using Xunit;

namespace dalnebex.Tests.Evlarel;

public class EvlarelContractTests
{
    [Fact]
    public void SecurityToken_RoundTripsUintAndRefusesOtherTypes()
    {
        var token = new SecurityToken(0xDEADBEEFu);
        Assert.True(token.HasValue);
        Assert.Equal(0xDEADBEEFu, token.GetRemotingHeaderValue());

        // The literal 1 is an int, so the constructor must refuse it with ArgumentException.
        Assert.Throws<ArgumentException>(() => new SecurityToken(1));   // int, not uint
        // The default value carries nothing, so HasValue is false.
        Assert.False(default(SecurityToken).HasValue);
    }

    [Fact]
    public void RscPtr_EqualsByValueAndRefusesInt()
    {
        Assert.Equal(new RscPtr(0x10u), new RscPtr(0x10u));
        Assert.NotEqual(new RscPtr(0x10u), new RscPtr(0x20u));
        Assert.Throws<ArgumentException>(() => new RscPtr(5));
    }

    [Fact]
    public void EveryServiceMethod_HasUniqueRscMethodIndexAndBoundedStrings()
    {
        var commons = typeof(RscServiceAttribute).Assembly;
        // The attribute types are found by name; Single throws when a name is absent or appears
        // twice, failing the test.
        var serviceAttributes = new[] { "RscServiceAttribute", "RscComponentServiceAttribute" }
            .Select(n => commons.GetTypes().Single(t => t.Name == n)).ToArray();

        var services = typeof(ICpuService).Assembly.GetTypes()
            .Where(t => t.IsInterface && serviceAttributes.Any(a => t.IsDefined(a, false)))
            .ToList();
        Assert.NotEmpty(services);

        var faults = new List<string>();
        foreach (var service in services)
        {
            var indices = new List<short>();
            foreach (var method in service.GetMethods())
            {
                var rsc = method.GetCustomAttribute<RscMethodAttribute>();
                if (rsc == null) faults.Add($"{service.FullName}.{method.Name}: no [RscMethod]");
                else indices.Add(rsc.Index);

                // The return parameter has no name, which is why the fault text falls back to
                // return.
                foreach (var p in method.GetParameters().Append(method.ReturnParameter))
                    if (IsString(p.ParameterType) && !p.IsDefined(typeof(MaxStringSizeAttribute), false))
                        faults.Add($"{service.FullName}.{method.Name}({p.Name ?? "return"}): string without [MaxStringSize]");
            }
            // Indices are grouped per interface, so the same index in two different interfaces is
            // not a fault.
            foreach (var dup in indices.GroupBy(i => i).Where(g => g.Count() > 1))
                faults.Add($"{service.FullName}: index {dup.Key} used {dup.Count()} times");
        }
        Assert.Empty(faults);
    }

    private static bool IsString(Type t)
    {
        // A ref or out parameter is unwrapped to its element type, so a string passed by reference
        // also needs the size attribute.
        if (t.IsByRef) t = t.GetElementType()!;
        return t == typeof(string) || t == typeof(string[]) || t == typeof(IEnumerator<string>);
    }
}
