namespace dalnebex.Connect.Protocols.Udp.Nvl;

/// <summary>
/// One Networkvariablelist telegram disagrees with the layout the listener negotiated at
/// activation. <see cref="ExpectedItems"/> and <see cref="ExpectedBytes"/> are -1 for an unknown
/// index; with a known index they hold the negotiated item count and length.
/// <see cref="Telegrams"/> is the number of variables in the negotiated layout.
/// </summary>
internal readonly record struct NvlLayoutMismatch(
    ushort SubIndex, ushort ReceivedItems, int ReceivedBytes,
    int ExpectedItems, int ExpectedBytes, int Telegrams)
{
    /// <summary>
    /// ExpectedItems is -1 only for a SubIndex outside the negotiated layout. That branch has no
    /// expected values to show, so it reports the telegram count instead.
    /// </summary>
    public override string ToString() => ExpectedItems >= 0
        ? $"variable {SubIndex}: expected {ExpectedItems} item(s) / {ExpectedBytes} byte(s), got {ReceivedItems} item(s) / {ReceivedBytes} byte(s)"
        : $"variable {SubIndex} ({Telegrams} telegram(s)): expected {ReceivedItems} item(s) / {ReceivedBytes} byte(s)";
}
