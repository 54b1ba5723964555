namespace dalnebex.Connect.Licensing.WriteSeats;

public interface ISeatLeaseSource
{
    ValueTask<SeatAcquireResult> AcquireAsync(string holderKey, CancellationToken cancellationToken);
    ValueTask<bool> HeartbeatAsync(SeatLease lease, CancellationToken cancellationToken);
    ValueTask ReleaseAsync(SeatLease lease, CancellationToken cancellationToken);
    ValueTask<SeatTransferResult> TransferAsync(SeatLease from, string toHolderKey, CancellationToken cancellationToken);
    SeatPoolInfo Info();
}
