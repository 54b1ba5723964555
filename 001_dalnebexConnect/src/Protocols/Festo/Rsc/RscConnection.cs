/*
 * Keeps one TCP or TLS link to an RSC controller, runs a version probe and a connect handshake on
 * it, then carries invocations one at a time. ConnectAsync must run first and only once, and the
 * association counts as alive only after the transport (and TLS, if requested) is up. Later calls
 * go through RunAsync, which holds a one-slot semaphore. InvokeCoreAsync then resolves and caches
 * provider and service handles, and ExchangeAsync writes one frame and reads its confirmation
 * under separate send and receive deadlines. Any failure other than a device-reported error calls
 * MarkDead, which disposes the socket so the association cannot be reused.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>One TCP/TLS association with RSC handshake and timeout state.</summary>
internal sealed class RscConnection : IDisposable
{
    /// <summary>
    /// Used when a caller passes no queueTimeout; it bounds only the wait for the semaphore, not
    /// the exchange on the wire.
    /// </summary>
    public static readonly TimeSpan DefaultQueueTimeout = TimeSpan.FromSeconds(150);
    /// <summary>
    /// The connect request always announces this version, and Version starts at the same value
    /// until the connect confirmation replaces it.
    /// </summary>
    private const byte LatestProtocolVersion = 4;
    private const byte InitialProtocolVersion = LatestProtocolVersion;

    /// <summary>Explicit setting consumed by <see cref="ConnectAsync"/>; never read from mutable caller-owned
    /// state at runtime.</summary>
    private readonly FestoConnectRequest settings;
    // RSC correlates frames strictly in order on one connection, so this association
    // admits a single request/reply exchange at a time.
    private readonly SemaphoreSlim requests = new(1, 1);
    /// <summary>
    /// Cache from provider name to handle, using exact ordinal comparison. ResolveAsync fills it
    /// once per provider name, and nothing here clears it, so the cached handles last as long as
    /// the association.
    /// </summary>
    private readonly Dictionary<string, ushort> providers =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Cache of fully resolved (provider, service) name pairs. A hit lets ResolveAsync return
    /// without any lookup traffic.
    /// </summary>
    private readonly Dictionary<(string Provider, string Service), (ushort Provider, ushort Service)> services = [];
    /// <summary>
    /// NoDelay turns off Nagle coalescing, so each small request frame is sent at once instead of
    /// waiting for more data.
    /// </summary>
    private readonly TcpClient socket = new() { NoDelay = true };
    /// <summary>
    /// Null until ConnectAsync runs. With encryption it is replaced by the SslStream that wraps the
    /// network stream, and later exchanges read and write whichever stream is stored here.
    /// </summary>
    private Stream? stream;
    /// <summary>
    /// Flipped from 0 to 1 atomically by ConnectAsync, so a second connect attempt is refused even
    /// when calls race.
    /// </summary>
    private int started;
    /// <summary>
    /// Starts at 1 (dead), so EnsureAlive rejects every request until ConnectAsync writes 0. It is
    /// accessed through Volatile because MarkDead may run from cancellation callbacks on other
    /// threads.
    /// </summary>
    private int dead = 1;
    /// <summary>
    /// Stopwatch timestamp refreshed at the start and end of each exchange. KeepAliveAsync compares
    /// the elapsed time against its idle threshold.
    /// </summary>
    private long lastActivity = Stopwatch.GetTimestamp();
    /// <summary>
    /// Null until SetSecurityToken stores a login token. It is passed into every invoke frame that
    /// is built afterwards.
    /// </summary>
    private uint? securityToken;

    public RscConnection(FestoConnectRequest settings)
        => this.settings = settings;

    /// <summary>
    /// True only after ConnectAsync has written 0 and before MarkDead writes 1 again.
    /// </summary>
    public bool IsAlive => Volatile.Read(ref dead) == 0;
    public byte Version { get; private set; } = InitialProtocolVersion;
    /// <summary>Protocol version announced by the device handshake when the requested one differs.</summary>
    public byte? DetectedVersion { get; private set; }
    /// <summary>Capability flags announced by the device.</summary>
    public byte Flags { get; private set; }

    /// <summary>Whether the TCP association to the robot port is up.</summary>
    internal bool TcpConnected { get; private set; }
    /// <summary>Whether the RSC connect handshake completed on the association.</summary>
    internal bool HandshakeCompleted { get; private set; }
    /// <summary>Outcome of the pre-handshake GET_SERVICE probe.</summary>
    internal RscVersionProbeOutcome VersionProbe => HandshakeTrace.ProbeOutcome;
    /// <summary>TLS result for diagnostics; null when unencrypted or failed before verification.</summary>
    internal RscTlsInfo? TlsInfo { get; private set; }
    /// <summary>Classified GET_SERVICE probe and ConnectLogix results for names-only connection diagnostics.</summary>
    internal RscHandshakeTrace HandshakeTrace { get; private set; } =
        new(RscVersionProbeOutcome.NotAnswered, null, null);

    /// <summary>Connects and performs the handshake within one shared connect budget.</summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Exchange returns the old value, so only the first caller sees 0 and proceeds.
        if (Interlocked.Exchange(ref started, 1) != 0)
            throw new InvalidOperationException("A connection association can only be connected once.");

        // Linked to the caller's token so that either the caller or the connect budget below can
        // end the whole connect sequence.
        CancellationTokenSource? lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // One ConnectTimeoutMs budget covers TCP connect, TLS, the probe and the handshake
            // together. The registration on the next line disposes the socket when this token
            // fires, which aborts whatever I/O is pending.
            lifetime.CancelAfter(settings.ConnectTimeoutMs);
            using CancellationTokenRegistration close = lifetime.Token.Register(socket.Dispose);
            // Captured by the certificate callback so the catch filter further down can tell a
            // certificate rejection apart from other failures.
            SslPolicyErrors policyErrors = SslPolicyErrors.None;
            try
            {
                await socket.ConnectAsync(settings.Host, settings.Port, lifetime.Token).ConfigureAwait(false);
                TcpConnected = true;
                stream = socket.GetStream();
                if (settings.Encrypt)
                {
                    // leaveInnerStreamOpen is false, so disposing the SslStream also disposes the
                    // network stream. The callback records the policy errors and a subject and
                    // thumbprint snapshot taken from a copy of the certificate.
                    SslStream tls = new(stream, leaveInnerStreamOpen: false, (_, certificate, _, errors) =>
                    {
                        policyErrors = errors;
                        using X509Certificate2? verified = certificate is null
                            ? null : new X509Certificate2(certificate);
                        // The protocol and cipher suite are not known yet inside the callback, so
                        // placeholders are stored here and replaced after authentication.
                        TlsInfo = new RscTlsInfo(Strings.TlsNegotiationDefersThereforeNoNegotiatedProtocolObserv, Strings.TlsNegotiationDefersThereforeNoCipherSuite, verified?.Subject, verified?.Thumbprint, errors.ToString());
                        // With validation off, any certificate is accepted. With validation on
                        // and, for example, RemoteCertificateNameMismatch, the callback returns
                        // false, authentication throws, and the certificate catch clause reports
                        // it.
                        return !settings.ValidateCertificate || errors == SslPolicyErrors.None;
                    });
                    // The stream is swapped before authenticating, so Dispose releases the
                    // SslStream even if the TLS handshake fails.
                    stream = tls;
                    await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                    {
                        TargetHost = settings.Host,
                        // Negotiated by the stack instead of hard-coding a TLS minimum the robot may not
                        // support.
                        EnabledSslProtocols = SslProtocols.None
                    }, lifetime.Token).ConfigureAwait(false);
                    // Rebuilt with the negotiated protocol and cipher suite, keeping the subject
                    // and thumbprint captured by the callback.
                    TlsInfo = new RscTlsInfo(
                        tls.SslProtocol.ToString(), tls.NegotiatedCipherSuite.ToString(),
                        TlsInfo?.Subject, TlsInfo?.Thumbprint, policyErrors.ToString());
                }
                // TCP was established; requests are sent only after the retained stream is marked alive.
                Volatile.Write(ref dead, 0);
                // The first exchange is the version-detection probe. A device error comes back
                // inside the frame rather than as a thrown exception, which lets the
                // classification below see it. The callback stores the raw reply in the trace.
                RscFrame probe = await ExchangeAsync(RscFrameWriter.VersionDetection(),
                    RscCommandType.GetServiceConfirmation, false, lifetime.Token,
                    handshake => HandshakeTrace = HandshakeTrace with { ProbeReply = handshake }).ConfigureAwait(false);
                // Classify only; the confirmation already carries any detected version.
                HandshakeTrace = HandshakeTrace with
                {
                    ProbeOutcome = probe.Error is RscFatalException
                        ? RscVersionProbeOutcome.FatalError
                        : probe.Error is not null
                            ? RscVersionProbeOutcome.NonfatalError
                            : probe.Header.ServiceHandle == 0
                                ? RscVersionProbeOutcome.NoHandle
                                : RscVersionProbeOutcome.Handle
                };
                // Only a fatal probe error stops the connect. Nonfatal errors and a zero service
                // handle still go on to the connect request.
                if (probe.Error is RscFatalException)
                    probe.ThrowIfError();
                // DetectedVersion is set only when the probe succeeded and returned a nonzero
                // handle; otherwise it stays null.
                if (probe.Error is null && VersionProbe == RscVersionProbeOutcome.Handle)
                    DetectedVersion = probe.Header.Version;
                // The echoed confirmation and its capability flags are read to learn the negotiated protocol
                // version and flags.
                RscFrame shake = await ExchangeAsync(
                    RscFrameWriter.HeaderOnly(new RscHeader(
                        LatestProtocolVersion, 192, RscCommandType.ConnectRequest, 0, 0, 0, 0, 0)),
                    RscCommandType.ConnectConfirm, false, lifetime.Token,
                    handshake => HandshakeTrace = HandshakeTrace with { ConnectConfirm = handshake })
                    .ConfigureAwait(false);
                // Any error carried by the connect confirmation throws here. Version and Flags are
                // then taken from its header.
                shake.ThrowIfError();
                Version = shake.Header.Version;
                Flags = shake.Header.Flags;
                // Only versions 3 and 4 are accepted. For example, a confirmation that reports
                // version 2 throws here, and the general catch below marks the association dead.
                if (Version is < 3 or > LatestProtocolVersion)
                    throw new RscProtocolException(Strings.ControllerNegotiatedUnsupportedRscProtocolVersionBeneath);
                // Set only after the version check passes, so the failure-prefix logic below can
                // still tell that the handshake did not finish.
                HandshakeCompleted = true;
                Touch();
            }
            catch (Exception) when (settings.Encrypt && settings.ValidateCertificate
                && policyErrors != SslPolicyErrors.None)
            {
                // Reached for any exception once certificate validation was requested and the
                // callback saw policy errors, so the message always names those errors.
                MarkDead();
                throw new RscTransportException(
                    $"TLS certificate validation failed: {policyErrors}. Enable certificate validation only against a controller whose certificate is trusted.",
                    null);
            }
            catch (Exception exception)
            {
                // The checks run in a fixed order: caller cancellation first, then connect-budget
                // expiry, then protocol and remote errors under a probe prefix, then transport
                // exception types, and finally the original exception is rethrown.
                MarkDead();
                if (ct.IsCancellationRequested)
                    throw new OperationCanceledException(ct);
                // The prefix appears only when the probe got no handle and the handshake never
                // completed, so that later errors point at the rejected probe.
                string failurePrefix = VersionProbe == RscVersionProbeOutcome.NoHandle && !HandshakeCompleted
                    ? $"Connect-time version detection rejected protocol version probe ({HandshakeTrace.ProbeReply?.Summary}), retaining the transport and refusing the association as Not eligible. "
                    : "";
                // Because the caller's token was checked just above, a cancelled lifetime token
                // here means the connect timeout expired.
                if (lifetime.IsCancellationRequested)
                    throw new RscTransportException(failurePrefix + Strings.BothTheConnectHandshakeLifetimeCancelsExpireTheConn, null);
                if (failurePrefix.Length > 0 && exception is RscProtocolException)
                    throw new RscProtocolException(failurePrefix + exception.Message);
                if (failurePrefix.Length > 0
                    && exception is RscRemoteException probeRemote)
                    throw new RscProtocolException(
                        $"{failurePrefix}The device answered the confirmation with error 0x{probeRemote.Code:X8}.");
                // Socket, I/O, TLS and disposal faults (disposal includes the socket closed by the
                // timeout registration) are all reported as transport failures that keep the inner
                // exception.
                if (exception is SocketException or IOException
                    or AuthenticationException or ObjectDisposedException)
                    throw new RscTransportException(failurePrefix + Strings.TheTransportOrTlsHandshakeFailedDuringConnecting, exception);
                throw;
            }
        }
        finally
        {
            // The null check is a guard only; lifetime is always assigned before the try block.
            lifetime?.Dispose();
        }
    }

    /// <summary>Invokes one SOAP operation, bounded separately for in-process concurrency and transport I/O.
    /// Capacity waiting does not consume I/O budget. Cancelling an active exchange marks the shared association
    /// dead; callers retain independent ownership and repair of their own sessions.</summary>
    public Task<T> InvokeAsync<T>(string provider, string service, ushort method,
        Action<RscWriter> writeArguments, Func<RscFrame, T> readResult,
        CancellationToken ct = default, TimeSpan? queueTimeout = null, TimeSpan? ioTimeout = null,
        bool browse = false, bool abandonOnCancel = false)
    {
        // Fails before queueing, so an already-cancelled caller never waits on the semaphore.
        ct.ThrowIfCancellationRequested();
        // With abandonOnCancel, the operation runs under CancellationToken.None, so the caller's
        // cancellation cannot interrupt the exchange or mark the association dead.
        var task = RunAsync(token => InvokeCoreAsync(provider, service, method, writeArguments, readResult,
            browse, token), abandonOnCancel ? CancellationToken.None : ct, queueTimeout, ioTimeout);
        if (!abandonOnCancel)
            return task;
        // A pre-cancelled transition cannot abort the remote service. Keep consuming the already-started
        // operation's eventual result while returning promptly to the caller.
        _ = task.ContinueWith(static t => _ = t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // WaitAsync lets the caller stop waiting once its token fires. The operation keeps
        // running, and keeps the semaphore, until it finishes, and the continuation above observes
        // any fault it ends with.
        return task.WaitAsync(ct);
    }

    /// <summary>Bounded no-retry DeviceIdentification READ probe. The caller owns success/failure state.</summary>
    internal Task<bool> KeepAliveAsync(TimeSpan idle, CancellationToken ct)
    {
        // The caller's token bounds only the wait in the queue, because activeCancellation is
        // None. No ioTimeout is given, so only the per-exchange send and receive deadlines apply.
        return RunAsync<bool>(
            async token =>
            {
                // Checked after the semaphore is acquired, so traffic that finished while this
                // call was queued still counts. It returns false without any I/O when the link was
                // used within the idle window.
                if (Stopwatch.GetElapsedTime(Volatile.Read(ref lastActivity)) < idle)
                    return false;
                // The decoded result is discarded. Success returns true, and any failure
                // propagates through RunAsync, which marks the association dead unless it is a
                // device-reported error.
                await InvokeCoreAsync(
                    Strings.Access, Strings.deviceIdentification, 2,
                    static w => w.Write(RscServices.Strings([])), static f => RscServices.DecodeRead(f, 0),
                    browse: false, token).ConfigureAwait(false);
                return true;
            }, ct, DefaultQueueTimeout, null, activeCancellation: CancellationToken.None);
    }

    /// <summary>Runs a multi-frame OPC UA browse exactly like one SOAP invocation while preserving its independent
    /// queue, 120-second wire receive, and independent send timeout policy.</summary>
    internal Task<T> BrowseTransactionAsync<T>(
        Func<RscServices, CancellationToken, Task<T>> walk,
        CancellationToken ct)
        => RunAsync(token => walk(new RscServices(this, browse: true), token), ct,
            null, ioTimeout: RscServices.BrowseTimeout);

    /// <summary>Continues an already-admitted browse transaction without reacquiring the shared capacity gate.</summary>
    internal Task<T> InvokeBrowseUnderLockAsync<T>(ushort method,
        Action<RscWriter> arguments, Func<RscFrame, T> readResult, CancellationToken ct)
        => InvokeCoreAsync(Strings.Access, Strings.access, method, arguments, readResult, true, ct);

    /// <summary>
    /// Two phases: first wait for the single request slot, bounded by the queue timeout, then run
    /// the operation under the active token plus an optional I/O timeout.
    /// </summary>
    private async Task<T> RunAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken ct,
        TimeSpan? queueTimeout,
        TimeSpan? ioTimeout,
        CancellationToken? activeCancellation = null)
    {
        using (CancellationTokenSource waiting = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // A null queueTimeout falls back to DefaultQueueTimeout (150 seconds).
            waiting.CancelAfter(queueTimeout ?? DefaultQueueTimeout);
            try
            {
                await requests.WaitAsync(waiting.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached only when the queue timeout fired; if the caller itself cancelled, the
                // OperationCanceledException passes through unchanged.
                throw new RscTransportException(Strings.TimedOutWaitingForTheExclusiveConnectionToTheConnectedDevice, null);
            }
        }
        // The semaphore is acquired before this try block, so the finally releases it only for a
        // call that actually got the slot.
        try
        {
            // Checked again because the caller may have cancelled while the call was queued.
            ct.ThrowIfCancellationRequested();
            EnsureAlive();

            // activeCancellation lets a caller keep its token for queueing while giving the
            // exchange itself a different token.
            CancellationToken activeCaller = activeCancellation ?? ct;
            using CancellationTokenSource waiting = CancellationTokenSource.CreateLinkedTokenSource(activeCaller);
            // A null ioTimeout means the operation has no overall deadline; each exchange still
            // has its own send and receive timeouts.
            if (ioTimeout is not null) waiting.CancelAfter(ioTimeout.Value);
            try
            {
                return await operation(waiting.Token).ConfigureAwait(false);
            }
            catch (RscRemoteException)
            {
                // The request completed and the connection remains usable despite the device's failure.
                throw;
            }
            catch (Exception exception)
            {
                // Every failure except a device-reported RscRemoteException, including protocol
                // mismatches, invalidates the association, because the frame stream can no longer
                // be trusted to line up.
                MarkDead();
                if (activeCaller.IsCancellationRequested) throw new OperationCanceledException(activeCaller);
                // With the caller not cancelled, a cancelled linked token means the optional I/O
                // timeout expired.
                if (waiting.IsCancellationRequested) throw new RscTransportException(Strings.TimedOutWaitingForTheConnectedDeviceAndTheConnectionWasReset, null);
                if (exception is IOException or SocketException or ObjectDisposedException)
                    throw new RscTransportException(Strings.TransportFailureInvalidatedTheConnectedDeviceConnection, exception);
                throw;
            }
        }
        finally
        {
            requests.Release();
        }
    }

    private async Task<T> InvokeCoreAsync<T>(
        string provider,
        string service,
        ushort method,
        Action<RscWriter> writeArguments,
        Func<RscFrame, T> readResult,
        bool browse,
        CancellationToken ct)
    {
        // Resolution may perform up to two lookup exchanges before the invoke frame; all of them
        // run under the same token and the same request slot.
        var (providerHandle, serviceHandle) = await ResolveAsync(provider, service, browse, ct).ConfigureAwait(false);
        RscFrame response = await ExchangeAsync(
            RscFrameWriter.Invoke(providerHandle, serviceHandle, method, writeArguments, securityToken, version: Version), RscCommandType.InvokeConfirmation, browse, ct)
            .ConfigureAwait(false);
        response.ThrowIfError();
        // The confirmation must echo the same provider, service and method handles, otherwise it
        // is treated as a reply to some other request.
        if (response.Header.ServiceHandle != serviceHandle
            || response.Header.ServiceProviderHandle != providerHandle
            || response.Header.MethodHandle != method)
            throw new RscProtocolException(Strings.InvokeConfirmationCorrelationDoesNotMatchTheRequest);
        return readResult(response);
    }

    private async Task<(ushort Provider, ushort Service)> ResolveAsync(
        string provider,
        string service,
        bool browse,
        CancellationToken ct)
    {
        // A cached pair skips all lookup traffic.
        if (services.TryGetValue((provider, service), out var resolved))
            return resolved;
        if (!providers.TryGetValue(provider, out ushort providerHandle))
        {
            // The provider is looked up with a parent handle of 0, and its handle is read from the
            // reply's ServiceHandle field.
            RscFrame providerReply = await ExchangeAsync(
                RscFrameWriter.ServiceLookup(RscCommandType.GetServiceProviderRequest, provider, 0, version: Version), RscCommandType.GetServiceProviderConfirmation, browse, ct)
                .ConfigureAwait(false);
            providerReply.ThrowIfError();
            providerHandle = providerReply.Header.ServiceHandle;
            // A zero handle is rejected before caching, so a failed lookup never poisons the
            // providers map.
            if (providerHandle == 0) throw new RscProtocolException(Strings.ControllerReturnedAZeroHandleForTheRequestedServiceProvider);
            providers.Add(provider, providerHandle);
        }
        // The service lookup is scoped to the provider handle. The pair that gets cached takes the
        // provider handle from this reply, not from the providers map.
        RscFrame serviceReply = await ExchangeAsync(
            RscFrameWriter.ServiceLookup(RscCommandType.GetServiceExtRequest, service, providerHandle, version: Version), RscCommandType.GetServiceExtConfirmation, browse, ct)
            .ConfigureAwait(false);
        serviceReply.ThrowIfError();
        resolved = (serviceReply.Header.ServiceProviderHandle, serviceReply.Header.ServiceHandle);
        if (resolved.Provider == 0 || resolved.Service == 0)
            throw new RscProtocolException(Strings.ControllerReturnedZeroHandlesForTheRequestedService);
        services.Add((provider, service), resolved);
        return resolved;
    }

    /// <summary>
    /// Send and receive have separate deadlines. Cancellation of the caller's token at any point,
    /// via the registration below, marks the association dead.
    /// </summary>
    private async Task<RscFrame> ExchangeAsync(
        byte[] bytes,
        RscCommandType expected,
        bool browse,
        CancellationToken ct,
        Action<RscHandshakeFrame>? handshakeTrace = null)
    {
        using CancellationTokenRegistration close = ct.Register(MarkDead);
        try
        {
            Touch();
            using (CancellationTokenSource linkedSend =
                       CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // For example, with SendTimeoutMs 5000 a write that stalls for 5 seconds fires
                // this token, which marks the association dead and disposes the socket.
                linkedSend.CancelAfter(settings.SendTimeoutMs);
                using CancellationTokenRegistration closeSend = linkedSend.Token.Register(MarkDead);
                try
                {
                    await RscFrameWriter.WriteAsync(stream!, bytes, linkedSend.Token).ConfigureAwait(false);
                }
                catch (Exception) when (!ct.IsCancellationRequested && linkedSend.IsCancellationRequested)
                {
                    // Reported as a send timeout only when the send deadline fired and the caller
                    // did not cancel.
                    throw new RscTransportException(Strings.TimedOutSendingTheRequestAndTheConnectionWasReset, null);
                }
            }
        }
        finally
        {
            // Prevent stale encoded material from remaining live in the request buffer,
            // including cancellation and transport unwinding.
            CryptographicOperations.ZeroMemory(bytes);
        }

        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Browse replies get a fixed 120-second window; every other reply uses ReceiveTimeoutMs.
        linked.CancelAfter(browse
            ? TimeSpan.FromSeconds(120)
            : TimeSpan.FromMilliseconds(settings.ReceiveTimeoutMs));
        using CancellationTokenRegistration closeReceive = linked.Token.Register(MarkDead);
        try
        {
            return await RscFrameReader.ReadAsync(stream!, expected, browse, linked.Token, handshakeTrace)
                .ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested && linked.IsCancellationRequested)
        {
            // The same rule as the send path: a timeout message only when the receive deadline,
            // not the caller, ended the read.
            throw new RscTransportException(Strings.TimedOutWaitingForResponseAndTheConnectionWasReset, null);
        }
        finally
        {
            // Refreshed even after a failed read, so the keep-alive idle clock counts from the
            // last exchange attempt.
            Touch();
        }
    }

    /// <summary>Stores a protocol-v4 security token received from an explicit Access login.</summary>
    internal void SetSecurityToken(uint token)
    {
        // A zero token is refused, so securityToken holds either null or a nonzero value.
        if (token == 0) throw new RscProtocolException(Strings.ControllerReturnedAZeroSecurityTokenForAnAccessLogin);
        securityToken = token;
    }

    /// <summary>Sends RSC DISCONNECT on the retained transport.</summary>
    internal Task DisconnectAsync(CancellationToken ct = default)
    {
        // Queue wait and I/O are each bounded to 2 seconds. A successful disconnect does not
        // itself mark the association dead.
        return RunAsync(async token =>
        {
            RscFrame response = await ExchangeAsync(
                RscFrameWriter.HeaderOnly(new RscHeader(
                    Version, 64, RscCommandType.DisconnectRequest, 0, 0, 0, 0, 0)),
                RscCommandType.DisconnectConfirm, false, token).ConfigureAwait(false);
            response.ThrowIfError();
            return true;
        }, ct, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    private void Touch() => Volatile.Write(ref lastActivity, Stopwatch.GetTimestamp());
    private void EnsureAlive()
    {
        // Checked inside RunAsync after the slot is held, so a call queued behind a failing one
        // sees that failure.
        if (!IsAlive) throw new RscTransportException(Strings.TheRetainedConnectionIsNoLongerUsable, null);
    }
    internal void MarkDead()
    {
        // The flag is written before the socket is disposed, so code that checks IsAlive after I/O
        // was aborted already sees the association as dead.
        Volatile.Write(ref dead, 1);
        // Disposal cancels pending socket I/O and prevents reuse.
        socket.Dispose();
    }

    public void Dispose()
    {
        // MarkDead closes the socket first; the stream, which may be the SslStream, is then
        // disposed if ConnectAsync ever created it.
        MarkDead();
        stream?.Dispose();
    }
}
