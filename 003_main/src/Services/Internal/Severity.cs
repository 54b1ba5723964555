namespace Evlarel.System.Nm.Services
{
    /// <summary>
    /// Severity of a notification
    /// </summary>
    public enum Severity : uint
    {
        None = 0,
        Info,
        Warning,
        Error,
        Critical,
    }
}
