using System;
using System.Linq;
using dalnebex.Connect.Protocols.SolidCraft;

namespace dalnebex.Connect.Api;

// Decides whether the solidcraft-live MCP server joins the chat run's MCP child:
// opt-in off or SolidCraft not linked yields ConnectOnly (no error), otherwise the
// two-server child. The only process dependency is the caller's CLI locator delegate.
internal sealed record AiPromptToolScope
{
    internal const string ConnectServerName = "dalnebex-CONNECT";
    internal const string SolidCraftServerName = "solidcraft-live";

    internal static AiPromptToolScope ConnectOnly { get; } = new(SolidCraft: null);

    public AiPromptToolScope(AiPromptSolidCraftServer? SolidCraft, string? BindingToken = null)
    {
        this.SolidCraft = SolidCraft;
        this.BindingToken = BindingToken;
    }

    public AiPromptSolidCraftServer? SolidCraft { get; init; }
    public string? BindingToken { get; init; }

    public void Deconstruct(out AiPromptSolidCraftServer? SolidCraft, out string? BindingToken)
    {
        SolidCraft = this.SolidCraft;
        BindingToken = this.BindingToken;
    }

    /// <summary>
    /// BindingToken is left out of the text form.
    /// </summary>
    public override string ToString() => $$"""{ SolidCraft = {{SolidCraft}} }""";

    internal static AiPromptToolScope Resolve(
        bool solidCraftOptIn,
        SolidCraftLiveEndpoint? liveLink,
        Func<string?> solidCraftCli)
    {
        // The port must be in 1..65535 and the token plain. The CLI locator runs only after these
        // checks pass.
        if (!solidCraftOptIn || liveLink is not { Port: > 0 and < 65536 } || !IsPlainToken(liveLink.Token))
            return ConnectOnly;

        string? exe = solidCraftCli();
        return string.IsNullOrEmpty(exe) || !IsPlainPath(exe)
            ? ConnectOnly
            : new AiPromptToolScope(new AiPromptSolidCraftServer(exe, liveLink.Port, liveLink.Token));
    }

    // Token-/JSON-/shell-safe before runtime JSON escaping and a direct CreateProcess exe.
    private static bool IsPlainToken(string? token) =>
        !string.IsNullOrEmpty(token) && token.Length <= 512 && token.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '=' or '.' or '~' or '+' or '/');

    /// <summary>
    /// Rejects quotes and shell or command metacharacters. The path is placed inside a
    /// double-quoted value in the Codex arguments.
    /// </summary>
    private static bool IsPlainPath(string path) => path.IndexOfAny(['\'', '"', '%', '&', '|', '<', '>', '^', '!', '\n', '\r']) < 0;
}
