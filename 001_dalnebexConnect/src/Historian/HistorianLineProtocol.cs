/*
 * Turns historian samples into newline-separated line-protocol text, one point per sample, with no
 * trailing newline and an empty string for no samples. Each point uses the project as measurement,
 * the signal type as a tag, the signal name as the single field, a round-trip invariant value and
 * a nanosecond Unix timestamp.
 */
using System.Globalization;
using System.Text;

namespace dalnebex.Connect.Historian;

internal static class HistorianLineProtocol
{
    internal static string Format(IReadOnlyList<HistorianSample> samples, string project)
    {
        var line = new StringBuilder(samples.Count * 96);
        foreach (var sample in samples)
        {
            if (line.Length > 0)
            {
                line.Append('\n');
            }

            // Ticks count 100 ns units, so a sample one second after the epoch gives 10,000,000
            // ticks and 1,000,000,000 ns.
            var nanoseconds = (sample.Timestamp.UtcDateTime.Ticks - DateTime.UnixEpoch.Ticks) * 100L;
            // Measurement = project, one field per signal: the layout HistorianQueryService reads
            // (_measurement == project, _field == signal, schema.fieldKeys lists the signals).
            line.Append(EscapeTag(project))
                .Append(",signal_type=").Append(EscapeTag(sample.SignalType))
                .Append(' ').Append(EscapeTag(sample.Signal)).Append('=')
                .Append(sample.Value.ToString("R", CultureInfo.InvariantCulture))
                .Append(' ')
                .Append(nanoseconds.ToString(CultureInfo.InvariantCulture));
        }

        return line.ToString();
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added for space, comma, equals and newline are
    /// not doubled again.
    /// </summary>
    internal static string EscapeTag(string value) => value
        .Replace(@"\", @"\\", StringComparison.Ordinal)
        .Replace(" ", @"\ ", StringComparison.Ordinal)
        .Replace(",", @"\,", StringComparison.Ordinal)
        .Replace("=", @"\=", StringComparison.Ordinal)
        .Replace("\n", @"\n", StringComparison.Ordinal);
}
