using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace dalnebex.Connect.Api.Mcp;

/// <summary>One step of a test run that can act on the viewer, with the class it can reach.</summary>
/// <param name="CaseIndex">Index of the case document; -1 when the run itself could not be read.</param>
/// <param name="StepIndex">Index of the step inside its case; -1 for the case as a whole.</param>
/// <param name="Kind">The step kind (<see cref="McpCommandClassPolicy.CommandKind"/>, <see cref="McpCommandClassPolicy.InstallScriptKind"/>, ...).</param>
/// <param name="CommandId">The viewer command id of a command step; the script name of an install-script step.</param>
/// <param name="Class">The command class the step can reach.</param>
/// <param name="Unparsable">True when the step could not be classified (it is then treated as destructive).</param>
public sealed record McpTestRunAction(
    int CaseIndex,
    int StepIndex,
    string Kind,
    string? CommandId,
    string Class,
    bool Unparsable = false);

/// <summary>
/// The command-class policy of the MCP gateway: which class (safe, view, scene, signal,
/// program, system, destructive; see <see cref="McpCommandClassAllowlist.Rank"/>) a tool call
/// or a test run can reach. MCP clients may go up to <see cref="ClassSignal"/>; anything above
/// is refused, and anything above <see cref="ClassSafe"/> needs writes to be allowed.
/// </summary>
public static class McpCommandClassPolicy
{
    public const string ClassSafe = "safe";
    public const string ClassView = "view";
    public const string ClassScene = "scene";
    public const string ClassSignal = "signal";
    public const string ClassProgram = "program";
    public const string ClassSystem = "system";
    public const string ClassDestructive = "destructive";

    /// <summary>A test step that runs one viewer command.</summary>
    public const string CommandKind = "command";

    /// <summary>A test step that installs a script into the viewer.</summary>
    public const string InstallScriptKind = "install-script";

    /// <summary>The viewer command that replays a recorded macro (always destructive).</summary>
    public const string MacroReplayCommand = "macro.replay";

    public const string DeniedError = "writes_not_allowed";

    public const string DeniedRemedy =
        "This call can change the simulation, but MCP writes are switched off. Allow writes in the Connect settings (MCP > Allow write) and try again.";

    /// <summary>
    /// The order matters: the first non-blank string among these names wins, so "command" takes
    /// precedence over "commandId".
    /// </summary>
    private static readonly string[] CommandArgumentNames = { "command", "commandId", "command_id" };

    /// <summary>
    /// Signal kinds rank as signal, passive kinds reach nothing, and every other kind is treated as
    /// unparsable.
    /// </summary>
    private static readonly HashSet<string> SignalStepKinds = new(StringComparer.Ordinal)
    {
        "signal", "set", "write", "pulse", "force", "raise", "lower",
    };

    private static readonly HashSet<string> PassiveStepKinds = new(StringComparer.Ordinal)
    {
        "wait", "wait_until", "sleep", "expect", "assert", "check", "read", "log", "comment", "snapshot", "screenshot",
    };

    /// <summary>Rank of a class, lowest = harmless; unknown classes rank above everything.</summary>
    public static int RankOf(string? commandClass)
    {
        // Null ranks above every class, so IsAboveSignal is true for it.
        if (commandClass is null)
        {
            return int.MaxValue;
        }

        var rank = IndexOf(McpCommandClassAllowlist.Rank, commandClass);
        // An unknown class also ranks as int.MaxValue, so it is refused like destructive.
        return rank < 0 ? int.MaxValue : rank;
    }

    /// <summary>True when the class is beyond the MCP ceiling (signal), including any unknown class.</summary>
    public static bool IsAboveSignal(string? commandClass) => RankOf(commandClass) > RankOf(ClassSignal);

    /// <summary>The higher of two classes.</summary>
    public static string Max(string first, string second) => RankOf(second) > RankOf(first) ? second : first;

    /// <summary>Class of one MCP tool call, from the tool and (for command-running tools) the command it names.</summary>
    public static string ClassOf(string toolName, IDictionary<string, JsonElement>? arguments)
    {
        // Gateway tools are settled first, so neither the allowlist nor a command argument can
        // change their class.
        if (GatewayTools.IsKnown(toolName))
        {
            return GatewayTools.IsWrite(toolName) ? ClassSignal : ClassSafe;
        }

        if (toolName is ToolClassification.Status or ToolClassification.TabList or ToolClassification.CallPending)
        {
            return ClassSafe;
        }

        // These allowlist names are mapped onto command classes. Any other value passes through
        // and is ranked as it stands; an unknown one ranks highest.
        var toolClass = McpToolClassAllowlist.ClassOf(toolName) switch
        {
            "control-read" => ClassSafe,
            "write-scene" => ClassScene,
            "external-io" => ClassSystem,
            var other => other,
        };

        if (TryGetCommand(arguments, out var commandId))
        {
            // For a tool the allowlist knows, the higher of tool and command wins. For any other
            // tool, only the named command decides.
            return McpToolClassAllowlist.IsKnown(toolName) ? Max(toolClass, CommandClass(commandId)) : CommandClass(commandId);
        }

        return toolClass;
    }

    /// <summary>Class of one viewer command id (a macro replay is always destructive).</summary>
    public static string CommandClass(string commandId) =>
        string.Equals(commandId, MacroReplayCommand, StringComparison.Ordinal)
            ? McpCommandClassAllowlist.MacroReplayClass
            : McpCommandClassAllowlist.ClassOf(commandId);

    /// <summary>
    /// The highest class a test run can reach. <paramref name="run"/> is the run document
    /// (<c>{cases:[...], reset}</c>) or the viewer-service call that carries it in <c>arguments</c>.
    /// A run that cannot be read is destructive; a run that resets the scene is at least scene.
    /// </summary>
    public static string TestRunClass(JsonElement run)
    {
        var document = Unwrap(run);
        var result = ClassSafe;
        // Only a literal true counts; "reset":"true" or 1 does not raise the class.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("reset", out var reset) && reset.ValueKind == JsonValueKind.True)
        {
            result = ClassScene;
        }

        foreach (var action in PossibleTestRunActions(document))
        {
            // An unparsable step counts as destructive whatever class it carries.
            result = Max(result, action.Unparsable ? ClassDestructive : action.Class);
        }

        return result;
    }

    /// <summary>Every step of the run that can act on the viewer, with the class it can reach.</summary>
    public static IEnumerable<McpTestRunAction> PossibleTestRunActions(JsonElement run)
    {
        var document = Unwrap(run);
        // An object without "cases" yields no action, so the run stays safe, or scene when it
        // resets.
        if (document.ValueKind == JsonValueKind.Object && !document.TryGetProperty("cases", out _))
        {
            // A run without a case list starts nothing.
            yield break;
        }

        // The check for a non-object comes first, so GetProperty only runs on an object known to
        // have "cases". A non-array case list yields one unparsable run-level action.
        if (document.ValueKind != JsonValueKind.Object
            || document.GetProperty("cases") is not { ValueKind: JsonValueKind.Array } cases)
        {
            yield return new McpTestRunAction(-1, -1, "run", null, ClassDestructive, Unparsable: true);
            yield break;
        }

        var caseIndex = 0;
        foreach (var testCase in cases.EnumerateArray())
        {
            // A case that is not an object is destructive, and the index still advances so later
            // cases keep their positions.
            if (testCase.ValueKind != JsonValueKind.Object)
            {
                yield return new McpTestRunAction(caseIndex, -1, "case", null, ClassDestructive, Unparsable: true);
                caseIndex++;
                continue;
            }

            // One step numbering runs through setup, steps and teardown. For example, with two
            // setup steps, the first entry of "steps" has index 2. A non-array list reports the
            // current index without advancing it.
            var stepIndex = 0;
            foreach (var listName in new[] { "setup", "steps", "teardown" })
            {
                if (!testCase.TryGetProperty(listName, out var steps))
                {
                    continue;
                }

                if (steps.ValueKind != JsonValueKind.Array)
                {
                    yield return new McpTestRunAction(caseIndex, stepIndex, listName, null, ClassDestructive, Unparsable: true);
                    continue;
                }

                foreach (var step in steps.EnumerateArray())
                {
                    // A passive step yields nothing but still takes up an index.
                    var action = Classify(caseIndex, stepIndex, step);
                    if (action is not null)
                    {
                        yield return action;
                    }

                    stepIndex++;
                }
            }

            caseIndex++;
        }
    }

    private static McpTestRunAction? Classify(int caseIndex, int stepIndex, JsonElement step)
    {
        if (step.ValueKind != JsonValueKind.Object
            || !step.TryGetProperty("kind", out var kindElement)
            || kindElement.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(kindElement.GetString()))
        {
            return new McpTestRunAction(caseIndex, stepIndex, "step", null, ClassDestructive, Unparsable: true);
        }

        var kind = kindElement.GetString()!;
        if (kind == CommandKind)
        {
            // The step object itself serves as the argument map, so command, commandId or
            // command_id sits directly on the step.
            var arguments = step.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
            return TryGetCommand(arguments, out var commandId)
                ? new McpTestRunAction(caseIndex, stepIndex, kind, commandId, CommandClass(commandId))
                : new McpTestRunAction(caseIndex, stepIndex, kind, null, ClassDestructive, Unparsable: true);
        }

        if (kind == InstallScriptKind)
        {
            var script = step.TryGetProperty("script", out var scriptElement) && scriptElement.ValueKind == JsonValueKind.String
                ? scriptElement.GetString()
                : null;
            // An install-script step is always destructive. The script name is only recorded and
            // may be null.
            return new McpTestRunAction(caseIndex, stepIndex, kind, script, ClassDestructive);
        }

        if (SignalStepKinds.Contains(kind))
        {
            return new McpTestRunAction(caseIndex, stepIndex, kind, null, ClassSignal);
        }

        // Kinds match exactly and case-sensitively, so "Wait" is an unknown kind and therefore
        // destructive.
        return PassiveStepKinds.Contains(kind)
            ? null
            : new McpTestRunAction(caseIndex, stepIndex, kind, null, ClassDestructive, Unparsable: true);
    }

    private static bool TryGetCommand(IDictionary<string, JsonElement>? arguments, out string commandId)
    {
        commandId = string.Empty;
        if (arguments is null)
        {
            return false;
        }

        foreach (var name in CommandArgumentNames)
        {
            if (arguments.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString()))
            {
                // The id is trimmed, so " macro.replay " still matches MacroReplayCommand.
                commandId = value.GetString()!.Trim();
                return true;
            }
        }

        return false;
    }

    private static JsonElement Unwrap(JsonElement run)
    {
        // A call is unwrapped only when it has both a name and an object "arguments". Anything
        // else is taken as the run itself.
        if (run.ValueKind == JsonValueKind.Object
            && run.TryGetProperty("arguments", out var inner)
            && inner.ValueKind == JsonValueKind.Object
            && run.TryGetProperty("name", out _))
        {
            return inner;
        }

        return run;
    }

    private static int IndexOf(IReadOnlyList<string> list, string value)
    {
        for (var i = 0; i < list.Count; i++)
        {
            // Class names are compared ordinally, so a class that differs only in case ranks as
            // unknown.
            if (string.Equals(list[i], value, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }
}
