/*
 * Supplies the real system UTC time through ILicenseClock.
 */
using System;

namespace dalnebex.Connect.Licensing;

public sealed class SystemLicenseClock : ILicenseClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
