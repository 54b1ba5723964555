/*
 * Passes each interface member straight to one Sharp7 client and reads a list of addresses in a
 * single multi-item request, copying each item's result code back to the caller.
 */
using Sharp7;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Production adapter wrapping the Sharp7 S7Client library.
/// </summary>
internal sealed class Sharp7Client : IS7Client
{
    /// <summary>
    /// Every member uses this one client, so connection state and timeout are shared across calls.
    /// </summary>
    private readonly S7Client _client = new();

    public int ConnTimeout
    {
        get => _client.ConnTimeout;
        set => _client.ConnTimeout = value;
    }

    public int PduSizeNegotiated => _client.PduSizeNegotiated;

    public int ConnectTo(string address, int rack, int slot) => _client.ConnectTo(address, rack, slot);

    public int Disconnect() => _client.Disconnect();

    public string ErrorText(int error) => _client.ErrorText(error);

    public int PlcGetStatus(ref int status) => _client.PlcGetStatus(ref status);

    public int WriteArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer) =>
        _client.WriteArea(area, dbNumber, start, amount, wordLen, buffer);

    public int ReadBatch(IReadOnlyList<S7AreaAddress> addresses, byte[][] buffers, int[] results)
    {
        var mv = new S7MultiVar(_client);
        for (int i = 0; i < addresses.Count; i++)
        {
            var a = addresses[i];
            // Bit items use an absolute bit index with amount 1, so byte 3 bit 2 gives 3*8+2 = 26;
            // other items use ByteOffset and Length.
            mv.Add(a.Area,
                a.IsBit ? S7Consts.S7WLBit : S7Consts.S7WLByte,
                a.DbNumber,
                a.IsBit ? a.ByteOffset * 8 + a.BitOffset : a.ByteOffset,
                a.IsBit ? 1 : a.Length,
                ref buffers[i]);
        }
        int rc = mv.Read();
        // Per-item codes are copied here, so results needs at least addresses.Count slots; rc is
        // the overall read code.
        Array.Copy(mv.Results, results, addresses.Count);
        return rc;
    }
}
