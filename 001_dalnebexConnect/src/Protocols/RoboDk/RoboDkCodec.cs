using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace dalnebex.Connect.Protocols.RoboDk;

// Encoding/decoding for the RoboDK shared-memory wire protocol. Pure: no
// connections, no layers, no RoboDK API.
//
// Wire conventions (big-endian = MSB first):
//   - Strings are UTF-8, terminated with '\n' (embedded line breaks become spaces).
//   - Integers are 32-bit, big-endian.
//   - Items (the API-side "objects") are sent as 64-bit, big-endian integers.
//   - Doubles are sent as 64-bit, big-endian values.
internal static class RoboDkCodec {
    // RoboDK item kinds used for INT_CMD_GETITEM resolution.
    public const int ItemTypeRobot = 2;
    public const int ItemTypeProgram = 8;

    // INT_CMD_SETRUNMODE values.
    public const int RunModeSimulate = 1;

    public const string HandshakeCommand = "CMD_START";
    public const string HandshakeModes = "1 0";
    public const string HandshakeReady = "READY";
    public const string UnknownParamPrefix = "UNKNOWN ";

    // Appends a command string + '\n'.
    public static void WriteLine(IBufferWriter<byte> buffer, string line) {
        // A raw CR or LF inside a value would split it into extra lines and shift every later
        // field. The Replace copies are only made when a break is present.
        var wire = line.IndexOfAny(['\n', '\r']) >= 0
            ? line.Replace('\n', ' ').Replace('\r', ' ')
            : line;
        // GetMaxByteCount is the worst case for the string, and the extra byte reserves room for
        // the '\n' written after it.
        var span = buffer.GetSpan(Encoding.UTF8.GetMaxByteCount(wire.Length) + 1);
        var count = Encoding.UTF8.GetBytes(wire.AsSpan(), span);
        span[count] = 0x0a;
        buffer.Advance(count + 1);
    }

    // Appends a 32-bit big-endian integer.
    public static void WriteInt(IBufferWriter<byte> buffer, int value) {
        // GetSpan may return more than 4 bytes, so only the 4 written are committed.
        BinaryPrimitives.WriteInt32BigEndian(buffer.GetSpan(4), value);
        buffer.Advance(4);
    }

    // Appends a 64-bit big-endian integer/handle value.
    public static void WriteItem(IBufferWriter<byte> buffer, ulong item) {
        BinaryPrimitives.WriteUInt64BigEndian(buffer.GetSpan(8), item);
        buffer.Advance(8);
    }

    // Appends a 64-bit big-endian double.
    public static void WriteDouble(IBufferWriter<byte> buffer, double value) {
        BinaryPrimitives.WriteDoubleBigEndian(buffer.GetSpan(8), value);
        buffer.Advance(8);
    }

    // Request-only handshake send: CMD_START, modes. READY is a response read.
    public static void Handshake(IBufferWriter<byte> b) {
        WriteLine(b, HandshakeCommand);
        WriteLine(b, HandshakeModes);
    }

    // Request: CMD_GETITEM, name, itemType(int).
    public static void GetItem(IBufferWriter<byte> b, string name, int itemType) {
        WriteLine(b, CommandNames.GetItem);
        WriteLine(b, name);
        WriteInt(b, itemType);
    }

    // Request: CMD_GETNAME, item.
    public static void GetName(IBufferWriter<byte> b, ulong item) {
        WriteLine(b, CommandNames.GetItemName);
        WriteItem(b, item);
    }

    // Request: CMD_GETJOINTS, robotItem.
    public static void GetJoints(IBufferWriter<byte> b, ulong robot) {
        WriteLine(b, CommandNames.GetJoints);
        WriteItem(b, robot);
    }

    // Request: CMD_GETPARAM, name.
    public static void GetParam(IBufferWriter<byte> b, string name) {
        WriteLine(b, CommandNames.GetParam);
        WriteLine(b, name);
    }

    // Request: CMD_SETPARAM, name, value.
    public static void SetParam(IBufferWriter<byte> b, string name, string value) {
        WriteLine(b, CommandNames.SetParam);
        WriteLine(b, name);
        WriteLine(b, value);
    }

    // Request: CMD_RUN_PROG, item.
    public static void RunProgram(IBufferWriter<byte> b, ulong program) {
        WriteLine(b, CommandNames.RunProgram);
        WriteItem(b, program);
    }

    // Request: CMD_STOP, item.
    public static void Stop(IBufferWriter<byte> b, ulong item) {
        WriteLine(b, CommandNames.Stop);
        WriteItem(b, item);
    }

    // Request: CMD_ISBUSY, item.
    public static void IsBusy(IBufferWriter<byte> b, ulong item) {
        WriteLine(b, CommandNames.IsBusy);
        WriteItem(b, item);
    }

    // Request: CMD_SETSIMSPEED, speed in whole per-mille (speed * 1000).
    public static void SetSimulationSpeed(IBufferWriter<byte> b, double speed) {
        WriteLine(b, CommandNames.SetSimulationSpeed);
        WriteInt(b, SpeedToWire(speed));
    }

    // Request: CMD_SETRUNMODE, runMode.
    public static void SetRunMode(IBufferWriter<byte> b, int runMode) {
        WriteLine(b, CommandNames.SetRunMode);
        WriteInt(b, runMode);
    }

    // RoboDK's wire encoding for the simulation speed factor: a 32-bit
    // integer per mille of real time (1.0 -> 1000, 0.5 -> 500).
    public static int SpeedToWire(double speed) {
        // Non-finite input falls back to real time (1000). The upper bound keeps the product
        // inside int: 2,000,000 * 1000 = 2e9, below int.MaxValue (about 2.147e9). The cast
        // truncates, so 0.0015 becomes 1 and the lower bound becomes 1, never 0.
        var clamped = double.IsFinite(speed) ? Math.Clamp(speed, 0.001, 2_000_000d) : 1d;
        return (int)(clamped * 1000d);
    }

    // Non-success statuses map to typed exceptions. Status 9, and 3/10-99
    // whose message names the license, get the licensing exception; 0 and 2
    // are not errors. Unknowns fail loudly with the raw code.
    public static RoboDkStatusException? StatusError(int code, string? message) {
        if (code is 0 or 2) {
            return null;
        }

        // This check must stay ahead of the minor-range branch below, which also covers 9.
        if (code == 9) {
            return new RoboDkLicenseException(code, StatusMessages.LostConnection);
        }

        // This check must stay ahead of the minor-range branch below, which also covers 1.
        if (code == 1) {
            return new RoboDkStatusException(code, StatusMessages.CloseRobodk);
        }

        if (code is 3 or >= 10 and < 100) {
            // With a blank message, the code alone is reported, and the license check then runs on
            // that fallback text.
            var detail = !string.IsNullOrWhiteSpace(message)
                ? message
                : $"{StatusMessages.StatusPrefix}{code}";
            if (detail.Contains(StatusMessages.LicenseMarker, StringComparison.OrdinalIgnoreCase)) {
                return new RoboDkLicenseException(code, detail);
            }

            return new RoboDkStatusException(code, detail);
        }

        // Only 4-8 reach here, because 1, 2, 3 and 9 are handled above.
        if (code is > 0 and < 10) {
            return new RoboDkStatusException(code, $"{StatusMessages.MinorStatusPrefix}{code}{StatusMessages.StatusSuffix}");
        }

        // This covers negatives and codes of 100 and above.
        return new RoboDkStatusException(code, $"{StatusMessages.UnknownStatusPrefix}{code}{StatusMessages.StatusSuffix}");
    }

    // True when the status carries an error-message string (2, 3, 10-99).
    public static bool StatusHasMessage(int code) =>
        code is >= 10 and < 100
        or 2
        or 3;
}
