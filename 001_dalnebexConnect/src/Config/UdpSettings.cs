using Newtonsoft.Json;

namespace dalnebex.Connect.Config;

/// <summary>
/// One TwinCAT 3 NVL (Network Variable List) Read/Write list configuration.
/// Each entry maps to one Read or Write symbol directed at one or all TwinCAT
/// stations. <see cref="ItemSizes"/> lists the byte size of every byte-addressable
/// entry the Spreadsheet agent allocates into the outbound NVL image — bit-packing
/// is NOT supported by Beckhoff's Network_requests IO protocol
/// (RequestReadInputByte / RequestWriteInputByte index byte boundaries only,
/// see research §Q2).
/// </summary>
public sealed class NvlListConfig
{
    /// <summary>Friendly name shown in logs/diagnostics (e.g. "NVL_ReadList_Field_1").</summary>
    public string Name { get; set; } = "";

    /// <summary>NVL list ID as defined in TwinCAT's Network_requests catalog (1..32 typically).</summary>
    public int ListId { get; set; } = 1;

    /// <summary>Read (TC master reads our data) or Write (TC master writes our data).</summary>
    public NvlListDirection Direction { get; set; }

    /// <summary>
    /// If true, the Agent's outbound image packs all per-item byte sizes into a
    /// single contiguous buffer of <c>sum(ItemSizes)</c> bytes. If false, each
    /// item gets its own NVL entry. Default true (matches Beckhoff Network_requests).
    /// </summary>
    public bool Pack { get; set; } = true;

    /// <summary>
    /// Per-entry byte sizes in catalog/pack order. Bit-typed signals MUST be
    /// aggregated by the Agent enumerator into a single byte entry (research §Q2).
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<int> ItemSizes { get; set; } = new();

    /// <summary>TwinCAT-pull interval in milliseconds. Hz can be derived as 1000/IntervalMs.</summary>
    public int IntervalMs { get; set; } = 50;

    /// <summary>Minimum ms between consecutive NVL recognitions (debounce).</summary>
    public int MinGapMs { get; set; } = 20;

    /// <summary>Per-list TwinCAT-pull timeout in milliseconds.</summary>
    public int TimeoutMs { get; set; } = 1000;

    /// <summary>Emit only when at least one byte changes (vs. unconditional periodic).</summary>
    public bool OnChange { get; set; }

    /// <summary>Total bytes across all entries. Computed by the Agent at config load.</summary>
    public int TotalBytes { get; set; }
}

/// <summary>
/// TwinCAT 3 NVL (Network Variable List) plugin settings. NVL is the
/// request-driven byte-stream interface Beckhoff TF6020 defines — TwinCAT pulls
/// outbound data from the barn's NVL/Read entries and pushes inbound data into
/// NVL/Write entries on a per-list cadence.
///
/// Wire protocol: plain UDP, default local port 11001 (NVL well-known range
/// 11000-11064; legacy 1202 used only by very old Beckhoff firmware).
/// Little-endian byte order is mandatory for TwinCAT-side decoding
/// (<see cref="LittleEndian"/> = true).
///
/// Each <see cref="NvlListConfig"/> maps to one Read (TC->barn) or Write
/// (barn->TC) NVL with a unique byte cap (Network_requests_config v2.1.0.3:
/// ReadRequestSize / WriteRequestSize ↑ to 20000 bytes).
/// </summary>
public sealed partial class UdpSettings
{
    /// <summary>Wire format. Beckhoff NVL on plain UDP has no TCP-style length prefix.</summary>
    public UdpFraming Framing { get; set; }

    /// <summary>Local bind port (where the Agent listens for inbound NVL Write payloads). NVL well-known port is 11001.</summary>
    public int LocalPort { get; set; } = 11001;

    /// <summary>Local bind IPv4. Default 0.0.0.0 (all interfaces).</summary>
    public string LocalBindAddress { get; set; } = "0.0.0.0";

    /// <summary>Manually-configured TwinCAT Target IP. Required for outbound NVL writes (TC must know where to send).</summary>
    public string RemoteHost { get; set; } = "";

    /// <summary>Manually-configured TwinCAT target port for outbound NVL writes.</summary>
    public int RemotePort { get; set; } = 11000;

    /// <summary>
    /// Byte order. MUST be true — TwinCAT NVL payloads are little-endian
    /// byte-by-byte. Big-endian payloads will be silently mis-decoded by the
    /// TC bridge AND by every Beckhoff NC/PLC consumer.
    /// </summary>
    public bool LittleEndian { get; set; } = true;

    /// <summary>
    /// Encoding used to write/read NVL STRING entries. The TF6020 catalog
    /// targets PLCs with codepage-specific STRING decoders (Windows-1252 on
    /// most build machines), so a mismatched encoding would silently corrupt
    /// extended characters (umlauts, accents) on either side of the bridge.
    /// </summary>
    public NvlStringEncoding NvlStringEncoding { get; set; }

    /// <summary>The set of NVL Read/Write lists this Agent participates in. One entry per direction-by-list-ID pair.</summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<NvlListConfig> NvlLists { get; set; } = new();

    /// <summary>Optional path to the ads-symbol-cache directory. Empty = use built-in/runtime AMSNetId->Hostname map.</summary>
    public string SymbolTable { get; set; } = "";

    /// <summary>Optional separator char support for parsing inbound NVL write payloads. Rarely used with NVL but kept for parity.</summary>
    public string? SplitChar { get; set; } = " ";
}
