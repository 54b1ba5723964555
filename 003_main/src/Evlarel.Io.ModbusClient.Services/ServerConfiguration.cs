using System;

namespace Evlarel.Io.ModbusClient.Services
{
    /// <summary>
    /// Modbus TCP server the client connects to
    /// </summary>
    public struct ServerConfiguration
    {
        public UInt32 IpAddress;
        public UInt32 Port;
        public UInt32 UnitId;
        public UInt32 TimeoutMs;
    }
}
