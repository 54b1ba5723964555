/*
 * Wraps the host's logger factory so that every logger it hands out strips secrets before anything
 * reaches a provider. Install swaps the container's ILoggerFactory for this wrapper around a
 * standard LoggerFactory. Each Log call formats the message, adds the exception's type and
 * message, and builds a RedactedState through SafeState. The inner logger then receives only that
 * state, a redacted event name and no exception object. Scopes go through the same SafeState step.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace dalnebex.Connect.Core;

public sealed class RedactingLoggerFactory : ILoggerFactory
{
    private readonly ILoggerFactory _inner;

    public RedactingLoggerFactory(ILoggerFactory inner)
    {
        _inner = inner;
    }

    /// <summary>
    /// Category names are redacted too, since providers receive them as plain text.
    /// </summary>
    public ILogger CreateLogger(string categoryName) =>
        new RedactingLogger(_inner.CreateLogger(SecretRedactor.Redact(categoryName)));

    public void AddProvider(ILoggerProvider provider) => _inner.AddProvider(provider);

    public void Dispose() => _inner.Dispose();

    /// <summary>
    /// Replace removes the existing ILoggerFactory registration. The inner factory is built from
    /// the container's registered providers, filter options, factory options and scope provider.
    /// </summary>
    public static void Install(IServiceCollection services) =>
        services.Replace(ServiceDescriptor.Singleton<ILoggerFactory>(sp =>
        {
            var inner = new LoggerFactory(
                sp.GetServices<ILoggerProvider>(),
                sp.GetRequiredService<IOptionsMonitor<LoggerFilterOptions>>(),
                sp.GetService<IOptions<LoggerFactoryOptions>>(),
                sp.GetService<IExternalScopeProvider>());
            return new RedactingLoggerFactory(inner);
        }));

    private sealed class RedactingLogger : ILogger
    {
        private readonly ILogger _innerLogger;

        public RedactingLogger(ILogger innerLogger)
        {
            _innerLogger = innerLogger;
        }

        public bool IsEnabled(LogLevel level) => _innerLogger.IsEnabled(level);

        /// <summary>
        /// Scope state gets the same masking, with its ToString output used as the text.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull =>
            _innerLogger.BeginScope(SafeState(state, state.ToString() ?? string.Empty));

        public void Log<TState>(
            LogLevel level,
            EventId id,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level))
                return;

            var original = formatter(state, exception);
            var text = original;
            // Only the exception's type and message go into the text; the full exception survives
            // only as the diagnostics stack below.
            if (exception is not null)
                text += "\n" + exception.GetType().Name + ": " + exception.Message;

            var safeState = SafeState(state, text, diagnosticsMessage: original,
                diagnosticsStack: exception is null ? null : exception.ToString());

            // The exception is withheld so that providers cannot print its unredacted ToString.
            // The formatter just returns the already redacted Text.
            _innerLogger.Log(level, new EventId(id.Id, SecretRedactor.Redact(id.Name)), safeState, exception: null,
                formatter: (value, _) => value.Text);
        }

        private static RedactedState SafeState<TState>(
            TState state,
            string text,
            string? diagnosticsMessage = null,
            string? diagnosticsStack = null)
        {
            var original = text;
            diagnosticsMessage ??= text;
            // States built from message templates enumerate as key/value pairs. Any other state
            // yields null, and then only the text is redacted.
            var pairs = (state as IEnumerable<KeyValuePair<string, object?>>)?.ToArray();
            if (pairs is not null)
            {
                foreach (var pair in pairs)
                {
                    // Values under sensitive key names are replaced literally in the text and in
                    // both diagnostics strings, whatever their format.
                    if (!SecretRedactor.IsSensitiveName(pair.Key))
                        continue;
                    var value = pair.Value?.ToString();
                    // Empty values are skipped because string.Replace throws on an empty search
                    // string.
                    if (value is { Length: > 0 })
                    {
                        text = text.Replace(value, SecretRedactor.Mask, StringComparison.Ordinal);
                        diagnosticsMessage = diagnosticsMessage.Replace(value, SecretRedactor.Mask, StringComparison.Ordinal);
                        diagnosticsStack = diagnosticsStack?.Replace(value, SecretRedactor.Mask, StringComparison.Ordinal);
                    }
                }
            }

            var safe = SecretRedactor.Redact(text);
            var values = pairs?.Select(p =>
            {
                string redacted;
                if (SecretRedactor.IsSensitiveName(p.Key))
                {
                    redacted = SecretRedactor.Mask;
                }
                else if (safe != original && p.Key != "{OriginalFormat}" && p.Key != "OriginalFormat")
                {
                    redacted = SecretRedactor.Mask;
                }
                else
                {
                    redacted = SecretRedactor.Redact(p.Value?.ToString());
                }

                return new KeyValuePair<string, object?>(
                    p.Key,
                    redacted);
            }).ToArray() ?? [];

            // Line endings become spaces so that each entry stays on one line. The diagnostics
            // copies are cut to 8,000 and 16,000 characters before their own redaction.
            return new RedactedState(
                safe.ReplaceLineEndings(" "),
                values,
                DiagnosticsRedactor.Redact(DiagnosticsLoggerProvider.Truncate(diagnosticsMessage, 8_000)),
                DiagnosticsRedactor.Redact(DiagnosticsLoggerProvider.Truncate(diagnosticsStack, 16_000)));
        }
    }

    /// <summary>
    /// Passed to the inner logger as TState, so providers that enumerate the state see only masked
    /// pairs, and ToString yields the redacted text.
    /// </summary>
    private sealed class RedactedState : IReadOnlyList<KeyValuePair<string, object?>>, IDiagnosticsLogState
    {
        private readonly string _text;
        private readonly KeyValuePair<string, object?>[] _values;

        public RedactedState(
            string text,
            KeyValuePair<string, object?>[] values,
            string? diagnosticsMessage,
            string? diagnosticsStack)
        {
            _text = text;
            _values = values;
            DiagnosticsMessage = diagnosticsMessage;
            DiagnosticsStack = diagnosticsStack;
        }

        public string? DiagnosticsMessage { get; }
        public string? DiagnosticsStack { get; }
        public string Text => _text;
        public int Count => _values.Length;
        public KeyValuePair<string, object?> this[int index] => _values[index];

        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() =>
            ((IEnumerable<KeyValuePair<string, object?>>)_values).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() =>
            GetEnumerator();

        public override string ToString() => Text;
    }
}
