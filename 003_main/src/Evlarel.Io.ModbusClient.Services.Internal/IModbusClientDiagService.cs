/*
 * Remote service that reads the DiagReg snapshot of one Modbus connection, chosen by the id that
 * CreateServerConfiguration returns.
 */
using System;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Io.ModbusClient.Services;

namespace Evlarel.Io.ModbusClient.Services.Internal
{
    [RscService("Evlarel")]
    public interface IModbusClientDiagService
    {
        [RscMethod(1)]
        ModbusClientResult GetDiagInfo(UInt32 connectionId, out DiagReg diagRegs);
    }
}
