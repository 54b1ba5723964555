/*
 * Reads two input registers over Modbus TCP from a local server on the artifact's port and returns
 * them as a run proof. The blocking client calls run on the thread pool. The second class reports
 * no administrator rights and fails every service operation.
 */
using System.Net.Sockets;
using FluentModbus;

namespace dalnebex.Connect.Plc.Codesys4;

public sealed class C4ModbusReader : IC4ModbusReader
{
    public Task<C4RunProof> ReadAsync(C4Artifact artifact, CancellationToken ct)
        => Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // Short timeouts make an absent local server fail quickly.
            using var client = new ModbusTcpClient { ConnectTimeout = 500, ReadTimeout = 500, WriteTimeout = 500 };
            client.Connect(FormattableString.Invariant($"127.0.0.1:{artifact.Port}"), ModbusEndianness.BigEndian);
            // The checked cast throws OverflowException when UnitId lies outside 0–255.
            var data = client.ReadInputRegisters<ushort>(checked((byte)artifact.UnitId), artifact.BuildIdRegister, 2).ToArray();
            // The synchronous reads ignore the token, so cancellation is checked again afterwards.
            ct.ThrowIfCancellationRequested();
            return new C4RunProof(data[0], data[1]);
        }, ct);
}

public sealed class UnsupportedC4ServiceController : IServiceController
{
    public bool IsAdministrator => false;
    /// <summary>
    /// Errors come back as faulted tasks rather than synchronous throws.
    /// </summary>
    public Task<C4ServiceInfo> InspectAsync(string serviceName, CancellationToken ct) =>
        Task.FromException<C4ServiceInfo>(new InvalidOperationException("Windows service control is unavailable."));
    public Task StopAsync(string serviceName, CancellationToken ct) =>
        Task.FromException(new InvalidOperationException("Windows service control is unavailable."));
    public Task StartAsync(string serviceName, CancellationToken ct) =>
        Task.FromException(new InvalidOperationException("Windows service control is unavailable."));
}
