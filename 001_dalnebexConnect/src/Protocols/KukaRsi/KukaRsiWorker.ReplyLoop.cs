/*
 * Runs the KUKA RSI reply thread as a blocking receive-and-send loop on the socket the worker
 * bound. It records cycle, timeout, oversize, late-reply and allocation figures in shared fields
 * through Interlocked. The loop captures generation, socket and sender address at start and runs
 * until _stop is set or the generation changes. An exception thrown after that counts as shutdown;
 * any other exception is logged, faults the worker and fails the first-packet wait.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.KukaRsi
{
    public sealed partial class KukaRsiWorker
    {
        /// <summary>
        /// The reply thread: receives each <c>&lt;Rob&gt;</c> datagram, answers it at once with the
        /// <c>&lt;Sen&gt;</c> reply addressed back to its sender and keeps the cycle statistics.
        /// Before the first packet the receive timeouts only wait for the controller; afterwards
        /// <c>MaxConsecutiveTimeouts</c> silent receive windows in a row fault the worker so the
        /// reconnect loop rebinds. Any other failure faults the worker as well.
        /// </summary>
        private void ReplyLoop()
        {
            // The captured generation retires this thread once a reconnect bumps _generation, and
            // it lets exceptions from the closed socket end the thread quietly.
            var generation = Volatile.Read(ref _generation);
            var socket = _socket;
            var address = _rxAddress;
            // Without a socket or sender address there is nothing to serve, so the thread ends
            // without faulting.
            if (socket == null || address == null)
                return;
            var seenFirst = false;
            var consecutiveTimeouts = 0;
            long previousArrival = 0;
            long cycles = 0;
            var warmup = AllocWarmupCycles;
            try
            {
                // Each silent receive window raises a TimedOut SocketException, which drives the
                // timeout counting below.
                socket.ReceiveTimeout = _receiveTimeoutMs;
                while (!_stop && generation == Volatile.Read(ref _generation))
                {
                    int received;
                    try
                    {
                        received = socket.ReceiveFrom(_rx.AsSpan(), SocketFlags.None, address);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode is SocketError.TimedOut or SocketError.WouldBlock)
                    {
                        // Before the first packet, timeouts are not counted, so the thread may
                        // wait for the controller indefinitely.
                        if (!seenFirst)
                            continue;
                        Interlocked.Increment(ref _timeouts);
                        consecutiveTimeouts++;
                        // A zero or negative _maxTimeouts never faults on silence; with 3 windows
                        // of 4 ms, about 12 ms without a packet stops the loop.
                        if (_maxTimeouts > 0 && consecutiveTimeouts >= _maxTimeouts)
                            throw new TimeoutException(
                                $"KUKA RSI interface {WorkerName}: no packet from the controller for {consecutiveTimeouts} receive windows of {_receiveTimeoutMs} ms");
                        continue;
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode is SocketError.MessageSize)
                    {
                        // A datagram larger than the buffer is counted as malformed and gets no
                        // reply.
                        RecordOversized();
                        continue;
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionReset)
                    {
                        // An ICMP port-unreachable for an earlier reply; the next datagram decides.
                        continue;
                    }

                    var arrival = Stopwatch.GetTimestamp();
                    consecutiveTimeouts = 0;
                    // A datagram that fills the whole buffer may have been truncated, so it is
                    // treated as oversized as well.
                    if (received >= _rx.Length)
                    {
                        RecordOversized();
                        continue;
                    }

                    // HandlePacket reads the request from _rx and returns the reply length in _tx,
                    // which is sent straight back to the sender.
                    var length = HandlePacket(received);
                    socket.SendTo(_tx.AsSpan(0, length), SocketFlags.None, address);
                    var sent = Stopwatch.GetTimestamp();

                    // A turnaround longer than one cycle (_cycleTicks, in Stopwatch ticks) counts
                    // as a late reply.
                    if (sent - arrival > _cycleTicks)
                        Interlocked.Increment(ref _lateReplies);
                    // Cycle time is the gap between arrivals, so the first packet records no
                    // cycle.
                    if (previousArrival != 0)
                    {
                        var cycle = arrival - previousArrival;
                        Interlocked.Exchange(ref _lastCycleTicks, cycle);
                        if (cycle > Interlocked.Read(ref _maxCycleTicks))
                            Interlocked.Exchange(ref _maxCycleTicks, cycle);
                    }
                    previousArrival = arrival;
                    Interlocked.Increment(ref _cycles);
                    cycles++;

                    // A negative warmup disables allocation tracking. At the warmup cycle the
                    // thread's allocated bytes become the baseline, and each later cycle publishes
                    // the growth; for example, a warmup of 100 measures from cycle 101 on.
                    if (warmup >= 0)
                    {
                        if (cycles == warmup)
                            _allocBaseline = GC.GetAllocatedBytesForCurrentThread();
                        else if (cycles > warmup)
                            Interlocked.Exchange(ref _allocAfterWarmup, GC.GetAllocatedBytesForCurrentThread() - _allocBaseline);
                    }

                    // The first answered packet completes the first-packet wait and starts the
                    // timeout counting.
                    if (!seenFirst)
                    {
                        seenFirst = true;
                        _firstPacket?.TrySetResult();
                    }
                }
            }
            catch (Exception ex) when (_stop || generation != Volatile.Read(ref _generation))
            {
                // The socket was closed by DisconnectAsync; the thread just ends.
                _ = ex;
            }
            catch (Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((Microsoft.Extensions.Logging.ILogger)_logger, ex, "KUKA RSI interface {Name}: reply thread stopped", WorkerName);
                // Fault hands the error to the worker; failing _firstPacket keeps anyone still
                // awaiting the first packet from waiting forever.
                Fault(ex);
                _firstPacket?.TrySetException(ex);
            }
        }

        private void RecordOversized()
        {
            Interlocked.Increment(ref _malformed);
            lock (_sync)
                _lastMalformedReason = MalformedOversized;
        }
    }
}
