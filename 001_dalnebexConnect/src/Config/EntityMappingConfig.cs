using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace dalnebex.Connect.Config;

/// <summary>
/// This enum has no string converter, so both JSON libraries write its number; keep the member
/// order.
/// </summary>
public enum InterfaceTypeAdmission
{
    Allowed,
    ExcludedOnPlatform,
    NotAllowedInDelivery
}

/// <summary>TwinCAT ADS symbol value encoding for <c>STRING</c>/<c>WSTRING</c> mappings.</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum TwinCatStringEncoding
{
    /// <summary>
    /// Under both converters the member names are the JSON text, so renaming one changes which
    /// config values are accepted.
    /// </summary>
    Latin1,
    Utf8
}

/// <summary>Gather trigger for a TwinCAT interface.</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum TwinCatUpdateMode
{
    /// <summary>
    /// SumCommand is member zero and so is default(TwinCatUpdateMode).
    /// </summary>
    SumCommand,

    OnChange,

    Cyclic
}

/// <summary>Transport of a Modbus connection.</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModbusTransport
{
    /// <summary>Modbus TCP.</summary>
    Tcp,

    /// <summary>Modbus RTU over a serial line.</summary>
    Rtu
}

/// <summary>Role of a single NVL list.</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum NvlListDirection
{
    /// <summary>
    /// Receive is member zero and so is the default direction.
    /// </summary>
    Receive,

    Send
}

/// <summary>Encoding of an NVL <c>STRING</c> field.</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum NvlStringEncoding
{
    /// <summary>
    /// Utf8 is zero here but Latin1 is zero in TwinCatStringEncoding, so never cast between the two
    /// encodings.
    /// </summary>
    Utf8,

    Latin1
}

/// <summary>Byte order of 32-bit Modbus register pairs.</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModbusWordOrder
{
    /// <summary>High word first.</summary>
    ABCD,
    /// <summary>Low word first.</summary>
    CDAB,
    /// <summary>Byte swap within each word, high word first.</summary>
    BADC,
    /// <summary>Fully reversed.</summary>
    DCBA
}

/// <summary>Connection type of a B&amp;R PVI connection.</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum PviConnectionType
{
    Ansl,
    Ina2000
}

/// <summary>REST API authentication kinds.</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum RestApiAuthKind
{
    /// <summary>
    /// This is the only member, so it is also the zero default.
    /// </summary>
    OAuth2ClientCredentials
}

/// <summary>CtrlX Data Layer subscription ring-buffer behaviour.</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum CtrlXQueueBehaviour
{
    /// <summary>Drop the oldest sample when the ring buffer is full.</summary>
    DiscardOldest,
    /// <summary>Drop the newest sample when the ring buffer is full.</summary>
    DiscardNewest
}

/// <summary>Which parts of a CtrlX Data Layer notification count as a change.</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum CtrlXValueChange
{
    /// <summary>
    /// Each member widens the previous one: status, then value, then timestamp.
    /// </summary>
    Status,
    StatusValue,
    StatusValueTimestamp
}

/// <summary>DENSO controller generation.</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum DensoControllerType
{
    RC8,
    RC9
}

/// <summary>
/// Strict is zero, so an unset value behaves as Strict.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum MappingCoercion
{
    Strict,
    Coerce
}

/// <summary>
/// This enum has no string converter, so its number is written; append new levels at the end
/// instead of reordering.
/// </summary>
public enum PerformanceLevel
{
    Low,
    High,
    Realtime
}

/// <summary>
/// Z is zero and so is default(TrackingUpAxis).
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum TrackingUpAxis
{
    Z,
    Y
}

/// <summary>
/// Raw is zero and so is the default framing.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum UdpFraming
{
    Raw,
    CodesysNvl
}
