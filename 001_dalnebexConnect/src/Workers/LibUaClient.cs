/*
 * Adapts a LibUA SubscriptionClient to the IOpcUaClient interface, forwarding each connection,
 * session, read/write and subscription call unchanged and returning its StatusCode. The wrapped
 * client is the only state. Connection-lost and subscription-status callbacks are relayed through
 * lambdas set up once in the constructor. Data-change and callback-error handlers are stored
 * directly on the wrapped client.
 */
using System;
using LibUA;
using LibUA.Core;

namespace dalnebex.Connect.Workers
{
    /// <summary>
    /// Wrapper around LibUA SubscriptionClient that implements IOpcUaClient.
    /// </summary>
    internal sealed class LibUaClient : IOpcUaClient
    {
        /// <summary>
        /// The single underlying client that every member forwards to; this wrapper creates it and
        /// Dispose releases it.
        /// </summary>
        private readonly SubscriptionClient _client;

        /// <summary>
        /// Create a LibUA-based client with subscription support.
        /// </summary>
        /// <param name="host">Server hostname or IP.</param>
        /// <param name="port">Server TCP port.</param>
        /// <param name="timeout">Request timeout in milliseconds.</param>
        public LibUaClient(string host, int port, int timeout)
        {
            _client = new SubscriptionClient(host, port, timeout);
            // The lambda reads ConnectionLost only when the event fires, so a handler assigned
            // after construction is still called; with none assigned, the null-conditional call
            // does nothing.
            _client.OnConnectionClosed += () => ConnectionLost?.Invoke();
            // This uses the same deferred lookup for subscription status; plain assignment
            // replaces whatever callback the library client already held.
            _client.OnSubscriptionStatus = (id, status) => SubscriptionStatus?.Invoke(id, status);
        }

        public bool IsConnected
        {
            get { return _client.IsConnected; }
        }

        /// <summary>
        /// The getter and setter go straight to the wrapped client's callback with no relay, so
        /// each assignment takes effect on it immediately.
        /// </summary>
        public Action<uint, object> DataChange
        {
            get { return _client.OnDataChange; }
            set { _client.OnDataChange = value; }
        }

        public Action<uint, Exception> CallbackError
        {
            get { return _client.OnCallbackError; }
            set { _client.OnCallbackError = value; }
        }

        /// <summary>
        /// These are plain stored delegates, reached only through the relays wired in the
        /// constructor.
        /// </summary>
        public Action ConnectionLost { get; set; }

        public Action<uint, LibUA.Core.StatusCode> SubscriptionStatus { get; set; }

        public LibUA.Core.StatusCode Connect()
        {
            return _client.Connect();
        }

        public LibUA.Core.StatusCode OpenSecureChannel(MessageSecurityMode mode, SecurityPolicy policy, byte[] certificate)
        {
            return _client.OpenSecureChannel(mode, policy, certificate);
        }

        public LibUA.Core.StatusCode CreateSession(ApplicationDescription description, string name, int timeout)
        {
            return _client.CreateSession(description, name, timeout);
        }

        public LibUA.Core.StatusCode ActivateSession(object identity, string[] locales)
        {
            return _client.ActivateSession(identity, locales);
        }

        public LibUA.Core.StatusCode Read(ReadValueId[] ids, out DataValue[] results)
        {
            return _client.Read(ids, out results);
        }

        public LibUA.Core.StatusCode Write(WriteValue[] values, out uint[] results)
        {
            return _client.Write(values, out results);
        }

        public LibUA.Core.StatusCode CreateSubscription(double interval, uint maxNotifications, bool enabled, byte priority, out uint id)
        {
            return _client.CreateSubscription(interval, maxNotifications, enabled, priority, out id);
        }

        public LibUA.Core.StatusCode CreateMonitoredItems(uint id, TimestampsToReturn timestamps, MonitoredItemCreateRequest[] requests, out MonitoredItemCreateResult[] results)
        {
            return _client.CreateMonitoredItems(id, timestamps, requests, out results);
        }

        public LibUA.Core.StatusCode SetPublishingMode(bool enabled, uint[] ids, out uint[] results)
        {
            return _client.SetPublishingMode(enabled, ids, out results);
        }

        public LibUA.Core.StatusCode DeleteSubscription(uint[] ids, out uint[] results)
        {
            return _client.DeleteSubscription(ids, out results);
        }

        /// <summary>
        /// This disposes the wrapped client; the relays set in the constructor are not detached
        /// here.
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
