/*
 * Reads one RSC frame from a stream: a 16-byte header, a 4-byte little-endian security token when
 * the header is secure, then a payload whose shape depends on the command type. GetService-family
 * requests carry a null-terminated service name, and the extended variant puts a 2-byte provider
 * handle in front of it. Error frames are decoded into an exception that is stored on the frame
 * rather than thrown. Invoke frames carry tagged values, and any other command must carry no
 * payload. An optional trace hook receives the header and then a growing hex dump of at most the
 * first 32 payload bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace dalnebex.Connect.Protocols.Festo.Rsc
{
    internal sealed record RscFrame(
        RscHeader Header,
        IReadOnlyList<RscVariant> Values,
        uint? SecurityToken = null,
        string? ServiceName = null,
        ushort? ProviderHandle = null,
        Exception? Error = null)
    {
        /// <summary>
        /// Re-throws the exception decoded from an error frame, which is an RscFatalException or an
        /// RscRemoteException; frames without an error do nothing.
        /// </summary>
        public void ThrowIfError()
        {
            if (Error is not null)
            {
                throw Error;
            }
        }
    }

    // Reads a frame presentation stream: macroheader, optional security access (controlled + secure),
    // then a method-dependent prefix and the data tagged values.
    [SuppressMessage("csharpsquid", "S4457", Justification = "Async method intentionally omits CancellationToken checks for single frame read")]
    internal static class RscFrameReader
    {
        /// <summary>
        /// An Error frame passes the expected-type check, so a remote failure is still decoded and
        /// returned instead of being reported as an unexpected frame.
        /// </summary>
        public static async ValueTask<RscFrame> ReadAsync(
            Stream stream,
            RscCommandType? expected = null,
            bool browse = false,
            CancellationToken ct = default,
            Action<RscHandshakeFrame>? handshakeTrace = null)
        {
            byte[] head = new byte[16];
            await RscReader.ReadExactlyAsync(stream, head, ct);
            RscHeader header = RscHeader.Parse(head);
            // Diagnostic: report the parsed header to the trace hook, then the payload bytes as they are read.
            // The hook is null unless tracing is requested (normal connect path is unaffected).
            handshakeTrace?.Invoke(new RscHandshakeFrame(header, ""));
            if (expected is { } want && header.CommandType != want && header.CommandType != RscCommandType.Error)
            {
                throw new RscProtocolException($"Unexpected frame {header.CommandType}, expected {want}.");
            }
            if (header.HasDatagramming && header.CommandType != RscCommandType.ConnectRequest)
            {
                throw new RscProtocolException("Datagramming is only used for the connect request.");
            }
            if (header.CommandType == RscCommandType.ConnectConfirm && !header.HasDataTagging)
            {
                throw new RscProtocolException("Connect confirm must use data tagging.");
            }
            uint? securityToken = null;
            if (header.IsSecure)
            {
                // Reuses the first 4 bytes of the header buffer; this is fine because the header
                // has already been parsed. The token is read outside the RscReader, so it lies
                // before the payload.
                await RscReader.ReadExactlyAsync(stream, head.AsMemory(0, 4), ct);
                securityToken = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(head);
            }
            var reader = new RscReader(stream, browse);
            byte[]? prefix = null;
            int captured = 0;
            if (handshakeTrace is not null)
            {
                prefix = new byte[32]; // first up-to-32 payload bytes
                // The reader is replaced rather than changed, so every payload read goes through
                // the capturing callback. Once 32 bytes are captured, take is 0 and no more trace
                // calls are made.
                reader = new RscReader(stream, browse) { PayloadRead = payload =>
                {
                    // Mirror exactly the bytes the reader consumes from the stream.
                    int take = Math.Min(prefix!.Length - captured, payload.Length);
                    if (take > 0)
                    {
                        payload.Span[..take].CopyTo(prefix.AsSpan(captured));
                        captured += take;
                        handshakeTrace(new RscHandshakeFrame(header, Convert.ToHexString(prefix.AsSpan(0, captured))));
                    }
                } };
            }
            // The payload length comes from the header's DataLength, which the reader uses to
            // bound the payload reads that follow.
            reader.SetPayloadLength(header.DataLength);

            switch (header.CommandType)
            {
                case RscCommandType.GetServiceRequest or RscCommandType.GetServiceExtRequest or RscCommandType.GetServiceProviderRequest:
                    // Only the extended request has a 2-byte provider handle before the name. For
                    // example, an extended payload with DataLength 6 holds the handle in bytes
                    // 0–1, a 3-character name in bytes 2–4 and the terminator in byte 5.
                    int prefixLength = header.CommandType == RscCommandType.GetServiceExtRequest ? 2 : 0;
                    // There must be at least one byte beyond the prefix for the terminator, so an
                    // extended request with DataLength 2 is rejected.
                    if (header.DataLength <= prefixLength)
                    {
                        throw new RscProtocolException("GetService payload must be null-terminated.");
                    }
                    byte[] bytes = await reader.ReadBytesAsync(header.DataLength, ct);
                    if (bytes[^1] != 0)
                    {
                        throw new RscProtocolException("ASCII string is not null-terminated.");
                    }
                    string name;
                    try
                    {
                        // The service name is an international string: ANSI on classic controllers, UTF on IPC.
                        name = RscWriter.TextEncoding(RscType.Utf8String).GetString(bytes, prefixLength, bytes.Length - prefixLength - 1);
                    }
                    catch (System.Text.DecoderFallbackException)
                    {
                        throw new RscProtocolException("International string is not valid UTF.");
                    }
                    // A NUL inside the decoded name means the last byte was not the first
                    // terminator, so the frame is rejected.
                    if (name.IndexOf('\0') >= 0)
                    {
                        throw new RscProtocolException("Service name is not null-terminated.");
                    }
                    reader.Complete();
                    // The handle is read little-endian from the first two bytes only when a prefix
                    // exists; otherwise ProviderHandle stays null.
                    return new RscFrame(header, Array.Empty<RscVariant>(), securityToken, name,
                        prefixLength == 0 ? null : System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes));
                case RscCommandType.InvokeRequest or RscCommandType.InvokeConfirmation:
                    if (!header.HasDataTagging)
                    {
                        throw new RscProtocolException("Connect confirm must use data tagging.");
                    }
                    break;
                case RscCommandType.Error:
                    if (!header.HasDataTagging)
                    {
                        throw new RscProtocolException("Connect confirm must use data tagging.");
                    }
                    // The returned frame has no values; its Error carries the failure that
                    // ThrowIfError will raise.
                    Exception errorException = await RscErrors.ReadAsync(reader, ct);
                    reader.Complete();
                    return new RscFrame(header, Array.Empty<RscVariant>(), securityToken, Error: errorException);
                default:
                    // Commands without a defined payload must have DataLength 0, because no bytes
                    // after the header are consumed for them.
                    if (header.DataLength != 0)
                    {
                        throw new RscProtocolException("Unexpected inline data.");
                    }
                    return new RscFrame(header, Array.Empty<RscVariant>(), securityToken);
            }
            // Only invoke requests and confirmations reach this point; their whole payload is read
            // as tagged values.
            RscHeader headerTagged = header;
            IReadOnlyList<RscVariant> valuesTagged = await reader.ReadPayloadAsync(ct);
            return new RscFrame(headerTagged, valuesTagged, securityToken);
        }
    }
}
