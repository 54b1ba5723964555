/*
 * A process host seam that starts an executable with arguments, plus outcome enums for launching
 * and for browser calls.
 */
using System.Collections.Concurrent;

namespace dalnebex.Connect.Protocols.SolidCraft;

public interface ISolidCraftProcessHost { void Start(string exe, IReadOnlyList<string> arguments); }

internal enum LaunchOutcome { None, Disabled, NotLocal, ExeNotFound, Start }
internal enum BrowserCallOutcome { Answered, Paused, OwnerLost, Timeout, Failed }
