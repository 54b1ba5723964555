/*
 * Runs the host as a Windows service and detects whether the service control manager launched the
 * process. WindowsLicenseServerLifetime runs ServiceBase.Run on a background thread and releases
 * the host only after OnStart. A stop from the manager asks the host to stop and blocks until
 * StopAsync runs, while a stop begun by the host is reported back through Stop. IsServiceProcess
 * checks whether the parent process is named "services".
 */
namespace dalnebex.Connect.LicenseServer;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

[SupportedOSPlatform("windows")]
internal sealed class WindowsLicenseServerLifetime : ServiceBase, IHostLifetime
{
  private readonly IHostApplicationLifetime application;
  private readonly TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
  private readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
  /// <summary>
  /// Set to 1 by whichever side begins stopping first, so StopAsync calls Stop only when the stop
  /// did not come from the service manager.
  /// </summary>
  private int stopping;
  public WindowsLicenseServerLifetime(IHostApplicationLifetime application, IConfiguration configuration)
  {
    this.application = application;
    ServiceName = configuration["WindowsService:ServiceName"] ?? "dalnebex Connect License Server";
    CanShutdown = true;
    AutoLog = false;
  }
  public Task WaitForStartAsync(CancellationToken cancellationToken)
  {
    var thread = new Thread(() =>
    {
      // If Run throws, the start wait faults and the host is told to stop.
      try { ServiceBase.Run(this); }
      catch (Exception exception) { started.TrySetException(exception); application.StopApplication(); }
    }) { IsBackground = true, Name = "dalnebex-License-Service" };
    thread.Start();
    return started.Task.WaitAsync(cancellationToken);
  }
  protected override void OnStart(string[] args) => started.TrySetResult();
  protected override void OnStop()
  {
    Interlocked.Exchange(ref stopping, 1);
    application.StopApplication();
    // Holds the manager's callback until the host has stopped, so the service is not reported
    // stopped early.
    stopped.Task.GetAwaiter().GetResult();
  }
  protected override void OnShutdown() => OnStop();
  public Task StopAsync(CancellationToken cancellationToken)
  {
    stopped.TrySetResult();
    if (Interlocked.Exchange(ref stopping, 1) == 0) Stop();
    return Task.CompletedTask;
  }
}

internal static class WindowsServiceProcess
{
  [DllImport("ntdll.dll")]
  private static extern int NtQueryInformationProcess(nint process, int informationClass, out ProcessBasicInformation information, int length, out int returnedLength);
  internal static bool IsServiceProcess()
  {
    if (!OperatingSystem.IsWindows()) return false;
    try
    {
      using var current = Process.GetCurrentProcess();
      // Information class 0 fills the basic-information block; a nonzero status returns false.
      if (NtQueryInformationProcess(current.Handle, 0, out var information, Marshal.SizeOf<ProcessBasicInformation>(), out _) != 0) return false;
      // The checked cast and a parent that has already exited raise exceptions that the filter
      // below turns into false.
      using var parent = Process.GetProcessById(checked((int)information.ParentProcessId));
      return string.Equals(parent.ProcessName, "services", StringComparison.OrdinalIgnoreCase);
    }
    catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception or OverflowException)
    {
      return false;
    }
  }

  private struct ProcessBasicInformation
  {
    public nint Reserved1;
    public nint PebAddress;
    public nint Reserved2;
    public nint Reserved3;
    public nint ProcessId;
    public nint ParentProcessId;
  }
}
