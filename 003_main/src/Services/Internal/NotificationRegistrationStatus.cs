namespace Evlarel.System.Nm.Services.Internal
{
    /// <summary>
    /// Registration status of a notification name
    /// </summary>
    public enum NotificationRegistrationStatus : uint
    {
        None = 0,
        Registering,
        Registered,
        Unregistering,
    }
}
