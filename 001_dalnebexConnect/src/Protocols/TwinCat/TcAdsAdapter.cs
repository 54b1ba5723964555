/*
 * Declares the ADS I/O seam the adapter works through. It covers connecting by net id and port,
 * symbol handles, raw reads and writes by index group and offset, typed symbol access and device
 * notifications. Handles from CreateVariableHandle and from both AddDeviceNotification forms are
 * uints passed back to the matching Delete call. TryReadWrite returns an AdsErrorCode and reports
 * the bytes read through an out parameter.
 */
using TwinCAT.Ads;

namespace dalnebex.Connect.Protocols.TwinCat;

internal interface ITwinCatAdsIo : IDisposable
{
    void Connect(string netId, int port);
    void ReadState();
    uint CreateVariableHandle(string symbol);
    void DeleteVariableHandle(uint handle);
    TwinCatAdsSymbolInfo ReadSymbol(string symbol);
    int Read(uint indexGroup, uint indexOffset, Memory<byte> buffer);
    void Write(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> buffer);
    AdsErrorCode TryReadWrite(uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, out int readBytes);
    object? ReadValue(string symbol, Type type);
    void WriteValue(string symbol, object value);
    uint AddDeviceNotificationEx(string symbol, NotificationSettings settings, object? userData, Type type);
    /// <summary>
    /// This form takes a byte size instead of a Type, and its userData is not nullable.
    /// </summary>
    uint AddDeviceNotification(string symbol, int byteSize, NotificationSettings settings, object userData);
    void DeleteDeviceNotification(uint handle);
    event Action<object?, object?>? ValueNotification;
    event Action<object?, ReadOnlyMemory<byte>>? RawNotification;
    event EventHandler<TwinCAT.ConnectionStateChangedEventArgs>? ConnectionStateChanged;
}
