/*
 * Write-seat lease source: it acquires a seat for a holder key, keeps the lease alive by
 * heartbeat, releases or transfers it to another holder, and reports pool information.
 */
namespace dalnebex.Connect.Licensing.WriteSeats;

public interface ISeatLeaseSource
{
    ValueTask<SeatAcquireResult> AcquireAsync(string holderKey, CancellationToken cancellationToken = default);
    ValueTask<bool> HeartbeatAsync(SeatLease lease, CancellationToken cancellationToken = default);
    ValueTask ReleaseAsync(SeatLease lease, CancellationToken cancellationToken = default);
    ValueTask<SeatTransferResult> TransferAsync(SeatLease from, string toHolderKey, CancellationToken cancellationToken = default);
    SeatPoolInfo Info();
}
