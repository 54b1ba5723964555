/*
 * Delegate that sends one telegram given as a byte span and returns a bool.
 */
namespace dalnebex.Connect.Protocols.Udp.Nvl;

internal delegate bool NvlSend(ReadOnlySpan<byte> telegram);
