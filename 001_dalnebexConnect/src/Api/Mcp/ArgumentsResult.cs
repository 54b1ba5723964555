using System.Collections.Generic;
using System.Text.Json;

namespace dalnebex.Connect.Api.Mcp;

/// <summary>
/// Parsed tool arguments, or the error that prevented parsing them.
/// </summary>
internal readonly record struct ArgumentsResult(
    IDictionary<string, JsonElement>? Arguments,
    string? Error);
