/*
 * Turns a JSON argument object into a checked request, asks the historian service for a query
 * plan, runs it and reduces each returned series to summary statistics serialized as JSON. Any
 * plan whose project differs from the agent's project is refused before querying. Most failures
 * come back as JSON error objects instead of exceptions; cancellation still propagates. Signals
 * whose SignalStore type matches either boolean type name get true/false counts and transitions,
 * and all others get min, max, average and optional threshold counts.
 */
using System.Globalization;
using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Connect.Historian;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Agents;

public sealed partial class AgentHistorianTool
{
	/// <summary>
	/// Upper bound on request signals, checked after names are trimmed and de-duplicated in Parse.
	/// </summary>
	private const int MaxSignals = 10;
	/// <summary>
	/// Limit in UTF-16 characters on the serialized response; a longer result is replaced by an
	/// error object, not truncated.
	/// </summary>
	private const int MaxResultChars = 24000;

	private readonly LicenseService? _license;
	private readonly IHistorianQueryService _historian;
	private readonly SignalStore _signals;
	private readonly AgentProjectContext _project;

	public AgentHistorianTool(
		IHistorianQueryService historian,
		SignalStore signals,
		AgentProjectContext project,
		LicenseService? license = null)
	{
		_license = license;
		_historian = historian;
		_signals = signals;
		_project = project;
	}

	public async Task<string> QueryAggregatedAsync(JsonElement arguments, CancellationToken ct)
	{
		// The gate runs before parsing, so a call it rejects never reaches the historian.
		if (!LicenseFeatureGate.Allowed(_license, caa.fqz.aUC()))
			return JsonSerializer.Serialize(LicenseFeatureGate.Error(caa.fqz.aUC()));
		try
		{
			var request = Parse(arguments);
			var plan = _historian.CreatePlan(request.Signals, request.From, request.To, request.Window);
			// Ordinal, case-sensitive comparison; a mismatch returns an error without running the
			// query.
			if (!string.Equals(plan.Project, _project.Project, StringComparison.Ordinal))
				return Error(caa.fqz.CkN());
			var series = await _historian.QueryAsync(plan, ct).ConfigureAwait(false);
			var results = series.Select(item => Aggregate(item, request.Thresholds)).ToArray();
			var serialized = JsonSerializer.Serialize(new
			{
				from = request.From,
				to = request.To,
				window_s = plan.Window.TotalSeconds,
				signals = results
			});
			return serialized.Length <= MaxResultChars
				? serialized
				: Error(caa.fqz.Ckn());
		}
		catch (LicenseFeatureException exception)
		{
			return JsonSerializer.Serialize(LicenseFeatureGate.Error(exception.Feature));
		}
		catch (HistorianValidationException exception)
		{
			return JsonSerializer.Serialize(new { error = caa.fqz.CkO(), detail = exception.Message });
		}
		catch (ArgumentException exception)
		{
			return JsonSerializer.Serialize(new { error = caa.fqz.Cko(), detail = exception.Message });
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			return JsonSerializer.Serialize(new { error = caa.fqz.CkP(), detail = exception.Message });
		}
	}

	private object Aggregate(HistorianSeries series, IReadOnlyDictionary<string, double> thresholds)
	{
		// NaN and infinities are dropped first, so samples counts only finite values; with none
		// left, the statistics are null.
		var values = series.Values.Where(double.IsFinite).ToArray();
		var type = _signals.GetType(series.Signal);
		var boolean = string.Equals(type, caa.fqz.XA(), StringComparison.OrdinalIgnoreCase)
			|| string.Equals(type, caa.fqz.aki(), StringComparison.OrdinalIgnoreCase);
		// A value counts as true when it is at least 0.5: values 0, 1, 1, 0 give true_samples 2
		// and transitions 2.
		if (boolean)
		{
			var trueSamples = values.Count(value => value >= 0.5);
			var changes = 0;
			for (var index = 1; index < values.Length; index++)
				if ((values[index - 1] >= 0.5) != (values[index] >= 0.5))
					changes++;
			return new
			{
				signal = series.Signal,
				type = caa.fqz.abm(),
				samples = values.Length,
				true_samples = trueSamples,
				false_samples = values.Length - trueSamples,
				true_share = values.Length == 0 ? (double?)null : (double)trueSamples / values.Length,
				transitions = changes
			};
		}

		// TryGetValue leaves threshold at 0 when absent, so hasThreshold separates a missing
		// threshold from a real zero. With threshold 5 and values 3, 5, 7, above_threshold is 1
		// and at_or_below_threshold is 2.
		thresholds.TryGetValue(series.Signal, out var threshold);
		var hasThreshold = thresholds.ContainsKey(series.Signal);
		return new
		{
			signal = series.Signal,
			type = caa.fqz.biN(),
			samples = values.Length,
			min = values.Length == 0 ? (double?)null : values.Min(),
			max = values.Length == 0 ? (double?)null : values.Max(),
			avg = values.Length == 0 ? (double?)null : values.Average(),
			threshold = hasThreshold ? threshold : (double?)null,
			above_threshold = hasThreshold ? values.Count(value => value > threshold) : (int?)null,
			at_or_below_threshold = hasThreshold ? values.Count(value => value <= threshold) : (int?)null
		};
	}

	private static AggregatedRequest Parse(JsonElement arguments)
	{
		if (arguments.ValueKind != JsonValueKind.Object
			|| !arguments.TryGetProperty(caa.fqz.vK(), out var signalsElement)
			|| signalsElement.ValueKind != JsonValueKind.Array)
			throw new ArgumentException(caa.fqz.bin());
		// Every element must be a non-blank string; names are trimmed and then de-duplicated
		// ordinally, so " a" and "a" count once.
		var signals = signalsElement.EnumerateArray()
			.Select(element =>
			{
				if (element.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(element.GetString()))
					throw new ArgumentException(caa.fqz.Ckm());
				return element.GetString()!.Trim();
			})
			.Distinct(StringComparer.Ordinal)
			.ToArray();
		// An empty array is rejected too, since the count must be at least 1.
		if (signals.Length is < 1 or > MaxSignals)
			throw new ArgumentException(
				$@"{caa.fqz.biO()}{MaxSignals}{caa.fqz.bio()}");

		// Both timestamps are required, but their order is not checked here.
		var from = RequiredTimestamp(arguments, caa.fqz.biP());
		var to = RequiredTimestamp(arguments, caa.fqz.bip());
		TimeSpan? window = null;
		// An absent window stays null when passed to CreatePlan; a present one must be finite and
		// positive seconds.
		if (arguments.TryGetProperty(caa.fqz.biQ(), out var windowElement))
		{
			if (!windowElement.TryGetDouble(out var seconds) || !double.IsFinite(seconds) || seconds <= 0)
				throw new ArgumentException(caa.fqz.biq());
			window = TimeSpan.FromSeconds(seconds);
		}
		var thresholds = new Dictionary<string, double>(StringComparer.Ordinal);
		if (arguments.TryGetProperty(caa.fqz.biR(), out var thresholdElement))
		{
			if (thresholdElement.ValueKind != JsonValueKind.Object)
				throw new ArgumentException(caa.fqz.bir());
			foreach (var property in thresholdElement.EnumerateObject())
			{
				// Keys must exactly match a trimmed requested signal, and a repeated key keeps its
				// last value.
				if (!signals.Contains(property.Name, StringComparer.Ordinal)
					|| !property.Value.TryGetDouble(out var value)
					|| !double.IsFinite(value))
					throw new ArgumentException(caa.fqz.biS());
				thresholds[property.Name] = value;
			}
		}
		return new AggregatedRequest(signals, from, to, window, thresholds);
	}

	private static DateTimeOffset RequiredTimestamp(JsonElement arguments, string name)
	{
		// Text without an offset is read as UTC and the result is converted to UTC; the error
		// message starts with the property name.
		if (!arguments.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String
			|| !DateTimeOffset.TryParse(element.GetString(), CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value))
			throw new ArgumentException($"{name}{caa.fqz.bis()}");
		return value;
	}

	/// <summary>
	/// Carries only the code, without the detail field the exception handlers add.
	/// </summary>
	private static string Error(string code)
		=> JsonSerializer.Serialize(new { error = code });

	private sealed record AggregatedRequest(
		IReadOnlyList<string> Signals,
		DateTimeOffset From,
		DateTimeOffset To,
		TimeSpan? Window,
		IReadOnlyDictionary<string, double> Thresholds);
}
