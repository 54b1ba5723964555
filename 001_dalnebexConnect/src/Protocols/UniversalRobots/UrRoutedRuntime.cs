/*
 * Package type bytes for RTDE messages, and the address kinds this protocol resolves. Each command
 * constant is the exact byte for its package type, so the values must stay as given.
 */
using System.Text.Json;

namespace dalnebex.Connect.Protocols.UniversalRobots;

/// <summary>RTDE package type bytes.</summary>
internal static class RtdeCommand
{
    public const byte RequestProtocolVersion = 86;
    public const byte GetUrControlVersion = 118;
    public const byte TextMessage = 77;
    public const byte DataPackage = 85;
    public const byte ControlPackageSetupOutputs = 79;
    public const byte ControlPackageSetupInputs = 73;
    public const byte ControlPackageStart = 83;
    public const byte ControlPackagePause = 80;
}

internal enum UrAddressKind
{
    DigitalOut,
    ConfigurableOut,
    DigitalIn,
    ConfigurableIn,
    Axis,
    Status,
    Runtime,
}
