namespace dalnebex.Tests.Core;

/// <summary>Polls a condition until it holds; after <c>seconds</c> the wait fails naming what it waited for.</summary>
internal static class Wait
{
    public static async Task Until(Func<bool> condition, string what, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is tested before the deadline, so one met on the last poll still passes;
        // polls every 10 ms.
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(10);
        }
    }
}
