namespace dalnebex.Connect.Config
{
    /// <summary>PLC family of an EtherNet/IP (CIP) interface.</summary>
    public enum EipPlcType
    {
        /// <summary>
        /// ControlLogix is the first member and so the zero value: an unset field reads as
        /// ControlLogix.
        /// </summary>
        ControlLogix,
        Plc5,
        Slc500,
        LogixPccc,
        Micro800,
        MicroLogix,
        Omron,
    }
}
