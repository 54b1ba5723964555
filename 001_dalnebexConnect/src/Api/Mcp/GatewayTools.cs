/*
 * Exposes the gateway itself as MCP tools. Static tables define four read tools and one write
 * tool, each with its schema parsed once. Snapshot hands out fresh copies of these tools and adds
 * the write tool only while the configuration's McpAllowWrite is true. CallAsync runs Call, which
 * checks the licence, dispatches on the tool name and turns any ArgumentException raised by
 * argument checks into an error result. Successful writes are counted per session in a concurrent
 * dictionary until ReleaseSession drops the entry. Signal values are read from and written to the
 * SignalStore, and ConvertValue fits a JSON value to the type the signal currently holds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Protocol;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Api.Mcp
{
    /// <summary>
    /// The gateway's own MCP tools: status, the configured interfaces and the live signal
    /// values of the <see cref="SignalStore"/>, plus one signal write that is offered only
    /// while the configuration allows MCP writes. Browser (viewer) tools are not here; they
    /// are projected by <see cref="McpToolProxy"/> from the web catalog.
    /// </summary>
    public sealed class GatewayTools
    {
        /// <summary>
        /// Names are compared ordinally (case-sensitive) by KnownNames, WriteNames and the switch
        /// in Call.
        /// </summary>
        public const string StatusTool = "gateway_status";
        public const string InterfacesListTool = "interfaces_list";
        public const string SignalsListTool = "signals_list";
        public const string SignalsReadTool = "signals_read";
        public const string SignalWriteTool = "signal_write";

        /// <summary>Origin tag of values written through the gateway tools.</summary>
        public const string WriteOrigin = "mcp";

        /// <summary>
        /// The schema text in ReadTools repeats 2000 and 200 as literals, so these limits and the
        /// schemas must be changed together.
        /// </summary>
        private const int DefaultListLimit = 200;
        private const int MaxListLimit = 2000;
        private const int MaxReadNames = 200;

        /// <summary>
        /// Web defaults give camelCase names on output and case-insensitive property matching on
        /// input.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private static readonly Tool[] ReadTools =
        {
            Define(StatusTool,
                "Connect gateway status: configured interfaces, signal count, whether MCP writes are allowed.",
                """{"type":"object","properties":{}}""", readOnly: true),
            Define(InterfacesListTool,
                "Lists the configured PLC/robot/MQTT interfaces (id, name, type, enabled) and how many signals each maps.",
                """{"type":"object","properties":{}}""", readOnly: true),
            Define(SignalsListTool,
                "Lists the live signals of the gateway with their type and current value. Optional case-insensitive name filter.",
                """{"type":"object","properties":{"filter":{"type":"string","description":"Substring of the signal name (case-insensitive)"},"limit":{"type":"integer","minimum":1,"maximum":2000,"description":"Maximum number of signals (default 200)"}}}""",
                readOnly: true),
            Define(SignalsReadTool,
                "Reads the current values of the named signals.",
                """{"type":"object","properties":{"names":{"type":"array","items":{"type":"string"},"maxItems":200,"description":"Signal names"}},"required":["names"]}""",
                readOnly: true),
        };

        /// <summary>
        /// Kept apart from ReadTools so Snapshot can leave this tool out while writes are off.
        /// </summary>
        private static readonly Tool[] WriteTools =
        {
            Define(SignalWriteTool,
                "Writes one signal value through the gateway (bool, number or string, matching the signal type). Only available while MCP writes are allowed.",
                """{"type":"object","properties":{"name":{"type":"string","description":"Signal name"},"value":{"description":"New value: boolean, number or string"}},"required":["name","value"]}""",
                readOnly: false),
        };

        /// <summary>
        /// Includes signal_write even while writes are off, so IsKnown stays true for it;
        /// WriteSignal therefore checks WritesAllowed itself.
        /// </summary>
        private static readonly HashSet<string> KnownNames =
            new(ReadTools.Concat(WriteTools).Select(static tool => tool.Name), StringComparer.Ordinal);

        private static readonly HashSet<string> WriteNames =
            new(WriteTools.Select(static tool => tool.Name), StringComparer.Ordinal);

        private readonly SignalStore _signals;
        private readonly ConfigStore _config;
        private readonly LicenseService? _license;
        /// <summary>
        /// Session id to count of successful writes; an entry is removed only by ReleaseSession.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _sessionWrites = new(StringComparer.Ordinal);

        public GatewayTools(SignalStore signals, ConfigStore config, LicenseService? license = null)
        {
            _signals = signals;
            _config = config;
            _license = license;
        }

        /// <summary>True while the configuration allows MCP clients to write.</summary>
        public bool WritesAllowed => _config.Config?.McpAllowWrite == true;

        /// <summary>True when <paramref name="name"/> is one of the gateway's own tools.</summary>
        public static bool IsKnown(string name) => name is not null && KnownNames.Contains(name);

        /// <summary>True when <paramref name="name"/> is a gateway tool that changes a value.</summary>
        public static bool IsWrite(string name) => name is not null && WriteNames.Contains(name);

        /// <summary>The read-only gateway tools (copies; callers may keep them).</summary>
        public static IEnumerable<Tool> ReadOnlySnapshot() => ReadTools.Select(Copy).ToList();

        /// <summary>The tools a session sees now: the read tools, and the write tool while writes are allowed.
        /// A fresh list each call, so callers may add to it.</summary>
        public IList<Tool> Snapshot()
        {
            // Each tool is copied with a cloned schema, so a caller changing a returned Tool
            // cannot alter the static tables.
            var tools = ReadTools.Select(Copy).ToList();
            if (WritesAllowed)
            {
                tools.AddRange(WriteTools.Select(Copy));
            }

            return tools;
        }

        public ValueTask<ListToolsResult> ListToolsAsync(CancellationToken ct = default)
        {
            // Cancellation is checked only before the work; the call itself runs synchronously.
            ct.ThrowIfCancellationRequested();
            return ValueTask.FromResult(new ListToolsResult { Tools = Snapshot() });
        }

        public ValueTask<CallToolResult> CallAsync(CallToolRequestParams request, string? sessionId, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var result = Call(request);
            // Only calls with a session id, a write tool name and a non-error result are counted:
            // a refused write, an unknown signal or a failed argument check adds nothing. Direct
            // calls to Call are never counted.
            if (sessionId is not null && IsWrite(request.Name) && result.IsError != true)
            {
                _sessionWrites.AddOrUpdate(sessionId, 1, static (_, count) => count + 1);
            }

            return ValueTask.FromResult(result);
        }

        /// <summary>Forgets what was kept for a closed session.</summary>
        public void ReleaseSession(string sessionId) => _sessionWrites.TryRemove(sessionId, out _);

        /// <summary>Writes made by one session through <see cref="SignalWriteTool"/>.</summary>
        public int SessionWriteCount(string sessionId) => _sessionWrites.TryGetValue(sessionId, out var count) ? count : 0;

        public CallToolResult Call(CallToolRequestParams request)
        {
            // With no licence service the check is skipped and every tool is served.
            if (_license is not null && !_license.GatewayAllowed)
            {
                return Error(LicenseService.LicenseRequiredMessage);
            }

            // Missing arguments become an empty dictionary, so each tool's own checks produce the
            // missing-argument message.
            var args = request.Arguments ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            try
            {
                return request.Name switch
                {
                    StatusTool => Json(BuildStatus()),
                    InterfacesListTool => Json(new { interfaces = ListInterfaces() }),
                    SignalsListTool => ListSignals(args),
                    SignalsReadTool => ReadSignals(args),
                    SignalWriteTool => WriteSignal(args),
                    _ => Error("unknown gateway tool: " + request.Name),
                };
            }
            catch (ArgumentException exception)
            {
                // Only ArgumentException becomes an error result; any other exception reaches the
                // caller.
                return Error(exception.Message);
            }
        }

        public static CallToolResult Error(string message) => new()
        {
            Content = [new TextContentBlock { Text = message }],
            IsError = true,
        };

        public static CallToolResult Json(object value) => new()
        {
            Content = [new TextContentBlock { Text = JsonSerializer.Serialize(value, JsonOptions) }],
            IsError = false,
        };

        /// <summary>The refusal an MCP client sees while no valid licence admits the gateway.</summary>
        public static string LicenseRequiredMessage(int port) =>
            LicenseService.LicenseRequiredMessage + " Open http://localhost:" + port.ToString(CultureInfo.InvariantCulture) + "/ to activate.";

        /// <summary>The part of the server instructions that explains the gateway's own tools.</summary>
        public static string ConfigToolsInstructions() =>
            "\n\nGateway tools: " + StatusTool + " (state of the gateway), " + InterfacesListTool
            + " (configured interfaces), " + SignalsListTool + " (signals with type and value, optional filter) and "
            + SignalsReadTool + " (values of named signals) only read. " + SignalWriteTool
            + " writes one signal and is listed only while writes are allowed in the Connect settings.";

        /// <summary>
        /// gatewayAllowed reads true when no licence service is present; a null configuration
        /// reports zero interfaces.
        /// </summary>
        private object BuildStatus() => new
        {
            gatewayAllowed = _license?.GatewayAllowed ?? true,
            writesAllowed = WritesAllowed,
            interfaces = _config.Config?.Interfaces?.Count ?? 0,
            signals = _signals.GetAllNames().Count,
            configRevision = _config.Revision,
        };

        /// <summary>
        /// A null configuration or interface list gives an empty list, and an interface with null
        /// Signals counts 0.
        /// </summary>
        private IReadOnlyList<object> ListInterfaces() =>
            (_config.Config?.Interfaces ?? new List<InterfaceConfig>())
            .Select(static item => (object)new
            {
                id = item.Id,
                name = item.Name,
                type = item.Type,
                enabled = item.Enabled,
                signals = item.Signals?.Count ?? 0,
            })
            .ToList();

        private CallToolResult ListSignals(IDictionary<string, JsonElement> args)
        {
            // A null or empty filter keeps every signal.
            var filter = OptionalString(args, "filter");
            var limit = DefaultListLimit;
            if (args.TryGetValue("limit", out var limitElement))
            {
                // The limit must be a JSON number that fits Int32 within 1..2000: 2.5 fails
                // TryGetInt32 and 5000 fails the range check, and both throw.
                if (limitElement.ValueKind != JsonValueKind.Number || !limitElement.TryGetInt32(out limit)
                    || limit < 1 || limit > MaxListLimit)
                {
                    throw new ArgumentException("limit must be an integer between 1 and " + MaxListLimit + ".");
                }
            }

            var types = _signals.GetAllTypes();
            // Sorting ordinally makes the truncated set stable; total counts all matches before
            // Take. For example, 350 matches with limit 200 give 200 signals, total 350 and
            // truncated true.
            var names = _signals.GetAllNames()
                .Where(name => string.IsNullOrEmpty(filter) || name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .OrderBy(static name => name, StringComparer.Ordinal)
                .ToList();
            var signals = names.Take(limit)
                .Select(name => new
                {
                    name,
                    type = types.TryGetValue(name, out var type) ? type : null,
                    value = _signals.Get(name),
                    initialized = _signals.IsInitialized(name),
                })
                .ToList();
            return Json(new { total = names.Count, truncated = names.Count > limit, signals });
        }

        private CallToolResult ReadSignals(IDictionary<string, JsonElement> args)
        {
            // The count is checked before enumerating, so more than 200 names are refused without
            // reading any of them.
            if (!args.TryGetValue("names", out var namesElement) || namesElement.ValueKind != JsonValueKind.Array)
            {
                throw new ArgumentException("names must be an array of signal names.");
            }

            if (namesElement.GetArrayLength() > MaxReadNames)
            {
                throw new ArgumentException("at most " + MaxReadNames + " names may be read at once.");
            }

            var values = new List<object>();
            foreach (var item in namesElement.EnumerateArray())
            {
                // One bad element aborts the whole read with an error, even if earlier names were
                // valid.
                if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                {
                    throw new ArgumentException("every name must be a non-empty string.");
                }

                var name = item.GetString()!;
                // Unknown names are reported with found false instead of failing the call.
                values.Add(_signals.IsRegistered(name)
                    ? new { name, found = true, type = _signals.GetType(name), value = _signals.Get(name) }
                    : new { name, found = false, type = (string?)null, value = (object?)null });
            }

            return Json(new { signals = values });
        }

        private CallToolResult WriteSignal(IDictionary<string, JsonElement> args)
        {
            // Checked again here because Call dispatches signal_write by name even when Snapshot
            // did not list it.
            if (!WritesAllowed)
            {
                return Error("Writes through MCP are switched off in the Connect settings.");
            }

            var name = OptionalString(args, "name");
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("name must be a non-empty signal name.");
            }

            if (!_signals.IsRegistered(name))
            {
                return Error("unknown signal: " + name);
            }

            if (!args.TryGetValue("value", out var valueElement))
            {
                throw new ArgumentException("value is required.");
            }

            // The current value and the PLC type decide which CLR type the JSON value becomes.
            var value = ConvertValue(valueElement, _signals.GetType(name), _signals.Get(name));
            // The store may refuse the write; a refusal without a code is reported as "rejected".
            var admission = _signals.Set(name, value, WriteOrigin);
            if (!admission.IsAdmitted)
            {
                return Error("write refused (" + (admission.Code ?? "rejected") + "): " + name);
            }

            // The value in the reply is read back from the store after the write.
            return Json(new { name, written = true, value = _signals.Get(name) });
        }

        /// <summary>Converts a JSON value to the CLR type the signal holds now (bool, int, float, string).</summary>
        internal static object ConvertValue(JsonElement value, string? plcType, object? current)
        {
            // Number trace: a current float, or a current that is not a double with a PLC type
            // containing real, float or double, gives a float (e.g. null current with "REAL"). A
            // current double gives a double. Otherwise 42 gives an int, while 3.5 or 3000000000
            // (beyond Int32) gives a double.
            switch (value.ValueKind)
            {
                case JsonValueKind.True:
                case JsonValueKind.False:
                    // A null current accepts a boolean; any non-bool current refuses it.
                    if (current is not null and not bool)
                    {
                        throw new ArgumentException("the signal does not hold a boolean value.");
                    }

                    return value.GetBoolean();
                case JsonValueKind.Number:
                    if (current is bool)
                    {
                        throw new ArgumentException("the signal holds a boolean value.");
                    }

                    if (current is float || (current is not double && IsFloatType(plcType)))
                    {
                        return value.GetSingle();
                    }

                    if (current is double)
                    {
                        return value.GetDouble();
                    }

                    if (value.TryGetInt32(out var integer))
                    {
                        return integer;
                    }

                    return value.GetDouble();
                case JsonValueKind.String:
                    // A string is taken only when the current value is null or a string, so "5"
                    // written to an int signal is refused.
                    if (current is null or string)
                    {
                        return value.GetString()!;
                    }

                    throw new ArgumentException("the signal does not hold a string value.");
                default:
                    throw new ArgumentException("value must be a boolean, number or string.");
            }
        }

        /// <summary>
        /// Case-insensitive substring match, so "REAL", "LReal" and "Float32" all count as floating
        /// point.
        /// </summary>
        private static bool IsFloatType(string? plcType) =>
            plcType is not null
            && (plcType.Contains("real", StringComparison.OrdinalIgnoreCase)
                || plcType.Contains("float", StringComparison.OrdinalIgnoreCase)
                || plcType.Contains("double", StringComparison.OrdinalIgnoreCase));

        private static string? OptionalString(IDictionary<string, JsonElement> args, string key)
        {
            // An absent key or JSON null gives null; any other non-string kind throws.
            if (!args.TryGetValue(key, out var element) || element.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            if (element.ValueKind != JsonValueKind.String)
            {
                throw new ArgumentException(key + " must be a string.");
            }

            return element.GetString();
        }

        private static Tool Define(string name, string description, string schema, bool readOnly)
        {
            // The document is disposed when the method ends, so the root element is cloned to
            // outlive it.
            using var document = JsonDocument.Parse(schema);
            return new Tool
            {
                Name = name,
                Description = description,
                InputSchema = document.RootElement.Clone(),
                Annotations = new ToolAnnotations { ReadOnlyHint = readOnly, DestructiveHint = !readOnly ? false : null },
            };
        }

        /// <summary>
        /// The schema is cloned and the annotations rebuilt, so the copy shares no mutable parts
        /// with the static tool.
        /// </summary>
        private static Tool Copy(Tool tool) => new()
        {
            Name = tool.Name,
            Description = tool.Description,
            InputSchema = tool.InputSchema.Clone(),
            Annotations = tool.Annotations is null
                ? null
                : new ToolAnnotations
                {
                    ReadOnlyHint = tool.Annotations.ReadOnlyHint,
                    DestructiveHint = tool.Annotations.DestructiveHint,
                },
        };
    }
}
