namespace dalnebex.Connect.Protocols.Festo.Rsc;

using System.Buffers.Binary;

/// <summary>
/// The fixed 16-octet RSC frame header.  Every multi-octet field is little-endian; the final field
/// is the one's complement of the sum of the preceding seven 16-bit words (spA3 §3.5.3.1, §3.5.3.3,
/// Table 5).
/// </summary>
internal readonly record struct RscHeader(
    byte Version,
    byte Flags,
    RscCommandType CommandType,
    short AdditionalHeaderSize = 0,
    short DataLength = 0,
    ushort ServiceHandle = 0,
    ushort MethodHandle = 0,
    ushort ServiceProviderHandle = 0)
{
    /// <summary>The fixed header size.</summary>
    public const int Size = 16;

    /// <summary>DataTagging — each data value carries a preceding type tag (spA3 §3.5.3.1).</summary>
    public const byte DataTagging = 64;

    /// <summary>Datagramming — one REQUEST per datagram and no receipt acknowledgement; spA3 §3.5.3.1(a) notes it applies only to TCP.</summary>
    public const byte Datagramming = 128;

    /// <summary>
    /// Secure — the frame carries a preceding Security Token declaring its Invocation Number (spA3 §3.5.3.1(d)).
    /// </summary>
    public const byte Secure = 8;

    /// <summary>Whether <see cref="DataTagging"/> is set.</summary>
    public bool HasDataTagging => (Flags & DataTagging) != 0;

    /// <summary>Whether <see cref="Datagramming"/> is set.</summary>
    public bool HasDatagramming => (Flags & Datagramming) != 0;

    /// <summary>Whether <see cref="Secure"/> is set.</summary>
    public bool IsSecure => (Flags & Secure) != 0;

    /// <summary>
    /// Parses the 16 octets at the start of <paramref name="bytes"/> and applies the header's consistency checks.
    /// </summary>
    /// <exception cref="RscProtocolException">The span is shorter than <see cref="Size"/>, the checksum does not verify, or a structural rule is violated.</exception>
    public static RscHeader Parse(ReadOnlySpan<byte> bytes)
    {
        // Checked before the checksum, which reads all 16 octets, so a short buffer fails with
        // RscProtocolException rather than a slicing error.
        if (bytes.Length < Size)
        {
            throw new RscProtocolException("A RSC header is 16 octets; the buffer is shorter.");
        }

        // The checksum is verified before any field is decoded, so a corrupt frame reports a
        // mismatch rather than an unknown command or a bad length.
        if (Checksum(bytes) != BinaryPrimitives.ReadUInt16LittleEndian(bytes[14..]))
        {
            throw new RscProtocolException("RSC header checksum mismatch – frame is corrupt.");
        }

        var header = new RscHeader(
            Version: bytes[0],
            Flags: bytes[1],
            CommandType: (RscCommandType)(short)Read16(bytes, 2),
            AdditionalHeaderSize: (short)Read16(bytes, 4),
            DataLength: (short)Read16(bytes, 6),
            ServiceHandle: Read16(bytes, 8),
            MethodHandle: Read16(bytes, 10),
            ServiceProviderHandle: Read16(bytes, 12));
        // A header with a correct checksum can still break the structural rules.
        header.Validate();
        return header;
    }

    /// <summary>Structural invariants: a known command, non-negative lengths and an additional header that matches the Secure flag.</summary>
    internal void Validate()
    {
        if (!Enum.IsDefined(CommandType))
        {
            throw new RscProtocolException("Unknown RSC command.");
        }

        // These are read as signed shorts, so wire values 0x8000 and above show up negative here
        // and are rejected.
        if (AdditionalHeaderSize < 0 || DataLength < 0)
        {
            throw new RscProtocolException("RSC AdditionalHeaderSize/DataLength are unsigned fields carried in a signed-typed slot (spA3 §3.5.3.1); a negative value would slice the datagram out of order.");
        }

        // Secure requires exactly the 4-octet Security Token. Without Secure, the additional
        // header must be empty.
        if (AdditionalHeaderSize != (IsSecure ? 4 : 0))
        {
            throw new RscProtocolException("RSC AdditionalHeaderSize fits neither an empty additional header nor one holding only the 4-octet Security Token (spA3 §3.5.3.1, Table 3); the optional additional header never carries more than the Security Token (§3.5.3.8).");
        }
    }

    /// <summary>Serializes the header into its canonical 16-octet form.</summary>
    /// <exception cref="RscProtocolException">The header fails <see cref="Validate"/>.</exception>
    public byte[] Serialize()
    {
        var bytes = new byte[Size];
        WriteTo(bytes);
        return bytes;
    }

    /// <summary>Writes the 16-octet form into the start of <paramref name="bytes"/>, checksum last.</summary>
    /// <exception cref="RscProtocolException">The header fails <see cref="Validate"/>.</exception>
    public void WriteTo(Span<byte> bytes)
    {
        // Validation and the length check both run before any octet is written, so a rejected
        // header leaves the buffer unchanged.
        Validate();
        if (bytes.Length < Size)
        {
            throw new ArgumentException("A RSC header is 16 octets; the buffer is shorter.", nameof(bytes));
        }

        bytes[0] = Version;
        bytes[1] = Flags;
        BinaryPrimitives.WriteInt16LittleEndian(bytes[2..], (short)CommandType);
        BinaryPrimitives.WriteInt16LittleEndian(bytes[4..], AdditionalHeaderSize);
        BinaryPrimitives.WriteInt16LittleEndian(bytes[6..], DataLength);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[8..], ServiceHandle);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[10..], MethodHandle);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[12..], ServiceProviderHandle);
        // Checksum reads offsets 0–13 back from the buffer, so it must come after every other
        // field is written.
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[14..], Checksum(bytes));
    }

    private static ushort Read16(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);

    private static ushort Checksum(ReadOnlySpan<byte> bytes)
    {
        // One's complement of the sum of the first seven 16-bit header words (spA3 §3.5.3.3).
        uint sum = 0;
        // This stops before offset 14, so only the words at 0, 2, …, 12 are summed and the
        // checksum field itself is never included.
        for (var i = 0; i < Size - sizeof(ushort); i += sizeof(ushort))
        {
            sum += Read16(bytes, i);
        }

        // Shifting by Size (16) moves the carries down into the low word. Example: 0x1FFFF folds
        // to 0xFFFF + 1 = 0x10000, then to 0x0001, giving ~1 = 0xFFFE.
        sum = (sum & 0xFFFF) + (sum >> Size);
        sum = (sum & 0xFFFF) + (sum >> Size); // A second fold absorbs the carry the first one can generate.
        return (ushort)~sum;
    }
}
