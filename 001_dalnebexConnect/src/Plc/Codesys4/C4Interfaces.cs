/*
 * CODESYS 4 seams for application files, Modbus run proof, external processes and Windows service
 * control.
 */
namespace dalnebex.Connect.Plc.Codesys4;

public interface IC4ApplicationFiles
{
    /// <summary>
    /// Snapshot, Install and Restore work on application and backup paths, so a caller can back up
    /// an application, install an artifact over it and roll back.
    /// </summary>
    void Snapshot(string application, string backup);
    void Install(string artifact, string application);
    void Restore(string backup, string application, bool existed);
}

public interface IC4ModbusReader
{
    Task<C4RunProof> ReadAsync(C4Artifact artifact, CancellationToken ct);
}

public interface IProcessRunner
{
    Task<C4ProcessResult> RunAsync(C4ProcessRequest request, CancellationToken ct);
}

public interface IServiceController
{
    bool IsAdministrator { get; }
    Task<C4ServiceInfo> InspectAsync(string serviceName, CancellationToken ct);
    Task StopAsync(string serviceName, CancellationToken ct);
    Task StartAsync(string serviceName, CancellationToken ct);
}
