/*
 * Defines an internal exception built from a message alone, without an inner exception.
 */
using System;

namespace dalnebex.Connect.Protocols.Festo
{
    internal sealed class FestoHostException : Exception
    {
        internal FestoHostException(string message) : base(message)
        {
        }
    }
}
