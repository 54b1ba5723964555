/*
 * Ties the host's lifetime to a named pipe opened by another process. At start it connects as a
 * client, current user only, within 20 seconds. Once the application has started, it sends a
 * single ready byte and then waits for one read. When that read completes or the pipe fails, the
 * application is stopped. StopAsync disposes the pipe, and the resulting ObjectDisposedException
 * ends the wait without another stop request.
 */
namespace dalnebex.Connect.LicenseServer;

using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

internal sealed class ShimLicenseServerLifetime : IHostLifetime, IDisposable
{
  private readonly IHostApplicationLifetime application;
  private readonly string pipeName;
  private NamedPipeClientStream pipe;

  public ShimLicenseServerLifetime(IHostApplicationLifetime application, string pipeName = null)
  {
    this.application = application;
    this.pipeName = pipeName;
  }

  public async Task WaitForStartAsync(CancellationToken cancellationToken)
  {
    pipe = new NamedPipeClientStream(".", pipeName ?? Environment.GetEnvironmentVariable("DALNEBEX_CONNECT_READY_PIPE"),
      PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    await pipe.ConnectAsync(20_000, cancellationToken);
    application.ApplicationStarted.Register(() => _ = ReadyAndWaitForStopAsync());
  }

  private async Task ReadyAndWaitForStopAsync()
  {
    try
    {
      await pipe.WriteAsync(new byte[] { 1 });
      await pipe.FlushAsync();
      _ = await pipe.ReadAsync(new byte[1]);
    }
    catch (IOException)
    {
    }
    catch (ObjectDisposedException)
    {
      return;
    }
    application.StopApplication();
  }
  public Task StopAsync(CancellationToken cancellationToken)
  {
    Dispose();
    return Task.CompletedTask;
  }
  public void Dispose() => pipe?.Dispose();
}
