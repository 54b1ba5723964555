/*
 * Turns the tagged payload of an error frame into an exception object, which the frame reader
 * stores on the frame and RscFrame.ThrowIfError raises later. A code with the high bit set yields
 * RscFatalException and nothing more is read. Any other code makes it read the message, the detail
 * array and a confirmation, then return an RscRemoteException. A payload in the wrong format
 * throws RscProtocolException instead of returning.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace dalnebex.Connect.Protocols.Festo.Rsc
{
    // An error frame: unsigned code, textual message, then detail (a DataValueObject array) and a confirmation.
    // A code with the sign bit set reports a fatal failure and carries no message or detail.
    internal sealed class RscRemoteException : Exception
    {
        public RscRemoteException(uint code, string message, RscDataAccessError? dataAccessError = null) : base(message)
        {
            Code = code;
            DataAccessError = dataAccessError;
        }

        public uint Code { get; }
        public RscDataAccessError? DataAccessError { get; }
    }

    internal sealed class RscFatalException : Exception
    {
        public uint Code { get; init; }
    }

    internal sealed class RscProtocolException : Exception
    {
        public RscProtocolException(string message) : base(message)
        {
        }
    }

    internal sealed class RscTransportException : IOException
    {
        public RscTransportException(string message, Exception? inner = null) : base(message, inner)
        {
        }
    }

    internal static class RscErrors
    {
        /// <summary>
        /// Returns the remote error rather than throwing it, so the caller can call
        /// reader.Complete() and attach the error to the frame; only format violations throw here.
        /// </summary>
        public static async ValueTask<Exception> ReadAsync(RscReader reader, CancellationToken ct = default)
        {
            RscVariant code = await reader.ReadAsync(ct: ct);
            if (code.Type != RscType.Uint32)
            {
                throw new RscProtocolException("Error code must be unsigned.");
            }
            uint value = (uint)code.Value;
            // For example, 0x80000005 has bit 31 set and becomes a fatal exception, while
            // 0x00000005 continues to the message.
            if ((value & 0x80000000U) != 0)
            {
                return new RscFatalException { Code = value };
            }
            RscVariant message = await reader.ReadAsync(ct: ct);
            if (message.Type != RscType.AnsiString)
            {
                throw new RscProtocolException("Error message must be an ANSI string.");
            }
            // The detail is checked for shape but is not kept in the returned exception.
            RscVariant detail = await reader.ReadAsync(ct: ct);
            if (detail.Type != RscType.Array || detail.Element is not { Type: RscType.Object })
            {
                throw new RscProtocolException("Error detail must be a DataValueObject array.");
            }
            // The confirmation is consumed only on the non-fatal path, since a fatal code ends the
            // error payload.
            await reader.ReadConfirmationAsync(ct);
            return new RscRemoteException(value, (string)message.Value!);
        }
    }
}
