/*
 * Names the two agent classes; All holds both with ordinal, case-sensitive matching.
 */
namespace dalnebex.Connect.Agents;

public static class AgentClasses
{
    public const string Report = "report"; public const string Authoring = "authoring"; public static readonly IReadOnlySet<string> All = new HashSet<string>(new[] { Report, Authoring }, StringComparer.Ordinal);
}
