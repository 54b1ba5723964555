/*
 * Declares API-layer contracts: how a local caller proved access, seams for signal discovery and
 * for revealing a path in a file explorer, AI prompt attachment, deletion and delivery outcomes,
 * and fixed guidance text for prompts.
 */
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

/// <summary>How local access was proven.</summary>
public enum ConnectAccessProof { None, Loopback, Header, Cookie, Query,
     /// <summary>Development-guard loopback acceptance.</summary>
     DevHeader, DevCookie, DevQuery }

public interface IDiscoveryCapable
{
    string InterfaceId { get; }
    Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct);
}

public interface IExplorerRevealLauncher
{
    bool IsSupported { get; }
    /// <summary>
    /// The caller states whether fullPath is a directory, because the launcher receives that flag
    /// rather than being asked to work it out.
    /// </summary>
    bool Reveal(string fullPath, bool isDirectory);
}

internal enum AiPromptAttachmentKind { Image, Text, File }

internal enum AiPromptDeleteOutcome { Deleted, Pending, NotOwned }

internal enum AiPromptMessageStatus { Accepted, Delivered, NotDelivered }

internal static class AiPromptGuidance
{
    internal const string ForegroundWork = "You are running inside the dalnebex AI window. Work in the foreground: when a command returns a job id, poll its status until the job has finished. Never use background tasks, timers, wakeups or sleep-and-return. End your answer only when the requested work is done or has clearly failed.";
}

