/*
 * Picks a hardware-info provider for the running operating system. Windows gets the WMI provider
 * with a logger from the given factory, or a no-op factory when none is supplied. Linux gets the
 * Linux provider, and any other system throws PlatformNotSupportedException.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace dalnebex.Connect.Licensing;

public static class HardwareInfoProviderFactory
{
  public static IHardwareInfoProvider CreateForOs(ILoggerFactory? loggerFactory = null)
  {
    loggerFactory ??= NullLoggerFactory.Instance;
    if (OperatingSystem.IsWindows())
      return new WmiHardwareInfoProvider(loggerFactory.CreateLogger<WmiHardwareInfoProvider>());
    if (OperatingSystem.IsLinux())
      return new LinuxHardwareInfoProvider();
    throw new PlatformNotSupportedException("Hardware license provider requires Windows.");
  }
}
