/*
 * Declares the native S7 client seam and its factory delegate. Calls return int codes that
 * ErrorText maps to text. PlcGetStatus writes through a ref int, and ReadBatch fills
 * caller-supplied buffers and results arrays for a list of addresses.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Native S7 client contract.
/// </summary>
internal interface IS7Client
{
    int ConnTimeout { get; set; }
    int PduSizeNegotiated { get; }
    int ConnectTo(string address, int rack, int slot);
    int Disconnect();
    string ErrorText(int error);
    int PlcGetStatus(ref int status);
    int WriteArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer);
    int ReadBatch(IReadOnlyList<S7AreaAddress> addresses, byte[][] buffers, int[] results);
}

internal delegate IS7Client S7ClientFactory();
