using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Core;

/// <summary>
/// <see cref="ILoggerProvider"/> that funnels every framework and app log entry into the
/// in-memory <see cref="LogBuffer"/>, which the REST API exposes at <c>GET /api/logs</c>.
/// Supports a managed process uniformly across Windows, Linux and macOS without any file I/O.
/// </summary>
public sealed class RingBufferLoggerProvider : ILoggerProvider
{
    private readonly LogBuffer _buffer;
    private readonly BridgeLogChannel? _mirror;

    /// <summary>Creates a provider that appends every log entry to <paramref name="buffer"/> and,
    /// when provided, mirrors the same entries to the live debug log channel.</summary>
    public RingBufferLoggerProvider(LogBuffer buffer, BridgeLogChannel? mirror = null)
    {
        _buffer = buffer;
        _mirror = mirror;
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName)
    {
        return new BufferLogger(categoryName, _buffer, _mirror);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Nothing to release.
    }

    private sealed class BufferLogger : ILogger
    {
        private readonly string _category;
        private readonly LogBuffer _buffer;
        private readonly BridgeLogChannel? _mirror;

        public BufferLogger(string category, LogBuffer buffer, BridgeLogChannel? mirror)
        {
            // Trim framework namespaces down to the type name for readability.
            var dot = category.LastIndexOf('.');
            // Keeps only the text after the last dot, so
            // "Microsoft.AspNetCore.Hosting.Diagnostics" becomes "Diagnostics". A category with no
            // dot, or one ending in a dot, is kept whole.
            _category = dot >= 0 && dot < category.Length - 1
                ? category[(dot + 1)..]
                : category;
            _buffer = buffer;
            _mirror = mirror;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            // Scopes are not supported, so scope state never reaches the buffer or the mirror.
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Every real level is accepted here; filtering is left to the logging configuration.
            return logLevel != LogLevel.None;
        }

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            var message = formatter(state, exception);
            // Only the exception's type name and message are appended; the stack trace is dropped.
            if (exception != null)
                message = message + " :: " + exception.GetType().Name + ": " + exception.Message;

            // Redaction runs once, before both sinks, so neither the buffer nor the mirror sees
            // the raw text. The Sequence given here is not passed on; Add takes only level,
            // category, message and iface.
            var redacted = SecretRedactor.Redact(new LogEntry(
                Sequence: 0,
                Timestamp: DateTime.Now.ToString("O"),
                Level: logLevel.ToString(),
                Category: _category,
                Message: message,
                Iface: ExtractIface(state, message)));
            _buffer.Add(redacted.Level, redacted.Category, redacted.Message, redacted.Iface);
            _mirror?.Publish(redacted.Level, redacted.Category, redacted.Message);
        }

        /// <summary>
        /// Pulls the per-interface tag out of a log entry. Prefers the structured
        /// <c>iface</c> state property when present; falls back to a leading
        /// <c>[InterfaceName]</c> message prefix for drivers that embed the tag in the message.
        /// Returns null when the entry carries no interface tag.
        /// </summary>
        private static string? ExtractIface<TState>(TState state, string message)
        {
            // Structured form: a state entry keyed "iface" (e.g. a message-template
            // argument named {iface}).
            if (state is IReadOnlyList<KeyValuePair<string, object?>> properties)
            {
                foreach (var kvp in properties)
                {
                    // The first "iface" key wins. A null value returns null at once, without
                    // trying the message prefix.
                    if (kvp.Key == "iface")
                        return kvp.Value?.ToString();
                }
            }

            // Message-prefix form: "[DeviceName] ..." at the very start of the message.
            if (message.Length > 2 && message[0] == '[')
            {
                var close = message.IndexOf(']', 1);
                // "[]" is rejected, and the tag may be at most 63 characters. For example,
                // "[Pump1] started" gives "Pump1".
                if (close > 1 && close <= 64)
                    return message.Substring(1, close - 1);
            }

            return null;
        }
    }
}
