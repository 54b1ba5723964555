namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>
/// One element of a batched read response: the per-item error byte and its decoded value, if any.
/// </summary>
internal readonly record struct RscReadItem(byte Error, object? Value);

/// <summary>One element of a batched write request; the address is an rsString.</summary>
internal readonly record struct RscWriteItem(string Address, object? Value);

/// <summary>A variable on the controller, as returned by the variable repository.</summary>
internal sealed record RscVariableInfo(string Name, string DataType);
