using System;
using dalnebex.Connect.Protocols.Denso;
using dalnebex.Connect.Protocols.Fanuc;
using dalnebex.Connect.Protocols.Modbus;
using dalnebex.Connect.Protocols.Mitsubishi;

namespace dalnebex.Connect.Core;

/// <summary>
/// Parser-based address validation for the mapping editor.
/// Instead of guessing protocol formats in JavaScript, the editor asks the
/// backend whether the typed address parses for the target protocol. Covers
/// every protocol that ships an address parser; protocols without one
/// return an unchecked (best-effort) result.
/// </summary>
public static class AddressValidation
{
    /// <summary>
    /// <param name="interfaceType">Target interface type (e.g. "Siemens S7").</param>
    /// <param name="protocolAddress">The address the user typed.</param>
    /// <param name="dataType">Signal data type (e.g. "bool").</param>
    /// <param name="signalType">Signal type hint ("write"/"read"/"input"/"output"/"" )</param>
    /// </summary>
    public static Result Validate(string interfaceType, string protocolAddress, string dataType, string signalType)
    {
        // A null address counts as empty, and surrounding whitespace is removed before any parser
        // sees it. dataType and signalType are passed through untrimmed.
        var addr = (protocolAddress ?? string.Empty).Trim();
        // Cases are display names, not InterfaceType keys. "SIEMENS S7" matches, while "S71" or
        // "MODBUS" falls to the default branch.
        switch ((interfaceType ?? string.Empty).Trim().ToUpperInvariant())
        {
            case "SIEMENS S7":
                return ValidateS7(addr, dataType, signalType);
            case "MODBUS TCP":
                return ValidateModbus(addr, dataType, signalType, false);
            case "MODBUS TCP SERVER":
                return ValidateModbus(addr, dataType, signalType, true);
            case "KUKA KRC":
                return ValidateKuka(addr, signalType);
            case "KUKA KRC RSI":
                return ValidateKukaRsi(addr, signalType);
            case "UNIVERSAL ROBOTS":
                return ValidateUniversalRobots(addr, signalType);
            case "YASKAWA":
                return ValidateYaskawa(addr, signalType);
            case "STAUBLI TX2":
                return ValidateStaubli(addr, signalType);
            case "IGUS REBEL":
                return ValidateIgusRebel(addr, signalType);
            case "MITSUBISHI MELSEC":
                return ValidateMitsubishi(addr, dataType, signalType);
            // Covers both the classic UDP form and the NVL form; ValidateUdp splits them.
            case "UDP":
                return ValidateUdp(addr, signalType);
            case "WEBSOCKET":
                return ValidateWebSocketRealtime(addr, dataType, signalType);
            case "ROBODK":
                return ValidateRoboDk(addr, signalType);
            case "WANDELBOTS NOVA":
                return ValidateWandelbotsNova(addr, signalType);
            case "MQTT":
                return ValidateMqttTopic(addr, dataType, signalType);
            case "ROS":
                return ValidateRos(addr, dataType, signalType);
            case "DENSO SPEL":
                return ValidateDenso(addr, dataType, signalType);
            case "FANUC ROBOGUIDE":
                return ValidateFanuc(addr, signalType);
            case "WINMOD Y200":
                return ValidateWinmodY200(addr, signalType);
            case "PVI":
                return ValidatePvi(addr, dataType, signalType);
            case "DTRACK":
                // DTrack signals are generated from BodyCount, FlystickCount and
                // ButtonCount (createSignals) — manual signals are never exchanged.
                return new Result(true, false, DTrackManualSignalError, null, null);
            case "NATNET":
                // NatNet signals are generated from BodyIds (createSignals) —
                // manual signals are never exchanged either.
                return new Result(true, false, NatNetManualSignalError, null, null);
            // Checked=false: a non-empty address is Valid without parsing. EffectiveType echoes
            // signalType only when it names a direction, otherwise it is null.
            default:
                // Protocols without an address parser (ADS/TwinCAT, CIP, GVL,
                // Connect-Mode, …): we cannot tell whether the address is
                // well-formed for that protocol.
                return addr.Length == 0
                    ? new Result(false, false, "Address is empty.", null, null)
                    : new Result(false, true, null, SignalDirection.HasDirection(signalType) ? signalType : null, addr);
        }
    }

    // DTrack signals are generated (createSignals) — manual signals are never
    // exchanged end-to-end, so any typed address is reported as invalid.
    internal const string DTrackManualSignalError =
        "DTrack signals are generated from BodyCount, FlystickCount and ButtonCount (<id>_FrameCounter, <id>_Body<N>.*, <id>_Flystick<N>.*) — manual signals are not exchanged";

    internal const string NatNetManualSignalError =
        "NatNet signals are generated from BodyIds (<id>_FrameCounter, <id>_Body<N>.*) — manual signals are not exchanged";

    /// <summary>
    /// A parse failure reports Checked=true, Valid=false, the parser's error and no type or
    /// address. Every parser-backed validator below follows this pattern.
    /// </summary>
    private static Result ValidateStaubli(string addr, string signalType)
    {
        if (!Protocols.Staubli.StaubliSignalName.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);

        if (!parsed.TryResolveType(signalType, null, out var effectiveType))
        {
            // An object address typed against a bool/primitive signal is invalid.
            return new Result(true, false,
                "Staubli signal is an object — map it to a matching object signal or expand it to a bool/number field",
                null, parsed.Normalized);
        }

        return new Result(true, true, null, effectiveType, parsed.Normalized);
    }

    private static Result ValidateYaskawa(string addr, string signalType)
    {
        if (!Protocols.Yaskawa.YaskawaSignalName.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);

        if (!parsed.TryResolveType(signalType, out var effectiveType))
        {
            // A variable address is bound to a fixed wire type; a conflicting
            // typed signal can't be mapped against it (same rule as KUKA RSI).
            return new Result(true, false,
                $"{parsed.Normalized} is a {parsed.WireType} Yaskawa variable - map it to a matching signal, got {effectiveType}",
                null, parsed.Normalized);
        }

        return new Result(true, true, null, effectiveType, parsed.Normalized);
    }

    /// <summary>
    /// Only the success of the resolve is used; the resolved area is discarded and the address is
    /// echoed unchanged.
    /// </summary>
    private static Result ValidateS7(string addr, string dataType, string signalType)
    {
        if (!S7AreaAddress.TryResolve(addr, dataType ?? string.Empty, out _, out var error))
            return new Result(true, false, error, null, null);
        // The direction comes from signalType, or else is derived from the address and dataType.
        return new Result(true, true, null, SignalDirection.Resolve(signalType, addr, dataType), addr);
    }

    private static Result ValidateModbus(string addr, string dataType, string signalType, bool isServer)
    {
        if (!ModbusAddress.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);

        var effectiveType = ModbusEffectiveType(parsed, dataType, signalType);

        // Direction rules apply only to DiscreteInput and Input. Coil and Holding accept either
        // direction on client and server.
        if (parsed.Kind is ModbusRegisterKind.DiscreteInput or ModbusRegisterKind.Input)
        {
            // This is a substring match. Without an explicit direction the type is "mapping.…",
            // which has no "write": a client mapping then passes as a read, and a server mapping
            // is rejected.
            bool wantsWrite = effectiveType.Contains("write", StringComparison.OrdinalIgnoreCase);

            // Discrete/input registers are READ-ONLY for a client per the Modbus
            // spec: the device owns those addresses and a client write is
            // rejected. A WRITE mapping pointed at one is therefore doomed at
            // runtime — surface it as invalid.
            if (!isServer & wantsWrite)
            {
                return new Result(true, false,
                    $"{parsed.Kind} registers are read-only — map address '{addr}' as a read signal, or use a Holding/Coil (4xxxx/0xxxx) address for a write",
                    effectiveType, null);
            }

            // A SERVER owns its discrete/input registers: it writes them and the
            // master reads them, so a read mapping there never reaches the master.
            if (isServer && !wantsWrite)
            {
                return new Result(true, false,
                    $"{parsed.Kind} registers are served to the master — map address '{addr}' as a write signal (input/write) so the master can read it",
                    effectiveType, null);
            }
        }

        // Echo the user-typed (whitespace-trimmed) address as NormalizedAddress so the
        // editor never rewrites the field as the user is typing. Writing the canonical
        // form back into the input on every validation re-layout fights the keyboard and
        // makes the user think the app changed their address. The save endpoint
        // normalizes server-side, so storage stays canonical regardless.
        return new Result(true, true, null, effectiveType, addr);
    }

    /// <summary>
    /// An explicit direction wins. Otherwise a coil or discrete input gives mapping.bool, as does a
    /// holding register with a Bit. A string DataType gives mapping.string, and anything else gives
    /// mapping.number.
    /// </summary>
    private static string ModbusEffectiveType(ModbusAddress parsed, string dataType, string signalType)
    {
        if (SignalDirection.HasDirection(signalType)) return signalType;
        // Bit-valued registers (coil/discrete) and bit-addressed registers map to
        // bool; otherwise the DataType kind decides (string, else number).
        bool isBit = parsed.Kind is ModbusRegisterKind.Coil or ModbusRegisterKind.DiscreteInput || parsed.Bit != null;
        var kind = SignalDataType.KindOf(dataType);
        // Bit addressing outranks DataType: a bit-addressed register with DataType "string" still
        // maps to bool. A null or other kind becomes number.
        var side = isBit || kind == "bool" ? "bool" : (kind == "string" ? "string" : "number");
        return "mapping." + side;
    }

    /// <summary>
    /// With no direction given, the parsed wire type is reported, so the editor shows what the
    /// address implies. The comparison ignores case.
    /// </summary>
    private static Result ValidateKuka(string addr, string signalType)
    {
        if (!Protocols.Kuka.KukaAddressParser.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);
        // KUKA KRC address names fix the wire type. If the caller explicitly
        // specified a direction and the address implies the opposite one, the
        // binding is a guaranteed runtime failure — flag it here instead of
        // letting the user spend a connection cycle finding out.
        if (SignalDirection.HasDirection(signalType)
            && !string.Equals(signalType, parsed.WireType, StringComparison.OrdinalIgnoreCase))
        {
            return new Result(true, false,
                $"Address '{parsed.Normalized}' is a {parsed.WireType} KUKA item — map it to a matching signal, got {signalType}",
                parsed.WireType, null);
        }
        return new Result(true, true, null, parsed.WireType, parsed.Normalized);
    }

    private static Result ValidateKukaRsi(string addr, string signalType)
    {
        if (!Protocols.KukaRsi.KukaRsiAddressParser.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);
        // RSI variables have a fixed wire type too — the same check as for KRL
        // addresses.
        if (SignalDirection.HasDirection(signalType)
            && !string.Equals(signalType, parsed.WireType, StringComparison.OrdinalIgnoreCase))
        {
            return new Result(true, false,
                $"Address '{parsed.Normalized}' is a {parsed.WireType} KUKA RSI variable — map it to a matching signal, got {signalType}",
                parsed.WireType, null);
        }
        return new Result(true, true, null, parsed.WireType, parsed.Normalized);
    }

    private static Result ValidateUniversalRobots(string addr, string signalType)
    {
        if (!Protocols.UniversalRobots.UniversalRobotsAddressParser.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);
        if (SignalDirection.HasDirection(signalType)
            && !string.Equals(signalType, parsed.WireType, StringComparison.OrdinalIgnoreCase))
        {
            return new Result(true, false,
                $"Address '{parsed.Normalized}' is a {parsed.WireType} Universal Robots item — got {signalType}",
                parsed.WireType, null);
        }
        return new Result(true, true, null, parsed.WireType, parsed.Normalized);
    }

    private static Result ValidateIgusRebel(string addr, string signalType)
    {
        if (!Protocols.IgusRebel.IgusRebelAddressParser.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);
        // IGUS addresses fix the wire type; a mismatch is a guaranteed failure.
        if (SignalDirection.HasDirection(signalType)
            && !string.Equals(signalType, parsed.WireType, StringComparison.OrdinalIgnoreCase))
        {
            return new Result(true, false,
                $"Address '{parsed.Normalized}' is a {parsed.WireType} IGUS signal — map it to a matching signal, got {signalType}",
                parsed.WireType, null);
        }
        return new Result(true, true, null, parsed.WireType, parsed.Normalized);
    }

    /// <summary>
    /// Only entries with a FixedWireType are checked against the direction. Others take their type
    /// from EffectiveWireType(signalType).
    /// </summary>
    private static Result ValidateRoboDk(string addr, string signalType)
    {
        if (!Protocols.RoboDk.RoboDkAddressParser.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);
        // Fixed-direction entries are guaranteed mismatches if the direction
        // contradicts — same rule as KUKA/URScript.
        var fixedType = parsed.FixedWireType;
        if (fixedType != null && SignalDirection.HasDirection(signalType)
            && !string.Equals(signalType, fixedType, StringComparison.OrdinalIgnoreCase))
        {
            return new Result(true, false,
                $"Address '{parsed.Normalized}' is a {fixedType} RoboDK command — got {signalType}",
                fixedType, null);
        }
        return new Result(true, true, null, parsed.EffectiveWireType(signalType), parsed.Normalized);
    }

    private static Result ValidateWandelbotsNova(string addr, string signalType)
    {
        if (!Protocols.WandelbotsNova.NovaAddressParser.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);
        // Fixed-direction addresses reject a contradicting direction; everything
        // else follows the configured DataType.
        var fixedType = parsed.FixedWireType;
        if (fixedType != null && SignalDirection.HasDirection(signalType)
            && !string.Equals(signalType, fixedType, StringComparison.OrdinalIgnoreCase))
        {
            return new Result(true, false,
                $"Address '{parsed.Normalized}' is a {fixedType} Wandelbots command — map it to a matching signal, got {signalType}",
                fixedType, null);
        }
        // The IO value-type gate runs after the direction check, on the type that direction
        // resolved to.
        var effectiveType = parsed.EffectiveWireType(signalType);
        // IO signals must match their signal DataType. Without this gate a
        // mismatched DataType silently no-ops at runtime instead of failing at save.
        if (parsed.Kind == Protocols.WandelbotsNova.NovaAddressKind.Io
            && !Protocols.WandelbotsNova.NovaAddressParser.IsIoValueType(effectiveType))
        {
            return new Result(true, false, $"Address '{parsed.Normalized}' is invalid: IO signals only support digital/analog types — got {effectiveType}", effectiveType, null);
        }
        return new Result(true, true, null, effectiveType, parsed.Normalized);
    }

    /// <summary>
    /// ResolveValueType runs first, so the read-only check below sees the same wire type the
    /// runtime uses.
    /// </summary>
    private static Result ValidateMitsubishi(string addr, string dataType, string signalType)
    {
        if (!MitsubishiAddressParser.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);

        // Direction / value type follow the signal configuration (the runtime
        // applies the same override) — the result reports the RESOLVED effective
        // type, like S7 does, so the editor's displayed effective type matches
        // what runtime will use.
        parsed = MitsubishiAddressParser.ResolveValueType(parsed, dataType, signalType);
        var wireType = MitsubishiAddressParser.EffectiveWireType(parsed, signalType);
        // Read-only devices reject any wire type containing "write". A read or unset direction
        // passes.
        if (parsed.Info.ReadOnly && wireType.Contains("write", StringComparison.OrdinalIgnoreCase))
        {
            return new Result(true, false,
                $"Address '{parsed.Normalized}' is invalid: device {parsed.Device} is read-only — map it with a read/input signal, got {wireType}",
                wireType, null);
        }

        return new Result(true, true, null, wireType, parsed.Normalized);
    }

    /// <summary>
    /// The '/' test picks the dialect before parsing. An address containing '/' goes only to the
    /// NVL parser, and a failure there does not fall back to the classic parser.
    /// </summary>
    private static Result ValidateUdp(string addr, string signalType)
    {
        // Only addresses containing the NVL separator '/' use the NVL sub-dialect
        // ("TypeName/Variable[/SubVar]"); everything else is the classic
        // "Type,Variable[,SubVar]" validation.
        if (addr.Contains('/'))
        {
            if (!Protocols.Udp.Nvl.NvlAddressParser.TryParse(addr, out var nvlParsed, out var nvlError))
                return new Result(true, false, nvlError, null, null);

            var nvlKindType = Protocols.Udp.Nvl.NvlAddressParser.EffectiveWireType(nvlParsed, signalType);
            if (!Protocols.Udp.Nvl.NvlAddressParser.KindMatches(nvlParsed, nvlKindType))
            {
                return new Result(true, false,
                    $"Address '{nvlParsed.Normalized}' is a {nvlParsed.TypeName} and resolved to {nvlKindType}, but a {nvlParsed.Kind} type requires a {nvlParsed.Kind} signal.",
                    nvlKindType, null);
            }

            return new Result(true, true, null, nvlKindType, nvlParsed.Normalized);
        }

        if (!Protocols.Udp.UdpAddressParser.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);

        var kindType = Protocols.Udp.UdpAddressParser.EffectiveWireType(parsed, signalType);
        if (!Protocols.Udp.UdpAddressParser.KindMatches(parsed, kindType))
        {
            return new Result(true, false,
                $"Address '{parsed.Normalized}' is a {Protocols.Udp.UdpAddress.TypeName(parsed.Type)} and resolved to {kindType}, but a {parsed.Kind} type requires a {parsed.Kind} signal.",
                kindType, null);
        }

        return new Result(true, true, null, kindType, parsed.Normalized);
    }

    private static Result ValidateWebSocketRealtime(string addr, string dataType, string signalType)
    {
        // The address is already trimmed, so whitespace alone counts as empty. Unlike the default
        // branch, this result is Checked=true.
        if (addr.Length == 0)
            return new Result(true, false, "Address is empty.", null, null);
        // Opaque remote name — no local StructLayout to validate against.
        return new Result(true, true, null, SignalDirection.ResolveOpaqueAddress(signalType, dataType), addr);
    }

    private static Result ValidateWinmodY200(string addr, string signalType)
    {
        if (!Protocols.WinmodY200.Y200AddressParser.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);
        var kindEffective = Protocols.WinmodY200.Y200AddressParser.EffectiveWireType(parsed, signalType);
        if (!Protocols.WinmodY200.Y200AddressParser.KindMatches(parsed, kindEffective))
        {
            return new Result(true, false,
                $"Address '{parsed.Normalized}' is a {Protocols.WinmodY200.Y200Address.TypeName(parsed.Type)} and resolved to {kindEffective}, but a {parsed.Kind} type requires a {parsed.Kind} signal.",
                kindEffective, null);
        }
        return new Result(true, true, null, kindEffective, parsed.Normalized);
    }

    private static Result ValidatePvi(string addr, string dataType, string signalType)
    {
        // A true return with a null parsed value is still treated as a parse failure.
        if (!Protocols.Pvi.PviAddress.TryParse(addr, out var pviParsed, out var pviError) || pviParsed == null)
            return new Result(true, false, pviError, null, null);
        // The PVI name is an opaque remote variable name, so there is no local
        // structure to validate field leaves against — an accepted address
        // resolves against its dataType.
        return new Result(true, true, null,
            SignalDirection.ResolveOpaqueAddress(signalType, dataType), pviParsed.Normalized);
    }

    /// <summary>
    /// Axis addresses are tried before the I/O name table. An explicit direction replaces the fixed
    /// type here with no mismatch check.
    /// </summary>
    private static Result ValidateFanuc(string addr, string signalType)
    {
        // $POSITION[n].$FIELD / POSITION[n].FIELD are geometry reads — not I/O
        // lines. Read unless a direction is given.
        if (Protocols.Fanuc.FanucSignalName.TryParseAxis(addr, out _))
            return new Result(true, true, null,
                SignalDirection.HasDirection(signalType) ? signalType : "read", Protocols.Fanuc.FanucSignalName.Normalize(addr));
        var fixedType = Protocols.Fanuc.FanucSignalName.WireType(addr);
        if (fixedType == null)
            return new Result(true, false, $"Address '{addr}' is invalid: not a known Fanuc I/O name", null, null);
        return new Result(true, true, null,
            SignalDirection.HasDirection(signalType) ? signalType : fixedType, Protocols.Fanuc.FanucSignalName.Normalize(addr));
    }

    private static Result ValidateDenso(string addr, string dataType, string signalType)
    {
        // Axis addresses are transport-only reads — not a variable ref; read-only.
        if (Workers.AutoSignalRegistry.TryParseAxisAddress(addr, out var axis))
            return new Result(true, true, null, "read", $"POSITION.{axis}");
        // Position refs become write.pos only when signalType contains "write". A null or read
        // signalType gives read.
        if (Protocols.Denso.DensoSymbol.TryParsePosition(addr, out var positionOnly))
            return new Result(true, true, null,
                signalType?.Contains("write", StringComparison.OrdinalIgnoreCase) == true ? "write.pos" : "read", positionOnly);
        // The type is settled before Resolve, because the normalized symbol depends on it.
        var effective = SignalDirection.HasDirection(signalType) ? signalType : "mapping." + DensoKind(addr, dataType);
        var normalized = Protocols.Denso.DensoSymbol.Resolve(addr, effective);
        if (normalized == null)
            return new Result(true, false, $"Address '{addr}' is invalid: not a known SPEL+ name or raw variable reference", null, null);
        return new Result(true, true, null, effective, normalized);
    }

    /// <summary>
    /// The name prefix decides before DataType: "B_Flag" is bool even if DataType says number. The
    /// prefix test ignores case.
    /// </summary>
    private static string DensoKind(string addr, string dataType)
    {
        var u = addr.ToUpperInvariant();
        if (u.StartsWith("B_")) return "bool";
        if (u.StartsWith("S_")) return "string";
        if (u.StartsWith("D_")) return "real";
        if (u.StartsWith("P_")) return "number";
        return KindFromDataType(dataType);
    }

    /// <summary>
    /// The topic is not normalized, so it is echoed exactly as trimmed.
    /// </summary>
    private static Result ValidateMqttTopic(string topic, string dataType, string signalType)
    {
        if (topic.Length == 0)
            return new Result(true, false, "MQTT topic must not be empty", null, null);
        // # and + are MQTT filter wildcards, so a topic containing them names no single publish
        // target.
        if (topic.Contains('#') || topic.Contains('+'))
            return new Result(true, false, "MQTT topic must not contain wildcard characters (#, +)", null, null);
        var effective = SignalDirection.HasDirection(signalType) ? signalType : "mapping." + KindFromDataType(dataType);
        return new Result(true, true, null, effective, topic);
    }

    private static Result ValidateRos(string addr, string dataType, string signalType)
    {
        if (!Protocols.Ros.RosAddressParser.TryParse(addr, out var parsed, out var error))
            return new Result(true, false, error, null, null);
        var effective = SignalDirection.HasDirection(signalType) ? signalType : "mapping." + KindFromDataType(dataType);
        return new Result(true, true, null, effective, parsed.Normalized);
    }

    /// <summary>
    /// A null or unrecognised DataType falls back to number.
    /// </summary>
    private static string KindFromDataType(string dataType)
    {
        return SignalDataType.KindOf(dataType) ?? "number";
    }

    /// <summary>Result of an address validation request.</summary>
    public sealed record Result(bool Checked, bool Valid, string Error, string EffectiveType, string NormalizedAddress);
}
