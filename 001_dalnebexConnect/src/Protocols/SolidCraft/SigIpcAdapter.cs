using System.Collections.Concurrent;
using dalnebex.Connect.ExternalIo;

namespace dalnebex.Connect.Protocols.SolidCraft;

public interface ISolidCraftProcessHost { void Start(string exe, IReadOnlyList<string> arguments); }

internal enum LaunchOutcome { None, Disabled, NotLocal, ExeNotFound, Start }
internal enum BrowserCallOutcome { Answered, Paused, OwnerLost, Timeout, Failed }
