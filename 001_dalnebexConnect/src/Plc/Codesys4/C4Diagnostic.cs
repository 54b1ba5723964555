namespace dalnebex.Connect.Plc.Codesys4;

/// <summary>One CODESYS build message; line and column are null when it carries no location.</summary>
public sealed record C4Diagnostic(string File, int? Line, int? Col, string Message);
