namespace dalnebex.Connect.Core;

using System;

/// <summary>Raised when the viewer browser cannot be launched.</summary>
public sealed class ViewerLaunchException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ViewerLaunchException"/> class.
    /// </summary>
    public ViewerLaunchException(string reason)
        : base(reason)
    {
        // Reason carries the same text as Message, so callers can read the failure without going
        // through the base exception.
        Reason = reason;
    }

    /// <summary>Gets the reason the launch failed.</summary>
    public string Reason { get; }
}
