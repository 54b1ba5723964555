using System.Text.Json;

namespace dalnebex.Connect.Licensing;

/// <summary>A validated floating licence token: the raw token, its claims, its product class and the client key it names.</summary>
public sealed record FloatingToken(string Token, LicenseClaims Claims, string ProductClass, JsonElement? ClientKey)
{
    /// <summary>The pool this token fills: one pool per licence, so a newer token of the same licence replaces it.</summary>
    public string PoolId => Claims.LicenseId;

    /// <summary>The product entity embedded for clients, when the issuer sent one.</summary>
    public JsonElement? Product { get; init; }
}
