/*
 * Declares the OPC UA client seam a worker drives, a factory that builds it from host, port and
 * timeout, and enums for JSON encoding and worker status. Callbacks for data changes, callback
 * errors, connection loss and subscription status are settable properties. Every service call
 * returns a StatusCode, and per-item results come back in out arrays.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LibUA.Core;
using LibUA.Security.Cryptography;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Workers;

public enum JsonEncoding { Utf8, WString, Auto }

internal interface IOpcUaClient : IDisposable
{
    bool IsConnected { get; }
    Action<uint, object> DataChange { get; set; }
    Action<uint, Exception> CallbackError { get; set; }
    Action ConnectionLost { get; set; }
    Action<uint, StatusCode> SubscriptionStatus { get; set; }
    /// <summary>
    /// Connect, OpenSecureChannel, CreateSession and ActivateSession follow the OPC UA order. A
    /// secure channel must exist before a session, and a session is created before it is activated.
    /// </summary>
    StatusCode Connect();
    StatusCode OpenSecureChannel(MessageSecurityMode mode, SecurityPolicy policy, byte[] certificate);
    StatusCode CreateSession(ApplicationDescription description, string name, int timeout);
    StatusCode ActivateSession(object identity, string[] locales);
    StatusCode Read(ReadValueId[] ids, out DataValue[] results);
    StatusCode Write(WriteValue[] values, out uint[] results);
    /// <summary>
    /// The out id is the subscription id that CreateMonitoredItems takes directly and that
    /// SetPublishingMode and DeleteSubscription take in arrays.
    /// </summary>
    StatusCode CreateSubscription(double interval, uint maxNotifications, bool enabled,
        byte priority, out uint id);
    StatusCode CreateMonitoredItems(uint id, TimestampsToReturn timestamps,
        MonitoredItemCreateRequest[] requests, out MonitoredItemCreateResult[] results);
    StatusCode SetPublishingMode(bool enabled, uint[] ids, out uint[] results);
    StatusCode DeleteSubscription(uint[] ids, out uint[] results);
}

internal delegate IOpcUaClient OpcUaClientFactory(string host, int port, int timeout);

/// <summary>
/// Stopped is the zero value. SignalLimitExceeded, Starting and Stale come after Error, so the
/// numeric order does not follow the connection lifecycle.
/// </summary>
public enum WorkerStatus
{
    Stopped,
    Connecting,
    Connected,
    Reconnecting,
    Error,
    /// <summary>The license allows fewer signal rows than are in use.</summary>
    SignalLimitExceeded,
    /// <summary>First connection attempt of a freshly started worker.</summary>
    Starting,
    /// <summary>Session open, but its values are untrustworthy (PLC sentinel, Bad/Uncertain status).</summary>
    Stale,
}
