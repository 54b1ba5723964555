/*
 * Remote Modbus client interface. CreateServerConfiguration registers a server and hands back a
 * connection id. The connect, disconnect, delete and execute calls all take that id. Every call
 * reports its outcome through ModbusClientResult rather than by throwing.
 */
using System;
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ModbusClient.Services
{
    /// <summary>
    /// Outcome of each client call: a done flag, an error code and extra detail.
    /// </summary>
    public struct ModbusClientResult
    {
                     
        public bool ServiceDone;
        public UInt32 ErrorCode;
        public UInt32 AdditionalInfo;

    }

    [RscService("Evlarel")]
    public interface IModbusClientService
    {

        [RscMethod(1)]
        ModbusClientResult CreateServerConfiguration(ServerConfiguration configuration, out UInt32 connectionId);

        [RscMethod(2)]
        ModbusClientResult GetServerConfiguration(out ServerConfiguration[] configuration);

        [RscMethod(3)]
        ModbusClientResult DeleteServerConfiguration(UInt32 connectionId);

        [RscMethod(4)]
        ModbusClientResult ConnectServer(UInt32 connectionId);

        [RscMethod(5)]
        ModbusClientResult DisconnectServer(UInt32 connectionId);

        /// <summary>
        /// Reads length items from address using the given Modbus function code and returns the
        /// response as raw bytes in output.
        /// </summary>
        [RscMethod(6)]
        ModbusClientResult ExecuteReadFunctionCode(UInt32 connectionId, UInt32 functionCode, UInt32 address,
            UInt32 length, out byte[] output);

        [RscMethod(7)]
        ModbusClientResult ExecuteWriteFunctionCode(UInt32 connectionId, UInt32 functionCode, UInt32 address,
            UInt32 length, byte[] input);

        [RscMethod(8)]
        ModbusClientResult ExecuteReadWriteFunctionCode(UInt32 connectionId, UInt32 addressIn, UInt32 addressOut,
            UInt32 lengthIn, UInt32 lengthOut, byte[] input, out byte[] output);
    }
}
