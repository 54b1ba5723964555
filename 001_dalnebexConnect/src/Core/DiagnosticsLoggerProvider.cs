/*
 * Turns every ILogger call into a redacted, truncated DiagLogEntry and writes it to a shared
 * DiagnosticsLogSink. The provider gives each category its own logger holding the full and
 * shortened category names. A logger skips LogLevel.None and the bundle category. When the state
 * implements IDiagnosticsLogState, its own message and stack are used in place of the formatter
 * and exception.
 */
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Core;

/// <summary>
/// ILogger provider that mirrors every log line into the diagnostics log.
/// </summary>
public sealed class DiagnosticsLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// A single sink is shared by every logger this provider creates.
    /// </summary>
    private readonly DiagnosticsLogSink _sink;

    public DiagnosticsLoggerProvider(DiagnosticsLogSink sink) => _sink = sink;

    public ILogger CreateLogger(string categoryName) => new DiagnosticsLogger(categoryName, _sink);

    public void Dispose() { }

    /// <summary>
    /// Critical folds into the same level as Error, and any unlisted value is recorded as info.
    /// </summary>
    internal static string LevelName(LogLevel level) => level switch
    {
        LogLevel.Trace => DiagLevel.Trace,
        LogLevel.Debug => DiagLevel.Dbg,
        LogLevel.Information => DiagLevel.Info,
        LogLevel.Warning => DiagLevel.W,
        LogLevel.Error or LogLevel.Critical => DiagLevel.E,
        _ => DiagLevel.Info,
    };

    // Drop the namespace: ".Iface.Plugin.PluginSession" -> "PluginSession".
    private static string CompactCategory(string category)
    {
        // A name with no dot, or one that ends in a dot, is kept whole, e.g. "Foo." stays "Foo.".
        var dot = category.LastIndexOf('.');
        return dot >= 0 && dot < category.Length - 1
            ? category[(dot + 1)..]
            : category;
    }

    /// <summary>
    /// Null passes through. Longer text is cut to its first max characters.
    /// </summary>
    internal static string? Truncate(string? text, int max)
        => text?.Length > max ? text[..max] : text;

    private sealed class DiagnosticsLogger : ILogger
    {
        private readonly string _category;
        private readonly string _shortCategory;
        private readonly DiagnosticsLogSink _sink;

        public DiagnosticsLogger(string category, DiagnosticsLogSink sink)
        {
            _category = category;
            _sink = sink;
            _shortCategory = CompactCategory(_category);
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Records from the DiagCat.Bundle category are never mirrored.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && _category != DiagCat.Bundle;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            try
            {
                // Redaction runs here, once, before the record leaves the producer.
                var desc = state as IDiagnosticsLogState;
                // The timestamp is UTC in DiagT.Format. Message and stack are capped at 8000 and
                // 16000 characters before redaction runs, so redaction sees only the truncated
                // text.
                var entry = new DiagLogEntry
                {
                    T = DateTime.UtcNow.ToString(DiagT.Format),
                    Src = DiagSrc.App,
                    Lvl = LevelName(logLevel),
                    Cat = DiagnosticsRedactor.Redact(_shortCategory),
                    Msg = DiagnosticsRedactor.Redact(
                        Truncate(desc?.DiagnosticsMessage ?? formatter(state, exception), 8000)),
                    Stack = DiagnosticsRedactor.Redact(
                        Truncate(desc?.DiagnosticsStack ?? exception?.ToString(), 16000)),
                };
                // An exception from building or writing the entry is swallowed by the catch below.
                _sink.Write(entry);
            }
            catch
            {
                // Diagnostics must never take down the caller.
            }
        }
    }
}
