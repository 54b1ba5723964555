/*
 * Runs one poll step of a session. Sessions over a non-SolidCraft source go straight to the CAD
 * Live poll. Otherwise the step connects if needed and checks that the open document is still this
 * session's design. It reads only when something has moved, retrying while the design changes
 * under the read. A good read feeds the diff, records revision, path and name, reports Connected
 * and writes the identity. Auth failures and design switches end the session through the terminal
 * flag; lost connections go to LostApp.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Protocols.CadLive;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>The poll step: find/start SolidCraft, connect, read a consistent snapshot, feed the diff.</summary>
sealed partial class SolidCraftSyncSession
{
    /// <summary>A session over another CAD Live source (no token reader, no launch support).</summary>
    public SolidCraftSyncSession(string id, SolidCraftConnectRequest request, ISolidCraftBrowser browser,
        SolidCraftTimings timings, ILogger logger, ICadLiveSource cadLive)
        : this(id, request, browser, timings, null, logger, source: cadLive)
    {
    }

    private async Task PollAsync(CancellationToken ct)
    {
        if (_source is not SolidCraftSource)
        {
            await PollCadLiveAsync(ct).ConfigureAwait(false);
            return;
        }

        try
        {
            if (!_source.IsConnected)
            {
                // Launch preparation runs only for sessions with launch support. A false result
                // from it or from ConnectAsync ends this poll, and the next poll tries again.
                if (_launchSupport != null && !await PrepareLaunchAsync(ct).ConfigureAwait(false)) return;
                if (!await ConnectAsync(ct).ConfigureAwait(false)) return;
            }

            if (_identityResetRequested)
            {
                // The flag is cleared before the reset runs, so a failed reset is not repeated on
                // later polls unless something requests it again.
                _identityResetRequested = false;
                if (!await ResetIdentityAsync(ct).ConfigureAwait(false)) return;
            }

            for (var attempt = 0; attempt < MaxConsistencyAttempts; attempt++)
            {
                var opening = await _source.InspectAsync(ct).ConfigureAwait(false);
                var name = SolidCraftDesignState.ReadName(opening);
                var path = SolidCraftDesignState.ReadPath(opening);

                // The app switched to another document: this session's design is gone.
                var wanted = _acceptedDesign ?? _designId;
                // The accepted design takes precedence over the requested id; with neither set,
                // any open document is taken.
                if (wanted != null && !DesignMatches(wanted, name, path))
                {
                    SetStatus(SolidCraftStates.DesignCanceled, SolidCraftMessages.DesignSwitched
                        + " (" + DescribeDesign(name, path) + ")");
                    _source.Close();
                    _terminal = true;
                    return;
                }

                // Nothing moved since the last good read: no read is needed.
                var revision = SolidCraftDesignState.ReadRevision(opening);
                // A pending identity answer forces one read even at an unchanged revision; the
                // flag is cleared below once that read starts.
                var answered = _identityAnswered;
                if (!_needRead && !_resyncRequested && !answered && revision == LastReadRevision) return;
                // A revision that went backwards (last read 12, now 3) is treated as a break, and
                // the next update is marked to be a full snapshot.
                if (revision < LastReadRevision) _needSnapshot = true;
                _identityAnswered = false;

                var documentId = await ReadDocumentIdAsync(ct).ConfigureAwait(false);
                // The instance counts as replaced only when both ids are known and differ; a null
                // id keeps the previous one rather than forgetting it.
                if (_lastDocumentId != null && documentId != null && documentId != _lastDocumentId)
                    _instanceReplaced = true;
                _lastDocumentId = documentId ?? _lastDocumentId;

                var read = await ReadAsync(opening, documentId, ct).ConfigureAwait(false);
                if (read.State == null)
                {
                    if (read.IdentityError != null)
                    {
                        SetStatus(SolidCraftStates.Offline, read.IdentityError);
                        _needRead = true;
                        return;
                    }
                    continue; // the design changed during the read: read again
                }

                var state = read.State;
                NoteContinuity(state);
                _diff.Update(state);
                // The revision is written atomically for readers on other threads.
                Interlocked.Exchange(ref _lastRevision, state.Revision);
                _lastPath = state.Path;
                _lastName = state.Name;
                _needRead = false;
                // A resync becomes a snapshot request only after a successful read, so a failed
                // attempt leaves the request pending.
                if (_resyncRequested) { _needSnapshot = true; _resyncRequested = false; }
                SetStatus(SolidCraftStates.Connected, DescribeDesign(state.Name, state.Path));
                await WriteIdentityAsync(state, read.Closing, ct).ConfigureAwait(false);
                return;
            }

            // The design kept changing under every read: try again at the next poll.
            _needRead = true;
        }
        catch (SolidCraftAuthException ex)
        {
            // An authentication failure is final: the session reports design-canceled and closes
            // the source instead of retrying.
            SetStatus(SolidCraftStates.DesignCanceled, ex.Message);
            _source.Close();
            _terminal = true;
        }
        catch (SolidCraftCommandException ex)
        {
            LostApp(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or SocketException or TimeoutException or ObjectDisposedException)
        {
            _logger.LogDebug("SolidCraft {Id}: connection lost: {Message}", Id, ex.Message);
            // The status text names the port, so the user sees which control port stopped
            // answering.
            LostApp($"SolidCraft antwortet nicht mehr auf Port {_port}: {ex.Message}");
        }
    }
}
