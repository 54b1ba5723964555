/*
 * Immutable records carry seat lease data, acquire and transfer outcomes, holder details and pool
 * usage, and like all C# records they compare by value.
 */
namespace dalnebex.Connect.Licensing.WriteSeats;

public sealed record SeatLease(string HolderKey, long Generation, DateTimeOffset AcquiredAt, DateTimeOffset Deadline, string Product);
/// <summary>
/// Lease is declared nullable, so check it for null before use.
/// </summary>
public sealed record SeatAcquireResult(bool Ok, SeatLease? Lease, IReadOnlyList<SeatHolderInfo> Holders);
public sealed record SeatTransferResult(bool Ok, SeatLease? Lease, IReadOnlyList<SeatHolderInfo> Holders);
public sealed record SeatHolderInfo(string HolderKey, string Kind, DateTimeOffset Since);
public sealed record SeatPoolInfo(int Max, int Used, IReadOnlyList<SeatHolderInfo> Holders, string Product);
