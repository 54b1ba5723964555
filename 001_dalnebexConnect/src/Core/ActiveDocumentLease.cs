/*
 * Keeps track of which document is active, and makes activation, transfer, release, guarded writes
 * and service reservation wait on one async gate so these changes never overlap. Current returns
 * the client lease in _current, or the service reservation when there is no client lease. Callers
 * pass in callbacks for licensing, owner availability, teardown, start and the web-document
 * lookup, and this class decides their order. It withdraws the old lease before teardown, rechecks
 * licensing and availability, publishes the new lease before start, and undoes the change when
 * something fails. ConfigurationWriteScope records, for each async flow, which lease a
 * configuration write belongs to.
 */
using System.Runtime.CompilerServices;

namespace dalnebex.Connect.Core;

// Owns which logical document is active in the service.
public sealed class ActiveDocumentLease
{
    /// <summary>
    /// A semaphore with a count of one, used as an async mutex. EnterAsync waits on it and the
    /// returned Scope releases it, so each gated member holds it for its whole body, including the
    /// callbacks it awaits.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// AsyncLocal, so each async flow sees only the configuration write it opened or inherited.
    /// </summary>
    private readonly AsyncLocal<ConfigurationWrite?> _configurationWrite = new();
    /// <summary>
    /// The lease held by a client session. It is read and written through Volatile so that Current
    /// can be read without the gate.
    /// </summary>
    private DocumentLease? _current;
    /// <summary>
    /// Set by ReserveServiceAsync and cleared by ReleaseServiceAsync. Current falls back to it when
    /// _current is null.
    /// </summary>
    private DocumentLease? _serviceReservation;
    /// <summary>
    /// The session bound by BindServiceSessionAsync. IsServiceOwner compares against it only while
    /// a reservation exists.
    /// </summary>
    private string? _serviceOwner;

    public ActiveDocumentLease(
        Func<DocumentKey, Task>? documentChanging = null,
        TimeProvider? timeProvider = null)
    {
        // Awaited with the incoming document before a switch, and with null after a release or a
        // failure.
        DocumentChanging = documentChanging;
        TimeProvider = timeProvider ?? TimeProvider.System;
    }

    public Func<DocumentKey, Task>? DocumentChanging { get; set; }
    internal TimeProvider TimeProvider { get; set; }

    /// <summary>
    /// When no handler is set this returns a completed task, so callers can always await it.
    /// </summary>
    private Task DocumentChangingAsync(DocumentKey document) =>
        DocumentChanging?.Invoke(document) ?? Task.CompletedTask;

    /// <summary>
    /// The client lease takes priority. Example: with a reservation for document A and no client
    /// lease, Current is A; after B is activated, Current is B.
    /// </summary>
    public DocumentLease? Current =>
        Volatile.Read(ref _current) ?? Volatile.Read(ref _serviceReservation);
    /// <summary>
    /// Returns a document only while the current flow's scope is still active, was opened as an
    /// ownership change, and captured the same lease object that Current holds now. Any lease swap
    /// since the scope opened makes this null.
    /// </summary>
    internal DocumentKey? ConfigurationWriteDocument
    {
        get
        {
            ConfigurationWrite? write = _configurationWrite.Value;
            return write is { Active: true, OwnershipChange: true } &&
                   ReferenceEquals(write.Lease, Current)
                ? write.Lease.DocumentKey : null;
        }
    }

    /// <summary>
    /// A null document is always allowed. A non-null document must equal Current's key, so when
    /// there is no lease at all, every non-null document is refused.
    /// </summary>
    public bool AllowsWorkers(DocumentKey? document)
    {
        return document is not null ? Current?.DocumentKey == document : true;
    }

    /// <summary>
    /// Order of steps: service refusal, optional admission, owner check, licensing and availability
    /// rechecks, input validation, notify and tear down the old lease, check again, publish the new
    /// lease, start. On success it returns the new lease id and webDocument().
    /// </summary>
    public async Task<DocumentLeaseResult> ActivateAsync(
        string ownerSession,
        DocumentKey document,
        Func<bool> licensed,
        Func<Task> teardown,
        Func<Task> start,
        Func<DocumentKey?> webDocument,
        Func<bool>? ownerAvailable = null,
        Func<DocumentLeaseResult?>? admit = null)
    {
        using IDisposable ordering = await EnterAsync();
        // When a reservation is bound to another session, every other caller is refused before any
        // callback runs.
        DocumentLeaseResult? serviceRefusal = ServiceRefusal(ownerSession);
        if (serviceRefusal is not null)
        {
            return serviceRefusal;
        }

        // admit runs only when it is supplied, and only after its own licensing and availability
        // checks. A non-null result ends the call, with WebDocument taken from Current or, if
        // there is none, from webDocument().
        if (admit is not null)
        {
            if (!licensed())
            {
                return new DocumentLeaseResult(
                    false, ErrorMessages.Licensing);
            }

            if (ownerAvailable?.Invoke() == false)
            {
                return new DocumentLeaseResult(
                    false, ErrorMessages.SessionReplaced);
            }

            DocumentLeaseResult? prior = admit();
            if (prior is not null)
            {
                return prior with
                {
                    WebDocument = Current?.DocumentKey ?? webDocument()
                };
            }
        }

        DocumentLease? old = Current;
        // Another session's lease blocks activation unless the caller is the bound service owner.
        // The refusal carries the holder's document and lease.
        if (old is not null && old.OwnerSession != ownerSession &&
            !IsServiceOwner(ownerSession))
        {
            return new DocumentLeaseResult(
                false, ErrorMessages.WriteSeatHeld, null, old.DocumentKey,
                0, 0, old);
        }

        // Recheck after waiting and again before tearing down the old document.
        if (!licensed())
        {
            return new DocumentLeaseResult(
                false, ErrorMessages.Licensing);
        }

        if (ownerAvailable?.Invoke() == false)
        {
            return new DocumentLeaseResult(
                false, ErrorMessages.SessionReplaced);
        }

        // A blank owner, project or document id is reported as SessionReplaced.
        if (string.IsNullOrWhiteSpace(ownerSession) ||
            string.IsNullOrWhiteSpace(document.ProjectId) ||
            string.IsNullOrWhiteSpace(document.DocumentId))
        {
            return new DocumentLeaseResult(
                false, ErrorMessages.SessionReplaced);
        }

        // Observers are told about the incoming document before the old one is torn down.
        await DocumentChangingAsync(document);
        if (Current is not null)
        {
            // Cleared before teardown so Current stops showing the old lease. A failed teardown
            // then leaves no lease, and observers are told null.
            Volatile.Write(ref _current, null);
            try
            {
                await teardown();
            }
            catch
            {
                await DocumentChangingAsync(null!);
                return new DocumentLeaseResult(
                    false, ErrorMessages.DocumentReleaseFailed);
            }
        }

        // Licensing and availability are checked a third time after teardown. Failing here leaves
        // no lease, because the old one is already gone.
        if (!licensed())
        {
            await DocumentChangingAsync(null!);
            return new DocumentLeaseResult(
                false, ErrorMessages.Licensing);
        }

        if (ownerAvailable?.Invoke() == false)
        {
            await DocumentChangingAsync(null!);
            return new DocumentLeaseResult(
                false, ErrorMessages.SessionReplaced);
        }

        DocumentLease lease = new(
            Guid.NewGuid().ToString(ErrorMessages.LeaseIdFormat), ownerSession, document)
        {
            Since = TimeProvider.GetUtcNow()
        };
        // Published before start so that start, and anything it triggers, sees the new lease
        // through Current.
        Volatile.Write(ref _current, lease);
        // Only when the caller is the bound service owner does the reservation move to this
        // document. Current then falls back to it after a later release.
        RememberServiceDocument(ownerSession, document);
        try
        {
            await start();
        }
        catch
        {
            // When start fails, the lease is withdrawn, observers are told null and teardown is
            // attempted. The result is DocumentReleaseFailed whether or not that teardown
            // succeeds.
            Volatile.Write(ref _current, null);
            await DocumentChangingAsync(null!);
            try
            {
                await teardown();
            }
            catch
            {
                // The process is already losing ownership of this document.
            }

            return new DocumentLeaseResult(
                false, ErrorMessages.DocumentReleaseFailed);
        }

        return new DocumentLeaseResult(
            true, null, lease.LeaseId, webDocument());
    }

    /// <summary>
    /// Moves the active document to ownerSession through the shared write seat. A null document
    /// keeps the current document as the target.
    /// </summary>
    public async Task<DocumentLeaseResult> TransferAsync(
        string ownerSession,
        DocumentKey? document,
        Func<bool> licensed,
        Func<Task> teardown,
        Func<Task> start,
        Func<DocumentKey?> webDocument,
        WriteSeatRegistry? writeSeats = null,
        Func<bool>? ownerAvailable = null)
    {
        using IDisposable ordering = await EnterAsync();
        DocumentLeaseResult? serviceRefusal = ServiceRefusal(ownerSession);
        if (serviceRefusal is not null)
        {
            return serviceRefusal;
        }

        if (!licensed())
        {
            return new DocumentLeaseResult(
                false, ErrorMessages.Licensing);
        }

        if (ownerAvailable?.Invoke() == false ||
            string.IsNullOrWhiteSpace(ownerSession) ||
            (document is not null &&
             (string.IsNullOrWhiteSpace(document.ProjectId) ||
              string.IsNullOrWhiteSpace(document.DocumentId))))
        {
            return new DocumentLeaseResult(
                false, ErrorMessages.SessionReplaced);
        }

        // Identify the outgoing document, when there is one.
        DocumentLease? old = Current;
        // Example: a null document with Current on A targets A. A null document with no Current
        // leaves target null, and the call succeeds without creating a lease.
        DocumentKey? target = document ?? old?.DocumentKey;

        // Take the shared write seat ahead of the document change. Refuse when
        // the seat is held elsewhere or the request fails.
        WriteSeatDecision decision = writeSeats is null
            ? new WriteSeatDecision(true, null, null, 0, null, null, 0, 0)
            : await writeSeats.TakeoverAsync(
                ErrorMessages.ServiceWriteSeatHolder + ownerSession);
        if (!decision.Ok)
        {
            // Only a WriteSeatHeld refusal passes its retry and takeover timings back. Every other
            // refusal becomes SeatRequestFailed.
            return decision.Reason == ErrorMessages.WriteSeatHeld
                ? new DocumentLeaseResult(
                    false,
                    ErrorMessages.WriteSeatHeld,
                    null,
                    null,
                    decision.RetryAfterMs,
                    decision.TakenOverAgoMs)
                : new DocumentLeaseResult(
                    false, ErrorMessages.SeatRequestFailed);
        }

        // With an enforced registry, if the old lease belongs to another session whose seat holder
        // was not the one displaced and still holds a seat, the call reports success and leaves
        // the lease as it is.
        if (old is not null && old.OwnerSession != ownerSession &&
            (writeSeats?.Enforced ?? false) &&
            decision.DisplacedHolderId != old.SeatHolderId &&
            writeSeats.Holds(old.SeatHolderId))
        {
            return new DocumentLeaseResult(true, null);
        }
        // No document means no service session to admit.
        if (target is null)
        {
            return new DocumentLeaseResult(true, null);
        }

        DocumentLease lease = new(
            Guid.NewGuid().ToString(ErrorMessages.LeaseIdFormat), ownerSession, target)
        {
            Since = TimeProvider.GetUtcNow()
        };
        // For the same document only the lease identity changes. There is no notification,
        // teardown or start.
        if (old?.DocumentKey == target)
        {
            Volatile.Write(ref _current, lease);
            return new DocumentLeaseResult(
                true, null, lease.LeaseId, webDocument());
        }

        // Withdraw the current lease before removing the old binding. Observers
        // that snapshot _current after this point cannot resurrect the evicted
        // host and briefly attach it to the replacement.
        Volatile.Write(ref _current, null);
        try
        {
            await DocumentChangingAsync(target);
            if (old is not null)
            {
                await teardown();
            }

            // Throwing sends a late loss of licensing or availability into the same rollback as a
            // teardown or start failure.
            if (!licensed() || ownerAvailable?.Invoke() == false)
            {
                throw new InvalidOperationException(
                    ErrorMessages.DocumentTransferCancelled);
            }

            // Arm the admission gate, then direct the engine to the target.
            Volatile.Write(ref _current, lease);
            await start();
            return new DocumentLeaseResult(
                true, null, lease.LeaseId, webDocument());
        }
        catch
        {
            // Rollback notifies the old document, tears down whatever partly started, republishes
            // the old lease and restarts it if there was one. It then hands the seat back to the
            // displaced holder. A clean rollback still returns SwitchFailed.
            Volatile.Write(ref _current, null);
            try
            {
                await DocumentChangingAsync(old?.DocumentKey!);
                await teardown();
                Volatile.Write(ref _current, old);
                if (old is not null)
                {
                    await start();
                }

                if (writeSeats is not null &&
                    !await writeSeats.RestoreAsync(
                        ErrorMessages.ServiceWriteSeatHolder +
                        ownerSession,
                        decision.DisplacedHolderId))
                {
                    throw new InvalidOperationException(
                        ErrorMessages.WriteSeatRestoreFailed);
                }

                return new DocumentLeaseResult(
                    false, ErrorMessages.SwitchFailed);
            }
            catch
            {
                // If the rollback itself fails, the engine state is unknown. No lease remains, the
                // registry goes fail-closed, observers are told null, and a final teardown is
                // attempted with its error ignored.
                Volatile.Write(ref _current, null);
                writeSeats?.EnterFailClosed(
                    ErrorMessages.UnityUnknownAfterDocumentSwitch);
                await DocumentChangingAsync(null!);
                try
                {
                    await teardown();
                }
                catch
                {
                    // Already failed.
                }

                return new DocumentLeaseResult(
                    false,
                    ErrorMessages.UnityUnknownAfterDocumentSwitch);
            }
        }
    }

    public async Task<DocumentLeaseResult> ReleaseAsync(
        string ownerSession, string leaseId, Func<Task> teardown)
    {
        using IDisposable ordering = await EnterAsync();
        // The bound service owner cannot release here and gets ServiceReservation;
        // ReleaseServiceAsync handles that case.
        if (IsServiceOwner(ownerSession))
        {
            return new DocumentLeaseResult(
                false, ErrorMessages.ServiceReservation);
        }

        DocumentLease? old = Current;
        // This compares against Current, so when only a reservation exists, the reservation's
        // owner and id must match.
        if (old is null || old.OwnerSession != ownerSession ||
            old.LeaseId != leaseId)
        {
            return new DocumentLeaseResult(
                false, ErrorMessages.MessageQueueDoesNotExist);
        }

        return await ReleaseLockedAsync(teardown);
    }

    /// <summary>
    /// Releases without checking the lease id, and only when the client lease in _current belongs
    /// to this session; the reservation is never considered.
    /// </summary>
    public async Task ReleaseOwnerAsync(
        string ownerSession, Func<Task> teardown)
    {
        using IDisposable ordering = await EnterAsync();
        if (Volatile.Read(ref _current)?.OwnerSession == ownerSession)
        {
            await ReleaseLockedAsync(teardown);
        }
    }

    /// <summary>
    /// Must be called while holding the gate. It clears only the client lease and tells observers
    /// null before teardown, so even a failed teardown leaves no client lease.
    /// </summary>
    private async Task<DocumentLeaseResult> ReleaseLockedAsync(
        Func<Task> teardown)
    {
        Volatile.Write(ref _current, null);
        await DocumentChangingAsync(null!);
        try
        {
            await teardown();
            return new DocumentLeaseResult(true, null);
        }
        catch
        {
            return new DocumentLeaseResult(
                false, ErrorMessages.DocumentReleaseFailed);
        }
    }

    /// <summary>
    /// Runs apply under the gate so it cannot overlap a document change. With no current lease any
    /// session may write. Otherwise the owner must match, and a non-null leaseId must match as
    /// well; refused receives the blocking lease.
    /// </summary>
    public async Task<bool> WriteAsync(
        string ownerSession,
        string? leaseId,
        Action apply,
        Func<bool>? sessionAvailable = null,
        Action<DocumentLease>? refused = null)
    {
        using IDisposable ordering = await EnterAsync();
        if (sessionAvailable?.Invoke() == false)
        {
            return false;
        }

        DocumentLease? current = Current;
        if (current is not null &&
            (current.OwnerSession != ownerSession ||
             (leaseId is not null && current.LeaseId != leaseId)))
        {
            refused?.Invoke(current);
            return false;
        }

        apply();
        return true;
    }

    /// <summary>
    /// The async form of the method above. apply is awaited while the gate is still held, so
    /// calling a gated member from inside it would wait forever, because SemaphoreSlim does not
    /// allow reentry.
    /// </summary>
    public async Task<bool> WriteAsync(
        string ownerSession,
        string? leaseId,
        Func<Task> apply,
        Func<bool>? sessionAvailable = null,
        Action<DocumentLease>? refused = null)
    {
        using IDisposable ordering = await EnterAsync();
        if (sessionAvailable?.Invoke() == false)
        {
            return false;
        }

        DocumentLease? current = Current;
        if (current is not null &&
            (current.OwnerSession != ownerSession ||
             (leaseId is not null && current.LeaseId != leaseId)))
        {
            refused?.Invoke(current);
            return false;
        }

        await apply();
        return true;
    }

    internal async Task<IDisposable> EnterAsync(
        CancellationToken ct = default)
    {
        // Cancellation only affects the wait. Once the gate is entered, disposing the returned
        // scope is the only way to release it.
        await _gate.WaitAsync(ct);
        return new Scope(() => _gate.Release());
    }

    /// <summary>
    /// Captures Current when the scope opens; with no lease it stores null. Disposing marks this
    /// write inactive and restores the outer value, so scopes can nest.
    /// </summary>
    internal IDisposable ConfigurationWriteScope(bool ownershipChange)
    {
        ConfigurationWrite? previous = _configurationWrite.Value;
        DocumentLease? lease = Current;
        ConfigurationWrite? write = lease is null
            ? null
            : new ConfigurationWrite(lease, ownershipChange);
        _configurationWrite.Value = write;
        return new Scope(() =>
        {
            if (write is not null)
            {
                write.Active = false;
            }
            _configurationWrite.Value = previous;
        });
    }

    private sealed class ConfigurationWrite(
        DocumentLease lease, bool ownershipChange)
    {
        public DocumentLease Lease { get; } = lease;
        public bool OwnershipChange { get; } = ownershipChange;
        /// <summary>
        /// Flows forked inside the scope keep a reference to this object after the AsyncLocal is
        /// restored. Clearing Active lets them see that the write has ended.
        /// </summary>
        public volatile bool Active = true;
    }

    private sealed class Scope(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }

    // A service-owned reservation. While it is held, other owners are refused.
    public bool ServiceReserved => Volatile.Read(ref _serviceReservation) is not null;

    /// <summary>
    /// True only while a reservation exists and owner equals the bound session.
    /// </summary>
    private bool IsServiceOwner(string owner)
    {
        return ServiceReserved && owner == _serviceOwner;
    }

    private DocumentLeaseResult? ServiceRefusal(string owner)
    {
        // A null result means the caller may proceed. A refusal reports the current document and
        // lease.
        return ServiceReserved && !IsServiceOwner(owner)
            ? new DocumentLeaseResult(
                false, ErrorMessages.WriteSeatHeld,
                null, Current?.DocumentKey, 0, 0, Current)
            : null;
    }

    /// <summary>
    /// True only when the registry reports that the service's prefixed holder id holds a seat.
    /// </summary>
    public bool ServiceHoldsSeat(WriteSeatRegistry? seats) =>
        seats is not null && Volatile.Read(ref _serviceReservation) is not null &&
        !string.IsNullOrEmpty(_serviceOwner) &&
        seats.Holds(ErrorMessages.ServiceWriteSeatHolder +
                    _serviceOwner);

    private void RememberServiceDocument(string owner, DocumentKey document)
    {
        // The with expression copies the reservation with the new key, keeping its lease id and
        // Since.
        if (IsServiceOwner(owner) &&
            Volatile.Read(ref _serviceReservation) is { } reservation)
        {
            Volatile.Write(
                ref _serviceReservation,
                reservation with { DocumentKey = document });
        }
    }

    /// <summary>
    /// Calling this again returns true even for a different document, and the first document is
    /// kept. It is refused while a client lease exists.
    /// </summary>
    public async Task<bool> ReserveServiceAsync(DocumentKey document)
    {
        using IDisposable ordering = await EnterAsync();
        if (ServiceReserved)
        {
            return true;
        }

        if (_current is not null)
        {
            return false;
        }

        Volatile.Write(
            ref _serviceReservation,
            new DocumentLease(
                Guid.NewGuid().ToString(ErrorMessages.LeaseIdFormat),
                ErrorMessages.ServiceReservation, document)
            {
                Since = TimeProvider.GetUtcNow()
            });
        return true;
    }

    public async Task<bool> BindServiceSessionAsync(
        string owner, Func<bool> generationIsCurrent)
    {
        using IDisposable ordering = await EnterAsync();
        // Binding goes ahead only if generationIsCurrent returns true while the gate is held.
        if (!ServiceReserved || !generationIsCurrent())
        {
            return false;
        }

        _serviceOwner = owner;
        // An existing client lease is reissued to the new owner with the same id, document and
        // Since, so lease-id checks still match.
        if (_current is not null)
        {
            Volatile.Write(
                ref _current,
                new DocumentLease(
                    _current.LeaseId, owner, _current.DocumentKey)
                {
                    Since = _current.Since
                });
        }

        return true;
    }

    /// <summary>
    /// Drops the reservation and its owner first, then releases any client lease.
    /// ReleaseLockedAsync tells observers null even when there was no client lease; teardown
    /// defaults to a no-op.
    /// </summary>
    public async Task ReleaseServiceAsync(Func<Task>? teardown = null)
    {
        using IDisposable ordering = await EnterAsync();
        if (!ServiceReserved)
        {
            return;
        }

        Volatile.Write(ref _serviceReservation, null);
        _serviceOwner = null;
        await ReleaseLockedAsync(teardown ?? (() => Task.CompletedTask));
    }
}
