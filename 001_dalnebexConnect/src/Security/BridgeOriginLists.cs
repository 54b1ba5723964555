using System.Collections.Generic;

namespace dalnebex.Connect.Security;

/// <summary>Atomic snapshot of the pairing lists.</summary>
public sealed record BridgeOriginLists(IReadOnlyList<string> Paired, IReadOnlyList<string> Denied, long Sequence);
