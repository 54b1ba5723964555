namespace Evlarel.Hardware.OsControl.Services.Internal
{
    /// <summary>
    ///     Defines the possible factory reset types
    /// </summary>
    public enum FactoryResetType : ushort
    {
        /// <summary>
        ///     Resets configuration of device to factory defaults
        /// </summary>
        FactoryResetType1 = 1,

        /// <summary>
        ///     Clear user defined data
        /// </summary>
        FactoryResetType2,

        /// <summary>
        ///     Resets to factory defaults via an internal mRESET handling.
        /// </summary>
        FactoryResetMReset,

        /// <summary>
        ///     Reset Domain in DCP.
        /// </summary>
        LastFactoryResetType
    }
}
