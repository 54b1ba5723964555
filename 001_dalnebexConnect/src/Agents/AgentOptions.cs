/*
 * Builds the agent settings once from IConfiguration, starting from a backend catalog that
 * BuiltinBackendCatalog seeds. Per-backend configuration sections then patch that catalog, or,
 * when no structured settings exist, the older single Model/Endpoint/ApiKey keys do. The
 * constructor resolves the default and per-class backend choices and collects delivered API keys.
 * Only when agents are enabled does it validate the selection and every catalog entry, gathering
 * problems into BackendValidationErrors instead of throwing. Endpoint, Model and CloudApiKey
 * mirror the selected default backend, and the numeric limits are parsed with fallbacks and
 * clamped to fixed ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace dalnebex.Connect.Agents;

public sealed class AgentOptions
{
    public bool Enabled { get; }
    public string Endpoint { get; }
    public string Model { get; }
    public string? CloudApiKey { get; }
    public string DefaultBackend { get; }
    public IReadOnlyDictionary<string, string> ClassBackends { get; }
    public IReadOnlyDictionary<string, AgentBackendDefinition> Backends { get; }
    public IReadOnlyDictionary<string, string> DeliveredApiKeys { get; }
    public IReadOnlyList<string> BackendValidationErrors { get; }
    internal string? InstanceApiKey { get; }
    public int QueueCapacity { get; }
    public int MaxRunsPerMinute { get; }
    public TimeSpan RunDeadline { get; }
    public int FinalizationReserveTokens { get; }
    public int MaxTokensPerCall { get; }
    public int ToolResultMaxChars { get; }

    public AgentOptions(IConfiguration configuration)
    {
        // Only a case-insensitive match of AgentKeys.EnabledValue enables agents; a missing or
        // different value leaves them disabled.
        Enabled = string.Equals(configuration[AgentKeys.Enabled], AgentKeys.EnabledValue, StringComparison.OrdinalIgnoreCase);
        InstanceApiKey = FirstNonEmpty(configuration[AgentKeys.ApiKey]);
        var legacyEndpoint = (configuration[AgentKeys.Endpoint] ?? AgentBackendIds.DefaultCloudEndpoint).TrimEnd('/');
        var legacyModel = configuration[AgentKeys.Model]?.Trim();
        legacyModel = string.IsNullOrWhiteSpace(legacyModel) ? AgentBackendIds.DefaultCloudModel : legacyModel;
        var catalog = BuiltinBackendCatalog.Create();
        var configErrors = new List<string>();
        // Configured sections are applied before the legacy check and the delivered-key check, so
        // both of those see entries added or replaced here.
        ApplyConfiguredBackends(configuration.GetSection(AgentKeys.Backends), catalog, configErrors);
        // Any default, class or backend setting counts as structured configuration and turns the
        // legacy path off entirely.
        var hasStructuredBackendConfiguration = !string.IsNullOrWhiteSpace(configuration[AgentKeys.Default])
            || configuration.GetSection(AgentKeys.Classes).GetChildren().Any()
            || configuration.GetSection(AgentKeys.Backends).GetChildren().Any();
        // Presence alone is enough, even an empty string. Example: only Model set to "m" replaces
        // CloudNative with DefaultCloudEndpoint and model "m", and DefaultBackend becomes
        // CloudNative.
        var hasLegacyOverride = !hasStructuredBackendConfiguration
            && (configuration[AgentKeys.Model] is not null || configuration[AgentKeys.Endpoint] is not null || configuration[AgentKeys.ApiKey] is not null);
        if (hasLegacyOverride)
            catalog[AgentBackendIds.CloudNative] = BuiltinBackendCatalog.CreateLegacy(legacyEndpoint, legacyModel);
        // A whitespace-only default is treated as unset, so the fallback depends on whether the
        // legacy override fired.
        DefaultBackend = FirstNonEmpty(configuration[AgentKeys.Default])
            ?? (hasLegacyOverride ? AgentBackendIds.CloudNative : AgentBackendIds.LocalQwen);
        // Class names are trimmed and lower-cased, backend ids only trimmed, and entries with
        // blank values are dropped without an error.
        ClassBackends = configuration.GetSection(AgentKeys.Classes).GetChildren()
            .Where(child => !string.IsNullOrWhiteSpace(child.Value))
            .ToDictionary(child => child.Key.Trim().ToLowerInvariant(), child => child.Value!.Trim(), StringComparer.Ordinal);
        var deliveredApiKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        // A delivered key must name a catalog entry and hold a value; otherwise an error is
        // recorded and the key is not stored.
        foreach (var delivered in configuration.GetSection(AgentKeys.DeliveredApiKeys).GetChildren())
        {
            if (!catalog.ContainsKey(delivered.Key))
                configErrors.Add(AgentKeys.DeliveredApiKeysPath + ":" + delivered.Key);
            else if (string.IsNullOrWhiteSpace(delivered.Value))
                configErrors.Add(AgentKeys.EmptyDeliveredApiKeyPrefix + delivered.Key);
            else
                deliveredApiKeys[delivered.Key] = delivered.Value!;
        }
        // Parsing and delivered-key errors are gathered regardless, but BackendValidationErrors
        // exposes the collected list only when agents are enabled.
        if (Enabled)
        {
            ValidateSelection(DefaultBackend, ClassBackends, catalog, configErrors);
            foreach (var definition in catalog.Values)
                ValidateBackend(definition, configErrors);
        }
        Backends = catalog;
        DeliveredApiKeys = deliveredApiKeys;
        BackendValidationErrors = Enabled ? configErrors : [];
        // If the default names no catalog entry, which is reported as an error when enabled, the
        // LocalQwen entry supplies Endpoint and Model instead.
        var selected = catalog.TryGetValue(DefaultBackend, out var option) ? option : catalog[AgentBackendIds.LocalQwen];
        Endpoint = selected.Endpoint;
        Model = selected.Model;
        // Key precedence is the instance-wide ApiKey, then the environment variable the selected
        // backend names, then a delivered key for that backend id.
        CloudApiKey = FirstNonEmpty(InstanceApiKey, System.Environment.GetEnvironmentVariable(selected.ApiKeyEnvVar),
            deliveredApiKeys.GetValueOrDefault(selected.Id));
        // Missing or unparsable values take the fallback before clamping. For example,
        // QueueCapacity "100" gives 64, "abc" gives 8, and a deadline of "10" seconds becomes 30.
        QueueCapacity = System.Math.Clamp(Parse(configuration[AgentKeys.QueueCapacity], 8), 1, 64);
        MaxRunsPerMinute = System.Math.Clamp(Parse(configuration[AgentKeys.MaxRunsPerMinute], 6), 1, 60);
        RunDeadline = System.TimeSpan.FromSeconds(System.Math.Clamp(Parse(configuration[AgentKeys.RunDeadlineSeconds], 600), 30, 3600));
        FinalizationReserveTokens = System.Math.Clamp(Parse(configuration[AgentKeys.FinalizationReserveTokens], 4096), 256, 65536);
        MaxTokensPerCall = System.Math.Clamp(Parse(configuration[AgentKeys.MaxTokensPerCall], 4096), 128, 32768);
        ToolResultMaxChars = System.Math.Clamp(Parse(configuration[AgentKeys.ToolResultMaxChars], 6000), 256, 50000);
    }

    private static int Parse(string? value, int fallback) => int.TryParse(value, out var number) ? number : fallback;
    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, or null when none
    /// qualifies.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    /// <summary>
    /// Adds or overrides catalog entries from child sections keyed by backend id. A field a section
    /// leaves out inherits from an existing entry with the same id. A new id must supply every
    /// string field, otherwise Value throws, the error is recorded, and that id is left as it was.
    /// </summary>
    private static void ApplyConfiguredBackends(IConfigurationSection section,
        IDictionary<string, AgentBackendDefinition> catalog, ICollection<string> errors)
    {
        foreach (var backend in section.GetChildren())
        {
            catalog.TryGetValue(backend.Key, out var inherited);
            try
            {
                // Limits fall back to a 90-second timeout, 4096 tokens and one concurrent call,
                // clamped to 5–600, 64–32768 and 1–16. The privacy basis records whether the entry
                // is new or overrides an existing one.
                catalog[backend.Key] = new AgentBackendDefinition(
                    backend.Key,
                    Value(backend, AgentKeys.Transport, inherited?.Transport),
                    Value(backend, AgentKeys.ModelProvider, inherited?.ModelProvider),
                    Value(backend, AgentKeys.Kind, inherited?.Kind),
                    Value(backend, AgentKeys.BackendEndpoint, inherited?.Endpoint).TrimEnd('/'),
                    Value(backend, AgentKeys.BackendModel, inherited?.Model),
                    Value(backend, AgentKeys.ApiKeyEnvVar, inherited?.ApiKeyEnvVar),
                    Value(backend, AgentKeys.Region, inherited?.Region),
                    ParseBool(backend[AgentKeys.ToolCalling], inherited?.ToolCalling ?? false),
                    ParseExtraParams(backend.GetSection(AgentKeys.Params), inherited?.RequiredParams),
                    new AgentBackendLimits(
                        System.Math.Clamp(Parse(backend[AgentKeys.RequestTimeoutSeconds], inherited?.Limits.RequestTimeoutSeconds ?? 90), 5, 600),
                        System.Math.Clamp(Parse(backend[AgentKeys.BackendMaxTokensPerCall], inherited?.Limits.MaxTokensPerCall ?? 4096), 64, 32768),
                        System.Math.Clamp(Parse(backend[AgentKeys.MaxConcurrent], inherited?.Limits.MaxConcurrent ?? 1), 1, 16)),
                    inherited is null ? AgentPrivacyBasis.BackendDeclared : AgentPrivacyBasis.OverrideDeclared);
            }
            catch (System.ArgumentException exception)
            {
                // This also catches the non-scalar param exception from ParseExtraParams, so one
                // bad backend does not stop the rest from loading.
                errors.Add(AgentKeys.InvalidBackendPrefix + backend.Key + AgentKeys.DetailSeparator + exception.Message);
            }
        }
    }

    /// <summary>
    /// Inherited params are cloned so they no longer depend on their source JsonDocument, and
    /// configured keys replace same-named ones. A param with nested children throws
    /// ArgumentException.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonElement>? ParseExtraParams(
        IConfigurationSection section,
        IReadOnlyDictionary<string, JsonElement>? inherited)
    {
        var result = inherited?.ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal)
            ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var param in section.GetChildren())
        {
            if (param.GetChildren().Any())
                throw new System.ArgumentException(AgentKeys.ParamsPath + ":" + param.Key + AgentKeys.ParamsMustBeScalarSuffix);
            // A key with no value becomes an empty string, which ParseJsonScalar keeps as a JSON
            // string.
            var raw = param.Value ?? string.Empty;
            result[param.Key] = ParseJsonScalar(raw);
        }
        return result;
    }

    /// <summary>
    /// Tries bool, then long, then invariant-culture double, then string: "true" gives true, "42"
    /// the number 42, "0.5" the number 0.5, and "abc" the string "abc".
    /// </summary>
    private static JsonElement ParseJsonScalar(string value)
    {
        if (bool.TryParse(value, out var boolean)) return JsonSerializer.SerializeToElement(boolean);
        if (long.TryParse(value, out var number)) return JsonSerializer.SerializeToElement(number);
        if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var floating))
            return JsonSerializer.SerializeToElement(floating);
        return JsonSerializer.SerializeToElement(value);
    }

    /// <summary>
    /// The section's value wins over the fallback; when both are blank it throws, and
    /// ApplyConfiguredBackends records that as an invalid-backend error.
    /// </summary>
    private static string Value(IConfigurationSection section, string key, string? fallback) => FirstNonEmpty(section[key], fallback)
        ?? throw new System.ArgumentException(key + AgentKeys.RequiredSuffix);
    private static bool ParseBool(string? value, bool fallback) => bool.TryParse(value, out var parsed) ? parsed : fallback;

    /// <summary>
    /// A single class mapping can produce both an unknown-class error and an unknown-backend error.
    /// </summary>
    private static void ValidateSelection(string defaultBackend, IReadOnlyDictionary<string, string> classBackends,
        IReadOnlyDictionary<string, AgentBackendDefinition> catalog, ICollection<string> errors)
    {
        if (!catalog.ContainsKey(defaultBackend)) errors.Add(AgentKeys.DefaultPath + AgentKeys.UnknownBackendSuffix + defaultBackend);
        foreach (var (className, backendId) in classBackends)
        {
            if (!AgentClasses.All.Contains(className)) errors.Add(AgentKeys.ClassesPath + AgentKeys.UnknownClassSuffix + className);
            if (!catalog.ContainsKey(backendId)) errors.Add(AgentKeys.UnknownClassBackendPrefix + className + AgentKeys.DetailSeparator + backendId);
        }
    }

    private static void ValidateBackend(AgentBackendDefinition definition, ICollection<string> errors)
    {
        if (!AgentBackendDefinition.AllowedTransports.Contains(definition.Transport))
            errors.Add(AgentKeys.UnsupportedTransportPrefix + definition.Id);
        if (!AgentBackendDefinition.AllowedModelProviders.Contains(definition.ModelProvider))
            errors.Add(AgentKeys.UnsupportedModelProviderPrefix + definition.Id);
        if (!AgentBackendDefinition.AllowedKinds.Contains(definition.Kind))
            errors.Add(AgentKeys.UnsupportedKindPrefix + definition.Id);
        if (definition.Kind == AgentBackendIds.CloudKind
            && (!System.Uri.TryCreate(definition.Endpoint, System.UriKind.Absolute, out var endpointUri)
                || endpointUri.Scheme != System.Uri.UriSchemeHttps))
            errors.Add(AgentKeys.CloudRequiresTlsPrefix + definition.Id);
        // An Isa88-kind backend is accepted only with native transport, the deterministic provider
        // and a concurrency limit of exactly one.
        if (definition.Kind == AgentBackendIds.Isa88 && (definition.Transport != AgentBackendIds.Native
            || definition.ModelProvider != AgentBackendIds.Deterministic
            || definition.Limits.MaxConcurrent != 1))
            errors.Add(AgentKeys.Isa88ClosedPrefix + definition.Id);
        // Model and region are both required and, when either is blank, are reported together as a
        // missing privacy declaration.
        if (string.IsNullOrWhiteSpace(definition.Model) || string.IsNullOrWhiteSpace(definition.Region))
            errors.Add(AgentKeys.MissingPrivacyDeclarationPrefix + definition.Id);
        // Params may not reuse names in ChatCompletionRequest.ReservedPayloadFields.
        foreach (var field in definition.RequiredParams.Keys)
            if (ChatCompletionRequest.ReservedPayloadFields.Contains(field))
                errors.Add(AgentKeys.ReservedParamPrefix + definition.Id + AgentKeys.DetailSeparator + field);
    }
}
