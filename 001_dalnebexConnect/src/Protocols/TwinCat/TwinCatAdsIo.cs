/*
 * Adapts a TwinCAT AdsClient to ITwinCatAdsIo by passing connection, handle, symbol, read/write
 * and notification calls straight through and re-raising the client's events as the interface's
 * own. Notifications registered with AddDeviceNotificationEx arrive through ValueNotification and
 * those from AddDeviceNotification through RawNotification, each carrying the userData given at
 * registration.
 */
using System;
using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;

namespace dalnebex.Connect.Protocols.TwinCat
{
    /// <summary>
    /// Implementierung von <see cref="ITwinCatAdsIo"/> auf einem echten <see cref="AdsClient"/>.
    /// </summary>
    internal sealed class TwinCatAdsIo : ITwinCatAdsIo, IDisposable
    {
        /// <summary>
        /// Owned by this instance and released only through Dispose.
        /// </summary>
        private readonly AdsClient _client = new();

        public TwinCatAdsIo()
        {
            // Handlers are attached in the constructor, before any Connect or notification
            // registration; with no subscribers the null-conditional invoke drops the event.
            _client.AdsNotificationEx += (_, e) => ValueNotification?.Invoke(e.UserData, e.Value);
            _client.AdsNotification += (_, e) => RawNotification?.Invoke(e.UserData, e.Data);
            // The sender is replaced by this wrapper, so subscribers never receive the AdsClient
            // itself.
            _client.ConnectionStateChanged += (_, e) => ConnectionStateChanged?.Invoke(this, e);
        }

        public event Action<object, object> ValueNotification;

        public event Action<object, ReadOnlyMemory<byte>> RawNotification;

        public event EventHandler<TwinCAT.ConnectionStateChangedEventArgs> ConnectionStateChanged;

        public void Connect(string netId, int port) => _client.Connect(netId, port);

        public void ReadState() => _client.ReadState();

        public uint CreateVariableHandle(string symbol) => _client.CreateVariableHandle(symbol);

        public void DeleteVariableHandle(uint handle) => _client.DeleteVariableHandle(handle);

        public TwinCatAdsSymbolInfo ReadSymbol(string symbol)
        {
            IAdsSymbol info = _client.ReadSymbol(symbol);
            return new TwinCatAdsSymbolInfo(info.TypeName, info.ByteSize, info.Category, info.IndexGroup, info.IndexOffset);
        }

        public int Read(uint indexGroup, uint indexOffset, Memory<byte> buffer)
        {
            var res = _client.ReadAsResult(indexGroup, indexOffset, buffer.Length);
            // Any result other than NoError becomes an InvalidOperationException naming group,
            // offset and error code.
            if (res.ErrorCode != AdsErrorCode.NoError)
                throw new InvalidOperationException(
                    $"ADS Read failed (IndexGroup {indexGroup} IndexOffset {indexOffset}): {res.ErrorCode}");

            var data = res.Data;
            // Copies at most buffer.Length bytes and returns that count; a shorter reply leaves
            // the rest of buffer untouched.
            var count = Math.Min(data.Length, buffer.Length);
            data.Span.Slice(0, count).CopyTo(buffer.Span);
            return count;
        }

        public void Write(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> buffer) =>
            _client.Write(indexGroup, indexOffset, buffer);

        /// <summary>
        /// Unlike Read, a failure comes back as the returned AdsErrorCode instead of an exception.
        /// </summary>
        public AdsErrorCode TryReadWrite(uint indexGroup, uint indexOffset,
            Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, out int readBytes) =>
            _client.TryReadWrite(indexGroup, indexOffset, readBuffer, writeBuffer, out readBytes);

        public object ReadValue(string symbol, Type type) => _client.ReadValue(symbol, type);

        public void WriteValue(string symbol, object value) => _client.WriteValue(symbol, value);

        public uint AddDeviceNotificationEx(string symbol, NotificationSettings settings, object userData, Type type) =>
            _client.AddDeviceNotificationEx(symbol, settings, userData, type);

        public uint AddDeviceNotification(string symbol, int byteSize, NotificationSettings settings, object userData) =>
            _client.AddDeviceNotification(symbol, byteSize, settings, userData);

        public void DeleteDeviceNotification(uint handle) => _client.DeleteDeviceNotification(handle);

        public void Dispose() => _client.Dispose();
    }
}
