using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace dalnebex.Connect.Licensing;

/// <summary>Features that need a commercial (annual or lifetime) licence.</summary>
public enum LicenseFeature { Historian, McpGateway, AiAssistant, Agents, CoPilotPrompt, CadImport, JtImport }

/// <summary>Feature keys as written in routes and tool refusals.</summary>
public static class LicenseFeatureKeys
{
    public const string Historian = "historian";
    public const string McpGateway = "mcp";
    public const string AiAssistant = "ai-assistant";
    public const string Agents = "agents";
    public const string CoPilotPrompt = "copilot-prompt";
    public const string CadImport = "cad-import";
    public const string JtImport = "jt-import";
}

/// <summary>Same keys under the name the JT import endpoints use.</summary>
public static class LicenseFeatureId
{
    public const string JtImport = LicenseFeatureKeys.JtImport;
    public const string CadImport = LicenseFeatureKeys.CadImport;
}

public static class LicensedFeatures
{
    public const LicenseFeature CoPilotPrompt = LicenseFeature.CoPilotPrompt;
}

/// <summary>The features the active entitlement grants.</summary>
public sealed record LicenseFeatures(bool Mcp, bool AiAssistant, bool HistorianEnabled, bool AgentsEnabled, bool CadImport, bool JtImport)
{
    public const LicenseFeature Historian = LicenseFeature.Historian;

    public static LicenseFeatures None { get; } = new(false, false, false, false, false, false);

    public static LicenseFeatures All { get; } = new(true, true, true, true, true, true);

    internal static LicenseFeatures For(LicenseEntitlement? entitlement) =>
        entitlement?.State is LicenseState.LicensedAnnual or LicenseState.LicensedLifetime ? All : None;

    public bool Grants(LicenseFeature feature) => feature switch
    {
        LicenseFeature.Historian => HistorianEnabled,
        LicenseFeature.McpGateway => Mcp,
        LicenseFeature.AiAssistant or LicenseFeature.CoPilotPrompt => AiAssistant,
        LicenseFeature.Agents => AgentsEnabled,
        LicenseFeature.CadImport => CadImport,
        LicenseFeature.JtImport => JtImport,
        _ => false
    };
}

public sealed class LicenseFeatureException : Exception
{
    public LicenseFeatureException(string feature)
        : base(LicenseFeatureGate.Message(feature))
    {
        Feature = feature;
    }

    public string Feature { get; }
}

/// <summary>
/// Checks licensed features. A missing <see cref="LicenseService"/> (tests, tools without licensing) is treated
/// as allowed, like the other licence consumers; the host always registers the service.
/// </summary>
public static class LicenseFeatureGate
{
    public const string ErrorAiAssistant = LicenseFeatureKeys.AiAssistant;

    public static bool IsImplemented(LicenseService? license, LicenseFeature feature) =>
        license is null || license.Features.Grants(feature);

    public static bool Allow(LicenseService? license, LicenseFeature feature) => IsImplemented(license, feature);

    public static bool Allowed(LicenseService? license, string feature) =>
        TryParse(feature, out var parsed) ? IsImplemented(license, parsed) : license is null;

    public static bool A(LicenseService? license, string feature) => Allowed(license, feature);

    public static void Require(LicenseService? license, LicenseFeature feature)
    {
        if (!IsImplemented(license, feature)) throw new LicenseFeatureException(Key(feature));
    }

    public static string Message(LicenseFeature feature) => feature switch
    {
        LicenseFeature.Historian => "the historian requires an annual or lifetime dalnebex.Connect license.",
        LicenseFeature.McpGateway => "the MCP gateway requires an annual or lifetime dalnebex.Connect license.",
        LicenseFeature.AiAssistant => "the AI assistant requires an annual or lifetime dalnebex.Connect license.",
        LicenseFeature.Agents => "agents require an annual or lifetime dalnebex.Connect license.",
        LicenseFeature.CoPilotPrompt => "prompts require an annual or lifetime dalnebex.Connect license.",
        LicenseFeature.CadImport => "CAD import requires an annual or lifetime dalnebex.Connect license.",
        LicenseFeature.JtImport => "JT import requires an annual or lifetime dalnebex.Connect license.",
        _ => "this feature requires a dalnebex.Connect license."
    };

    public static string Message(string feature) =>
        TryParse(feature, out var parsed) ? Message(parsed) : $"'{feature}' requires a dalnebex.Connect license.";

    /// <summary>The JSON refusal body tools return.</summary>
    public static object Error(string feature) => new
    {
        error = "license_feature_unavailable",
        feature,
        message = Message(feature)
    };

    public static IResult Refusal(LicenseFeature feature) =>
        Results.Json(Error(Key(feature)), statusCode: StatusCodes.Status403Forbidden);

    public static string Key(LicenseFeature feature) => feature switch
    {
        LicenseFeature.Historian => LicenseFeatureKeys.Historian,
        LicenseFeature.McpGateway => LicenseFeatureKeys.McpGateway,
        LicenseFeature.AiAssistant => LicenseFeatureKeys.AiAssistant,
        LicenseFeature.Agents => LicenseFeatureKeys.Agents,
        LicenseFeature.CoPilotPrompt => LicenseFeatureKeys.CoPilotPrompt,
        LicenseFeature.CadImport => LicenseFeatureKeys.CadImport,
        LicenseFeature.JtImport => LicenseFeatureKeys.JtImport,
        _ => feature.ToString().ToLowerInvariant()
    };

    public static bool TryParse(string? feature, out LicenseFeature parsed)
    {
        foreach (var candidate in Enum.GetValues<LicenseFeature>())
        {
            if (string.Equals(Key(candidate), feature, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.ToString(), feature, StringComparison.OrdinalIgnoreCase))
            {
                parsed = candidate;
                return true;
            }
        }
        parsed = default;
        return false;
    }

    /// <summary>Refuses the endpoints of a route group or route with 403 unless the feature is licensed.</summary>
    public static TBuilder RequireLicenseFeature<TBuilder>(this TBuilder builder, string feature)
        where TBuilder : IEndpointConventionBuilder
    {
        builder.AddEndpointFilter(async (context, next) =>
        {
            var license = context.HttpContext.RequestServices.GetService<LicenseService>();
            if (!Allowed(license, feature))
                return Results.Json(Error(feature), statusCode: StatusCodes.Status403Forbidden);
            return await next(context);
        });
        return builder;
    }
}
