namespace dalnebex.Connect.Config;

/// <summary>
/// Mitsubishi PLC (3E Frame) Simulation Settings
/// Configures batch read optimization and CSV import behavior for all device types
/// </summary>
public sealed class MitsubishiSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 5001;
    public int ConnectionTimeoutMs { get; set; } = 5000;

    // Batch Read Optimization
    public bool OptimizeBatchReads { get; set; } = true;
    public int MaxGapSize { get; set; } = 5;
    public int MinBatchSize { get; set; } = 3;
    /// <summary>
    /// The bit and word caps are separate: 960 bits equals 60 sixteen-bit words, half the 120-word
    /// cap.
    /// </summary>
    public int MaxBatchSizeBits { get; set; } = 960;   // A-Series 3E frame limit
    public int MaxBatchSizeWords { get; set; } = 120;
    /// <summary>
    /// Empty means no CSV file is configured.
    /// </summary>
    public string CsvFile { get; set; } = "";

    // Import control
    public bool ImportComments { get; set; } = true;
    public int MaxImportDevices { get; set; } = 1000;       // Prevent excessive memory usage
    public bool ValidateDeviceAddresses { get; set; } = true; // Validate address ranges during import

    // Device range control
    public bool ImportPhysicalInputs { get; set; } = true;    // X0-X1FFF
    /// <summary>
    /// X and Y ranges are hexadecimal: 0x0..0x1FFF is 8192 addresses each, while M and D are
    /// decimal (10000 each).
    /// </summary>
    public bool ImportPhysicalOutputs { get; set; } = true;   // Y0-Y1FFF
    public bool ImportInternalRelays { get; set; } = true;    // M0-M9999
    public bool ImportDataRegisters { get; set; } = true;     // D0-D9999
    /// <summary>
    /// T and C each span 256 addresses.
    /// </summary>
    public bool ImportTimers { get; set; } = true;            // T0-T255
    public bool ImportCounters { get; set; } = true;          // C0-C255
    public bool ImportStateRelays { get; set; } = true;
    public bool ImportSpecialDevices { get; set; }
}
