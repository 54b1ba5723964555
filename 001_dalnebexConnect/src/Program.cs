/*
 * Startup helpers for the host: they pick embedded project resources, filter a delivered project
 * JSON down to a fixed allowlist and splice it into the configuration source list, check a RAG
 * archive against a configured SHA-256 before extracting it, and unpack an embedded HMI zip into a
 * versioned directory. The helpers also decide which browser origins, Host headers, loopback agent
 * callers and forwarded-header proxies are accepted. Static hooks let callers replace the
 * configuration, HMI provider, update environment and resource factory. Order matters because RAG
 * preparation reads IMMP keys: the project configuration must already be in the configuration for
 * those keys to come from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.CommandLine;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.FileProviders;
using dalnebex.Connect.Agents;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnosis;
using dalnebex.Connect.Update;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>
        /// AsyncLocal keeps the value per async flow. A value set before a task starts flows into
        /// that task, but a value set inside a child flow does not reach its parent or sibling
        /// flows.
        /// </summary>
        private static readonly AsyncLocal<Action<IConfigurationBuilder>?> earlyConfigurationDecorator = new();
        private static readonly AsyncLocal<Func<IFileProvider?, IFileProvider?>?> embeddedHmiDecorator = new();

        /// <summary>
        /// When set and returning non-null, this factory takes precedence over both built-in
        /// resource sources in CreateEmbeddedProjectResources.
        /// </summary>
        internal static Func<IEmbeddedProjectResources>? EmbeddedProjectResourcesFactory { get; set; }

        internal static Action<IConfigurationBuilder>? EarlyConfigurationDecorator
        {
            get => earlyConfigurationDecorator.Value;
            set => earlyConfigurationDecorator.Value = value;
        }

        internal static Func<IFileProvider?, IFileProvider?>? EmbeddedHmiDecorator
        {
            get => embeddedHmiDecorator.Value;
            set => embeddedHmiDecorator.Value = value;
        }

        /// <summary>
        /// A plain static rather than AsyncLocal, so one value is shared by every flow in the
        /// process.
        /// </summary>
        internal static Func<UpdateEnvironment, UpdateEnvironment>? UpdateEnvironmentDecorator { get; set; }

        internal static UpdateEnvironment DecorateUpdateEnvironment(UpdateEnvironment environment)
        {
            // A null decorator, or one returning null, leaves the environment unchanged.
            return UpdateEnvironmentDecorator?.Invoke(environment) ?? environment;
        }

        /// <summary>
        /// Precedence is the factory result, then a file-system root when one is given, then
        /// resources in the assembly.
        /// </summary>
        internal static IEmbeddedProjectResources CreateEmbeddedProjectResources(string? projectRoot = null)
        {
            var resources = EmbeddedProjectResourcesFactory?.Invoke();
            if (resources != null)
                return resources;
            if (!string.IsNullOrWhiteSpace(projectRoot))
                return new FileSystemEmbeddedProjectResources(projectRoot, null, null);
            return new AssemblyEmbeddedProjectResources();
        }

        /// <summary>
        /// Returns the value after the first case-insensitive --project flag, made absolute against
        /// the current directory. For example, ["--project", "demo"] gives the full path of demo. A
        /// missing value, or a next argument starting with "--", throws. Returns null when the flag
        /// is absent.
        /// </summary>
        internal static string? ResolveProjectRoot(string[] arguments)
        {
            for (int i = 0; i < arguments.Length; i++)
            {
                if (string.Equals(arguments[i], "--project", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= arguments.Length || arguments[i + 1].StartsWith("--", StringComparison.Ordinal))
                        throw new ArgumentException("--project requires a value");
                    return Path.GetFullPath(arguments[i + 1]);
                }
            }
            return null;
        }

        /// <summary>
        /// Only JSON and InvalidDataException failures are turned into a warning and false. Any
        /// other exception still propagates to the caller.
        /// </summary>
        internal static bool TryInsertEmbeddedProjectConfiguration(ConfigurationManager configuration, Stream projectConfig,
            Action<string>? logWarning = null)
        {
            try
            {
                InsertEmbeddedProjectConfiguration(configuration, projectConfig, logWarning);
                return true;
            }
            catch (Exception error) when (error is JsonException || error is InvalidDataException)
            {
                logWarning?.Invoke("Embedded project configuration rejected: " + error.Message + ".");
                return false;
            }
        }

        internal static void InsertEmbeddedProjectConfiguration(ConfigurationManager configuration, Stream projectConfig,
            Action<string>? logWarning = null)
        {
            // Filtering runs first, so only allowlisted keys can ever reach the configuration.
            projectConfig = FilterEmbeddedProjectConfiguration(configuration, projectConfig, logWarning);
            var sources = configuration.Sources;
            // Inserts just after the last JSON source whose path starts with "appsettings". Later
            // sources override earlier ones, so project values beat appsettings but lose to
            // sources added after it. For example, with [appsettings.json,
            // appsettings.Development.json, env, cmdline] the index is 2. With no appsettings
            // source the index is 0, the lowest priority.
            var insertIndex = sources
                .Select((source, index) => (source, index))
                .Where(item => item.source is JsonConfigurationSource jsonSource
                    && (jsonSource.Path?.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase) ?? false))
                .Select(item => item.index + 1)
                .DefaultIfEmpty(0)
                .Max();
            sources.Insert(insertIndex, new JsonStreamConfigurationSource { Stream = projectConfig });
        }

        internal static Stream FilterEmbeddedProjectConfiguration(IConfiguration configuration, Stream projectConfig,
            Action<string>? logWarning = null)
        {
            using var document = JsonDocument.Parse(projectConfig);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Embedded project configuration must be a JSON object.");

            // BACKEND_MODELS keys are checked against this set: the built-in catalog ids plus
            // every key already under AGENTS:BACKENDS in the current configuration. Matching is
            // case-sensitive.
            var knownBackendIds = BuiltinBackendCatalog.Create().Keys.ToHashSet(StringComparer.Ordinal);
            foreach (var backend in configuration.GetSection("AGENTS:BACKENDS").GetChildren())
                knownBackendIds.Add(backend.Key);

            // Values are JsonElement or nested dictionaries, and both serialize back to their JSON
            // form.
            var filtered = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // NameEquals compares exactly, so a differently cased key such as "immp" falls
                // into the ignored branch.
                if (property.NameEquals("IMMP"))
                {
                    if (property.Value.ValueKind == JsonValueKind.Object)
                        filtered["IMMP"] = property.Value.Clone();
                    else
                        logWarning?.Invoke("Embedded project configuration IMMP must be a JSON object; ignored.");
                }
                else if (property.NameEquals("AGENTS"))
                {
                    var agents = FilterDeliveredAgents(property.Value, knownBackendIds, logWarning);
                    // An AGENTS object with nothing valid left is dropped entirely, not written as
                    // an empty object.
                    if (agents.Count > 0)
                        filtered["AGENTS"] = agents;
                }
                else
                {
                    logWarning?.Invoke("Embedded project configuration property '" + property.Name + "' ignored.");
                }
            }
            // The caller gets a new stream holding only the filtered JSON; the input stream has
            // been read by the parser.
            return new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(filtered));
        }

        /// <summary>
        /// Only DEFAULT_BACKEND, MODELS and BACKEND_MODELS survive. DEFAULT_BACKEND is kept as
        /// given, without a trim and without a check against the known backend ids.
        /// </summary>
        private static Dictionary<string, object> FilterDeliveredAgents(JsonElement value,
            IReadOnlySet<string> knownBackendIds, Action<string>? logWarning)
        {
            var agents = new Dictionary<string, object>(StringComparer.Ordinal);
            if (value.ValueKind != JsonValueKind.Object)
            {
                logWarning?.Invoke("Embedded project configuration AGENTS must be a JSON object; ignored.");
                return agents;
            }

            foreach (var property in value.EnumerateObject())
            {
                if (property.NameEquals("DEFAULT_BACKEND"))
                {
                    if (property.Value.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(property.Value.GetString()))
                    {
                        agents[property.Name] = property.Value.GetString()!;
                        continue;
                    }
                    logWarning?.Invoke("Embedded project configuration AGENTS:DEFAULT_BACKEND must be a non-empty string; ignored.");
                }
                else if (property.NameEquals("MODELS"))
                {
                    // A null key set means MODELS entries may use any key.
                    var models = FilterStringMap(property.Value, null, "AGENTS:MODELS", logWarning);
                    if (models.Count > 0)
                        agents[property.Name] = models;
                }
                else if (property.NameEquals("BACKEND_MODELS"))
                {
                    // BACKEND_MODELS entries are dropped unless their key names a known backend.
                    var backendModels = FilterStringMap(property.Value, knownBackendIds, "AGENTS:BACKEND_MODELS", logWarning);
                    if (backendModels.Count > 0)
                        agents[property.Name] = backendModels;
                }
                else
                {
                    logWarning?.Invoke("Embedded project configuration AGENTS property '" + property.Name + "' ignored.");
                }
            }
            return agents;
        }

        /// <summary>
        /// The key check runs before the value check, so an unknown key with a bad value logs only
        /// the unknown-key warning. If the JSON repeats a key, the later valid value overwrites the
        /// earlier one.
        /// </summary>
        private static Dictionary<string, string> FilterStringMap(JsonElement value, IReadOnlySet<string>? allowedKeys,
            string path, Action<string>? logWarning)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (value.ValueKind != JsonValueKind.Object)
            {
                logWarning?.Invoke("Embedded project configuration " + path + " must be a JSON object; ignored.");
                return map;
            }

            foreach (var property in value.EnumerateObject())
            {
                if (allowedKeys != null && !allowedKeys.Contains(property.Name))
                {
                    logWarning?.Invoke($"Embedded project configuration {path} has unknown key '{property.Name}' ignored.");
                }
                else if (property.Value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.Value.GetString()))
                {
                    logWarning?.Invoke($"Embedded project configuration {path} entry '{property.Name}' must be a non-empty string.");
                }
                else
                {
                    map[property.Name] = property.Value.GetString()!;
                }
            }
            return map;
        }

        /// <summary>
        /// Blank or null keys leave the sources untouched.
        /// </summary>
        internal static void InsertRequestyAlias(ConfigurationManager configuration, string? requestyApiKey)
        {
            if (string.IsNullOrWhiteSpace(requestyApiKey))
                return;
            var sources = configuration.Sources;
            // Inserts before the first command-line source, so command-line arguments still
            // override the alias while it overrides every earlier source. For example, with five
            // sources and the command line at index 4, the alias goes to 4 and the command line
            // moves to 5. With no command-line source it is appended last, at the highest
            // priority.
            var insertIndex = sources
                .Select((source, index) => (source, index))
                .Where(item => item.source is CommandLineConfigurationSource)
                .Select(item => item.index)
                .DefaultIfEmpty(sources.Count)
                .Min();
            sources.Insert(insertIndex, new MemoryConfigurationSource
            {
                InitialData = new Dictionary<string, string?> { ["Requesty:ApiKey"] = requestyApiKey }
            });
        }

        /// <summary>
        /// Neither input present gives NoBundle, and exactly one gives a fault. With both present,
        /// the checks run in order: no generation root configured, a 64-character hash, a hash
        /// match, a bundle id and a default model, each failing through FaultWithPrevious.
        /// Extraction happens only after all of them pass.
        /// </summary>
        internal static RagBundleStartupState PrepareRagBundle(IConfiguration configuration, bool hasProjectConfig, Stream? ragZip)
        {
            if (!hasProjectConfig && ragZip == null)
                return RagBundleStartupState.NoBundle;
            if (!hasProjectConfig || ragZip == null)
                return RagBundleStartupState.Faulted("Embedded project configuration and RAG archive must be delivered together.");

            // Bundle state lives in the data root, or, when PROJECT is set, in that validated
            // project's directory under data root/projects.
            var dataRoot = PlatformPaths.ResolveDataRoot(configuration);
            var projectName = configuration["PROJECT"];
            var diagnosisDataDir = string.IsNullOrWhiteSpace(projectName)
                ? dataRoot
                : ProjectPaths.ResolveProjectDataDir(Path.Combine(dataRoot, "projects"),
                    ProjectPaths.ValidateProjectName(projectName));

            if (!string.IsNullOrWhiteSpace(configuration["IMMP:AGENT_RAG_GENERATION_ROOT"]))
                return FaultWithPrevious(diagnosisDataDir, "The RAG generation root must not be configured for an embedded project.");

            var expectedSha256 = configuration["IMMP:AGENT_RAG_SHA256"]?.Trim();
            // A SHA-256 digest in hex is 32 bytes times 2 = 64 characters. The value is trimmed
            // first, and its characters are not checked here; a non-hex string simply fails the
            // comparison below.
            if (string.IsNullOrWhiteSpace(expectedSha256) || expectedSha256.Length != 64)
                return FaultWithPrevious(diagnosisDataDir, "The embedded project configuration has no valid RAG SHA-256.");

            var actualSha256 = ComputeSha256(ragZip);
            // Convert.ToHexString returns uppercase, so the comparison ignores case to accept
            // lowercase configured hashes.
            if (!string.Equals(expectedSha256, actualSha256, StringComparison.OrdinalIgnoreCase))
                return FaultWithPrevious(diagnosisDataDir, "The embedded RAG archive does not match the configured SHA-256.");

            var bundleId = configuration["IMMP:AGENT_RAG_BUNDLE_ID"];
            // Without a configured id, the lowercase archive hash serves as the bundle id.
            if (string.IsNullOrWhiteSpace(bundleId))
                bundleId = actualSha256.ToLowerInvariant();

            var defaultModel = configuration["IMMP:AGENT_DEFAULT_MODEL"]?.Trim();
            if (string.IsNullOrWhiteSpace(defaultModel))
                return FaultWithPrevious(diagnosisDataDir, "The embedded project configuration has no default agent model.");

            return RagBundleExtractor.Extract(ragZip, diagnosisDataDir, bundleId, defaultModel, null);
        }

        /// <summary>
        /// If a previously extracted bundle is recorded for this directory, its id, hash and
        /// generation root travel with the error; otherwise only the error is reported.
        /// </summary>
        private static RagBundleStartupState FaultWithPrevious(string diagnosisDataDir, string error)
        {
            var previous = RagBundleExtractor.ReadActive(diagnosisDataDir);
            if (string.IsNullOrEmpty(previous.ActiveGenerationRoot))
                return RagBundleStartupState.Faulted(error);
            return RagBundleStartupState.Faulted(error, previous.BundleId, previous.RagSha256, previous.ActiveGenerationRoot);
        }

        /// <summary>
        /// StartsWithSegments matches whole segments, so "/gen" and "/gen/x" match but "/general"
        /// does not. The named files match only at the root, ignoring case.
        /// </summary>
        internal static bool IsPrivateArtifactPath(PathString path)
        {
            return path.StartsWithSegments("/user_generated_files", StringComparison.OrdinalIgnoreCase)
                || path.StartsWithSegments("/gen", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/appsettings.json", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/config.json", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/api-key.json", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/project.json", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/configuration.csv", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/bundle_state.json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hashes the whole stream from position 0 whatever the current position is, then restores
        /// that position so later extraction reads from where the caller left it. Non-seekable
        /// streams are refused.
        /// </summary>
        private static string ComputeSha256(Stream stream)
        {
            if (!stream.CanSeek) throw new InvalidDataException("Embedded project RAG archive must be seekable.");
            var start = stream.Position;
            stream.Position = 0;
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            stream.Position = start;
            return hash;
        }

        internal static bool IsMcpClientRemoteAllowed(IPAddress remoteAddress, bool remoteAllowed)
        {
            return remoteAllowed || ApiKeyMiddleware.IsLoopbackAddress(remoteAddress);
        }

        /// <summary>
        /// A null from the redactor becomes an empty string, so callers always get a non-null
        /// result.
        /// </summary>
        internal static string RedactSensitiveQuery(string value)
        {
            return ConfigUrlCredentials.RedactValue(value) ?? string.Empty;
        }

        internal static IReadOnlyList<string> ResolveTrustedOrigins(IConfiguration configuration)
        {
            var configuredOrigins = configuration.GetSection("TRUSTED_ORIGINS").Get<string[]>();
            if (configuredOrigins == null || configuredOrigins.Length == 0)
                return Array.Empty<string>();

            var origins = new List<string>(configuredOrigins.Length);
            foreach (var configuredOrigin in configuredOrigins)
            {
                if (configuredOrigin == null || configuredOrigin.Trim() == "*")
                    continue;
                var origin = NormalizeOrigin(configuredOrigin);
                if (origin != null && !origins.Contains(origin, StringComparer.Ordinal))
                    origins.Add(origin);
            }
            return origins;
        }

        /// <summary>
        /// A missing Origin header, as sent by non-browser clients, is allowed, while a present but
        /// unparseable one is refused. Loopback origins are always allowed, then trusted origins,
        /// then, if enabled, the origin built from the request's own scheme and Host.
        /// </summary>
        internal static bool IsOriginAllowed(string? originHeader, IReadOnlyList<string> trustedOrigins, HostString host,
            string scheme, bool allowSameOrigin)
        {
            if (originHeader == null)
                return true;
            var origin = NormalizeOrigin(originHeader);
            if (origin == null)
                return false;
            if (IsLoopbackOrigin(origin))
                return true;
            foreach (var trustedOrigin in trustedOrigins)
            {
                if (string.Equals(origin, trustedOrigin, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            if (allowSameOrigin && host.HasValue)
            {
                var sameOrigin = NormalizeOrigin(scheme + "://" + host.Value);
                if (sameOrigin != null && string.Equals(origin, sameOrigin, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Ports are ignored. Requests without a Host header, with a loopback name, or with any IP
        /// literal pass. A DNS name must equal the host part of some trusted origin, ignoring case.
        /// </summary>
        internal static bool IsRequestHostAllowed(HostString host, IReadOnlyList<string> trustedOrigins)
        {
            if (!host.HasValue)
                return true;
            if (IsLoopbackHostName(host.Host))
                return true;
            if (IsIpLiteralHostName(host.Host))
                return true;
            foreach (var trustedOrigin in trustedOrigins)
            {
                if (Uri.TryCreate(trustedOrigin, UriKind.Absolute, out var uri)
                    && string.Equals(uri.Host, host.Host, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks run in order: loopback peer, no Origin header, then a local Host. The first
        /// failure sets the refusal text; on success it is empty.
        /// </summary>
        internal static bool IsLocalAgentRequest(HttpContext context, int listenerPort, out string refusal)
        {
            if (!ApiKeyMiddleware.IsLoopbackPeer(context))
            {
                refusal = "Agent requests are only accepted from the local machine.";
                return false;
            }
            if (context.Request.Headers.Origin.Count > 0)
            {
                refusal = "Agent requests must not carry a browser origin.";
                return false;
            }
            if (!IsExpectedLocalHost(context.Request.Host, listenerPort, context.Connection.LocalPort))
            {
                refusal = "Agent requests must address the local listener.";
                return false;
            }
            refusal = string.Empty;
            return true;
        }

        internal static bool IsExpectedLocalHost(HostString host, int listenerPort, int localPort)
        {
            if (!host.HasValue)
                return false;
            var hostName = host.Host;
            var isLocalName = string.Equals(hostName, "localhost", StringComparison.OrdinalIgnoreCase)
                || hostName == "127.0.0.1"
                || hostName == "[::1]";
            if (!isLocalName)
                return false;
            if (host.Port is not int port)
                return true;
            return port == listenerPort || (localPort != 0 && port == localPort);
        }

        /// <summary>
        /// No Origin header means not foreign. An unparseable origin, or a request without a Host,
        /// counts as foreign; otherwise the result is foreign unless the origin equals the
        /// request's own scheme and Host.
        /// </summary>
        internal static bool IsForeignBrowserOrigin(HttpContext context)
        {
            if (context.Request.Headers.Origin.Count == 0)
                return false;
            var origin = NormalizeOrigin(context.Request.Headers.Origin.ToString());
            if (origin == null || !context.Request.Host.HasValue)
                return true;
            var sameOrigin = NormalizeOrigin(context.Request.Scheme + "://" + context.Request.Host.Value);
            return !string.Equals(origin, sameOrigin, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when no proxies are configured or none parse as IP addresses, and bad
        /// entries are skipped silently. The default known proxies and networks are cleared so only
        /// the listed addresses are trusted. ForwardLimit 1 processes just the last forwarded
        /// entry.
        /// </summary>
        internal static ForwardedHeadersOptions? BuildForwardedHeadersOptions(IConfiguration configuration)
        {
            var configuredProxies = configuration.GetSection("FORWARDED_PROXIES").Get<string[]>();
            if (configuredProxies == null || configuredProxies.Length == 0)
                return null;

            var options = new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedHost | ForwardedHeaders.XForwardedProto,
                ForwardLimit = 1
            };
            options.KnownProxies.Clear();
            options.KnownNetworks.Clear();
            foreach (var configuredProxy in configuredProxies)
            {
                if (!string.IsNullOrWhiteSpace(configuredProxy) && IPAddress.TryParse(configuredProxy.Trim(), out var proxy))
                    options.KnownProxies.Add(proxy);
            }
            return options.KnownProxies.Count != 0 ? options : null;
        }

        internal static string? NormalizeOrigin(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            var trimmed = value.Trim().TrimEnd('/');
            if (trimmed.Length == 0 || string.Equals(trimmed, "null", StringComparison.OrdinalIgnoreCase))
                return null;
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.Host.Length <= 0)
                return null;
            return uri.Scheme.ToLowerInvariant() + "://" + uri.Authority.ToLowerInvariant();
        }

        internal static bool IsLoopbackOrigin(string origin)
        {
            return Uri.TryCreate(origin, UriKind.Absolute, out var uri) && IsLoopbackHostName(uri.Host);
        }

        /// <summary>
        /// Brackets are stripped so IPv6 literals like [::1] parse.
        /// </summary>
        internal static bool IsIpLiteralHostName(string? host)
        {
            return !string.IsNullOrEmpty(host) && IPAddress.TryParse(host.Trim('[', ']'), out _);
        }

        private static bool IsLoopbackHostName(string? host)
        {
            if (string.IsNullOrEmpty(host))
                return false;
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                return true;
            var address = host.Trim('[', ']');
            return IPAddress.TryParse(address, out var ipAddress) && IPAddress.IsLoopback(ipAddress);
        }

        /// <summary>
        /// Extraction is keyed by version directory and guarded by a ".extracted" marker written
        /// only after the zip has fully unpacked. An interrupted earlier run leaves no marker, so
        /// the partial directory is deleted and extracted again. Returns null when no archive is
        /// available.
        /// </summary>
        internal static IFileProvider? ExtractEmbeddedHmi(string version, string dataRoot, IStartupProgressSink progress,
            Stream? archiveOverride = null)
        {
            var assembly = typeof(Program).Assembly;
            using var resourceStream = archiveOverride == null ? assembly.GetManifestResourceStream("dalnebex.Connect.hmi.zip") : null;
            var archive = archiveOverride ?? resourceStream;
            if (archive == null)
                return null;

            try
            {
                var hmiDirectory = Path.Combine(dataRoot, "hmi", version);
                var markerPath = Path.Combine(hmiDirectory, ".extracted");
                if (!File.Exists(markerPath))
                {
                    // The size is in MiB (1048576 bytes). Archives over 20 MiB pass true as the
                    // second progress argument.
                    var sizeMb = archive.Length / 1048576d;
                    using (progress.Begin($"Extracting embedded HMI {version} ({sizeMb:F1} MB)...", sizeMb > 20d))
                    {
                        if (Directory.Exists(hmiDirectory))
                            Directory.Delete(hmiDirectory, true);
                        Directory.CreateDirectory(hmiDirectory);
                        using (var zip = new ZipArchive(archive, ZipArchiveMode.Read))
                        {
                            zip.ExtractToDirectory(hmiDirectory, true);
                            File.WriteAllText(markerPath, DateTime.UtcNow.ToString("O"));
                        }
                    }
                    Console.WriteLine("Embedded HMI extracted.");
                }
                // This runs on every start, including when the marker already exists, so a
                // directory missing index.html fails even after a successful extraction.
                if (!File.Exists(Path.Combine(hmiDirectory, "index.html")))
                    throw new InvalidDataException("Embedded HMI in " + hmiDirectory + " has no index.html.");
                return new PhysicalFileProvider(hmiDirectory);
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("Embedded HMI extraction failed: " + error.Message);
                throw;
            }
        }
    }
}
