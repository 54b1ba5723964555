/*
 * Prints each startup step to the console, ignoring showVisualProgress, and returns a scope that
 * runs an optional close action when disposed.
 */
namespace dalnebex.Connect.Core;

public sealed class ConsoleStartupProgressSink : IStartupProgressSink
{
    public IDisposable Begin(string message, bool showVisualProgress)
    {
        Console.WriteLine(" " + message);
        return StartupProgressScope.Empty;
    }
}

internal sealed class StartupProgressScope : IDisposable
{
    /// <summary>
    /// Holds no close action, so disposing it does nothing.
    /// </summary>
    internal static StartupProgressScope Empty { get; } = new StartupProgressScope(null);

    private readonly Action? close;

    internal StartupProgressScope(Action? close)
    {
        this.close = close;
    }

    public void Dispose()
    {
        close?.Invoke();
    }
}
