/*
 * Diagnostic snapshot of one Modbus client connection, filled by GetDiagInfo as thirteen unsigned
 * 32-bit fields.
 */
using System;

namespace Evlarel.Io.ModbusClient.Services.Internal
{
    public struct DiagReg
    {
        public UInt32 State;
        /// <summary>
        /// The address is held as a single 32-bit number, not as text.
        /// </summary>
        public UInt32 IpAddress;
        public UInt32 UnitId;
        public UInt32 OfflineCnt;
        public UInt32 ExceptionCnt;
        public UInt32 ExceptionCode;
        public UInt32 ExceptionFC;
        public UInt32 ExceptionRegAddr;
        public UInt32 AvgNetCycleTime;
        public UInt32 MinNetCycleTime;
        public UInt32 MaxNetCycleTime;
        public UInt32 ActualCycleTime;
        public UInt32 AdditionalErr;
    }
}
