/*
 * Describes one solidcraft server launch, made of a CLI path, a port and a token, and builds its
 * argument list.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;

namespace dalnebex.Connect.Api;

internal sealed record AiPromptSolidCraftServer(string CliPath, int Port, string Token)
{
    internal IReadOnlyList<string> Arguments =>
    [
        "solidcraft",
        "--port", Port.ToString(CultureInfo.InvariantCulture),
        "--token", Token
    ];

    /// <summary>
    /// Token is left out of this ToString, so printing the record does not show it.
    /// </summary>
    public override string ToString() => $"AiPromptSolidCraftServer {{ CliPath = {CliPath}, Port = {Port} }}";
}
