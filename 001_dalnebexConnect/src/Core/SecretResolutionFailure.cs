namespace dalnebex.Connect.Core;

/// <summary>A credential field whose secret reference could not be resolved, and why.</summary>
public sealed record SecretResolutionFailure(string? InterfaceId, string FieldPath, string Reference, string Reason);
