namespace dalnebex.Connect.Protocols.Festo.Rsc;

using System.Buffers.Binary;
using System.Security.Cryptography;

/// <summary>
/// Serializes RSC REQUEST, CONFIRMATION and ERROR datagrams.  Each frame is rendered into a fresh array, and the serialized
/// payload handed to the renderer is zeroed once it has been copied into the datagram.
/// </summary>
internal static class RscFrameWriter
{
    //──────────────────────────────────────────── Version detection ─────────────────────────────────────────────────
    /// <summary>Builds the DataTagging-cleared REQUEST that names the <c>Version</c> service (spA3 §3.6.3.1 producer side).</summary>
    public static byte[] VersionDetection() =>
        ServiceLookup(RscCommandType.GetServiceRequest, RscServiceNames.Version, provider: 0, version: 3, flags: 0);

    /// <summary>
    /// Builds a REQUEST carrying the UTF-8 <paramref name="name"/> of a service.  For
    /// <see cref="RscCommandType.GetServiceExtRequest"/> a two-octet service-provider handle precedes the name (spA3 §2.7, §3.6.3.2).
    /// </summary>
    /// <exception cref="RscProtocolException">The name contains an embedded NUL, or the data length exceeds 32767 octets (spA3 §3.5.5, §3.6.3.1, §3.6.3.2).</exception>
    public static byte[] ServiceLookup(RscCommandType command, string name, ushort provider = 0, byte version = 4,
        byte flags = RscHeader.DataTagging)
    {
        if (command is not (RscCommandType.GetServiceRequest or RscCommandType.GetServiceExtRequest or RscCommandType.GetServiceProviderRequest))
        {
            throw new ArgumentOutOfRangeException(nameof(command));
        }

        if (name.IndexOf('\0') >= 0)
        {
            throw new RscProtocolException(
                "The RSC wire format cannot carry a NUL character inside a UTF-8 string: RSC stores the length explicitly and forbids a MaxLength (spA3 §3.5.5.3, §3.8.4.2). Truncating the string at the NUL would request the wrong service.");
        }

        var encoding = RscWriter.TextEncoding(RscType.Utf8String);
        // Only the Ext form puts the 2-octet provider handle in front of the name. The other
        // lookups carry the name alone.
        var providerLength = command == RscCommandType.GetServiceExtRequest ? 2 : 0;
        // For example, "dataAccess" as GetServiceExtRequest takes 10 + 1 + 2 = 13 octets. checked
        // turns an int overflow into OverflowException.
        var dataLength = checked(encoding.GetByteCount(name) + 1 + providerLength); // +1 = the null terminator every RSC UTF-8 string ends with.
        // This bound also keeps the (short) cast of dataLength below from wrapping negative.
        if (dataLength > 32767)
        {
            throw new RscProtocolException(
                "The service lookup payload exceeds the 32767-octet maximum the 15-bit segment length allows (spA3 §3.8.3); RSC expresses no data larger than the controller's MaxSegmentLength (spA3 §3.5.6.2), and a service name is far below that.");
        }

        // The new array starts zeroed, so its last octet stays 0 and forms the terminator without
        // an explicit write.
        var payload = new byte[dataLength];
        if (providerLength != 0)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(payload, provider);
        }

        // The name bytes start after the provider handle, if there is one, and stop one octet
        // before the end of the array.
        encoding.GetBytes(name, payload.AsSpan(providerLength));
        // For the Ext form the provider handle travels in the payload, and the header's
        // ServiceProviderHandle stays 0.
        return Serialize(
            new RscHeader(version, flags, command,
                AdditionalHeaderSize: 0, DataLength: (short)dataLength,
                ServiceHandle: 0, MethodHandle: 0, ServiceProviderHandle: 0),
            payload);
    }

    /// <summary>
    /// Builds a frame that is its header and nothing else: a PING REQUEST or CONFIRMATION, a CANCEL REQUEST or
    /// CONFIRMATION, a RELEASE REPLY, or a SECURE REQUEST or CONFIRMATION.  Each leaves Data
    /// Length at zero and carries no Security Token (spA3 §3.5.3.6, §3.5.3.7 and Table 5).
    /// </summary>
    /// <exception cref="RscProtocolException"><paramref name="header"/> is one of the service-accessing commands that require a payload, has a data length other than zero, or is SECURE.</exception>
    public static byte[] HeaderOnly(RscHeader header)
    {
        // These commands need a payload, so they must go through the builders that encode one.
        if (header.CommandType is RscCommandType.GetServiceRequest or RscCommandType.InvokeRequest or RscCommandType.InvokeConfirmation
            or RscCommandType.Error or RscCommandType.GetServiceExtRequest or RscCommandType.GetServiceProviderRequest)
        {
            throw new RscProtocolException(
                "This frame carries service-accessing data and cannot be rendered header-only; VersionDetection, ServiceLookup, Invoke and Error build their frames (spA3 §3.5.3).");
        }

        if (header.DataLength != 0 || header.IsSecure)
        {
            throw new RscProtocolException(
                "A header-only RSC frame carries no data and renders a 16-octet header, so Data Length and Security Token must be absent unless the response is SECURE (spA3 §3.5.3.6, §3.5.3.7).");
        }

        return header.Serialize();
    }

    /// <summary>
    /// Builds a service method invocation.  <paramref name="writeArguments"/> emits the method's <c>IN</c> arguments, each as
    /// <c>[type tag] [value]</c> (see <see cref="RscWriter"/>); the confirmation is appended automatically.  The datagram
    /// carries DataTagging; when <paramref name="securityToken"/> is given it is also SECURE, with the Security Token written
    /// into the additional header (spA3 §3.5.3.4, §3.5.3.5, Table 5).
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="command"/> is neither <see cref="RscCommandType.InvokeRequest"/> nor <see cref="RscCommandType.InvokeConfirmation"/>.</exception>
    public static byte[] Invoke(ushort provider, ushort service, ushort method,
        Action<RscWriter>? writeArguments = null, uint? securityToken = null,
        RscCommandType command = RscCommandType.InvokeRequest, byte version = 4)
    {
        if (command is not (RscCommandType.InvokeRequest or RscCommandType.InvokeConfirmation))
        {
            throw new ArgumentOutOfRangeException(nameof(command));
        }

        using var writer = new RscWriter();
        writeArguments?.Invoke(writer);
        // This is appended even when writeArguments is null, so every invoke payload ends with a
        // confirmation.
        writer.WriteConfirmation();
        // AdditionalHeaderSize must be 4 exactly when a token is passed. Serialize sizes the
        // datagram from the header but writes any given token right after it. With a size of 0,
        // the payload copy would overwrite the token.
        return Serialize(
            new RscHeader(version, (byte)(RscHeader.DataTagging | (securityToken is null ? 0 : RscHeader.Secure)), command,
                AdditionalHeaderSize: (short)(securityToken is null ? 0 : 4), DataLength: 0,
                ServiceHandle: service, MethodHandle: method, ServiceProviderHandle: provider),
            writer.ToArray(), securityToken);
    }

    /// <summary>
    /// Builds an ERROR RESPONSE.  Unless the high bit of <paramref name="code"/> is set, a message <c>String</c>, an
    /// argument <c>List</c> and a confirmation follow the code (spA3 §3.5.3.9).
    /// </summary>
    public static byte[] Error(uint code, string message = "", IReadOnlyList<RscVariant>? arguments = null,
        ushort provider = 0, ushort service = 0, ushort method = 0)
    {
        using var writer = new RscWriter();
        writer.WriteVariant(code);
        // A code with the high bit set, such as 0x80000001, carries the code alone.
        if ((code & 0x80000000u) == 0)
        {
            writer.WriteString(message, RscType.AnsiString);
            // A null argument list goes out as an empty array of Object elements.
            writer.Write(new RscVariant(RscType.Array, null, arguments ?? [], new RscDescriptor(RscType.Object)));
            writer.WriteConfirmation();
        }

        return Serialize(new RscHeader(4, RscHeader.DataTagging, RscCommandType.Error,
            0, 0, service, method, provider), writer.ToArray());
    }

    /// <summary>
    /// Renders a frame from its serialized payload.  A payload carrying a Security Token is rendered as a SECURE datagram with
    /// a 4-octet additional header (spA3 §3.5.3.7).
    /// The payload array is zeroed once it has been copied into the datagram.
    /// </summary>
    /// <exception cref="RscProtocolException">The header fails <see cref="RscHeader.Validate"/>.</exception>
    private static byte[] Serialize(RscHeader header, byte[] payload, uint? securityToken = null)
    {
        //              Header ▏Additional header (optional)▏ Data (optional)
        var datagram = new byte[RscHeader.Size + header.AdditionalHeaderSize + payload.Length];
        // The header comes first, and the token, when present, fills the 4 octets right after it.
        header.WriteTo(datagram);
        if (securityToken is { } token)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(RscHeader.Size), token);
        }

        // Zeroing sits in finally so the payload is cleared even if the copy throws. It can hold
        // secure-string arguments. Callers must not reuse the array afterwards.
        try
        {
            payload.CopyTo(datagram, RscHeader.Size + header.AdditionalHeaderSize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }

        return datagram;
    }

    /// <summary>
    /// Writes a frame to the PLC stream, translating connection-loss <see cref="IOException"/> into
    /// <see cref="RscTransportException"/>.
    /// Cancellation propagates unchanged: it is the caller's request, not a connection loss.
    /// </summary>
    public static async ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> frame, CancellationToken ct = default)
    {
        try
        {
            // Only IOException is wrapped. Cancellation and every other exception propagate as
            // thrown.
            await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            throw new RscTransportException("The RSC connection to the PLC failed while writing a request.", ex);
        }
    }
}
