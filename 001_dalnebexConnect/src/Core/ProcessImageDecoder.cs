using System.Buffers.Binary;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Core;

/// <summary>Compiles a configured signal set for one process image.</summary>
public sealed class ProcessImageDecoder
{
	private readonly List<CompiledTag> _tags = new();
	private readonly List<SignalIssue> _compileIssues = new();
	private byte[]? _previous;

	/// <summary>Maps area aliases to their canonical names.</summary>
	private static string CanonicalArea(string area)
	{
		if (string.IsNullOrEmpty(area))
			return caa.fqz.Ex();
		var upper = area.ToUpperInvariant();
		return upper == caa.fqz.Bki()
			? caa.fqz.ET()
			: upper == caa.fqz.Bpb()
				? caa.fqz.EV()
				: upper;
	}

	/// <summary>Number of compiled tags.</summary>
	public int TagCount => _tags.Count;

	/// <summary>Issues collected during the last Compile() call.</summary>
	public IReadOnlyList<SignalIssue> CompileIssues => _compileIssues;

	/// <summary>
	/// Compile the configured signals into tags. Out: parse errors by signal.
	/// </summary>
	public void Compile(
		IEnumerable<SignalConfig> signals,
		out List<string> parseErrors)
	{
		parseErrors = new List<string>();
		_tags.Clear();
		_compileIssues.Clear();
		// Dropping the previous image makes the first Decode after a recompile emit every tag,
		// since offsets may have moved.
		_previous = null;

		foreach (var config in signals)
		{
			var defaultDataType = config.DataType;
			if (!S7SymbolicAddress.TryParse(
				config.ProtocolAddress,
				defaultDataType,
				out var address,
				out var error))
			{
				parseErrors.Add(config.Name + caa.fqz.pj() + error);
				_compileIssues.Add(new SignalIssue(config.Name, caa.fqz.XI(), error ?? caa.fqz.BpC()));
				// A signal whose address fails to parse gets no tag, so it is absent from Decode,
				// Validate and TagCount.
				continue;
			}

			// A blank configured type falls back to one of two defaults, chosen by whether the
			// address is a bit address.
			_tags.Add(new CompiledTag
			{
				Name = config.Name,
				DataType = string.IsNullOrWhiteSpace(defaultDataType)
					? (address.IsBit ? caa.fqz.Vi() : caa.fqz.fd())
					: defaultDataType.Trim(),
				Area = CanonicalArea(address.Area),
				ByteOffset = address.ByteOffset,
				BitOffset = address.BitOffset,
				Length = address.Length,
				IsBit = address.IsBit
			});
		}
	}

	/// <summary>
	/// Resets the previous image so the next Decode() emits every signal,
	/// regardless of value changes (resync).
	/// </summary>
	public void Reset()
	{
		_previous = null;
	}

	/// <summary>
	/// Decodes changed tags from a process image.
	/// Signals whose byte range lies (partly) outside the image are dropped from this cycle.
	/// </summary>
	public Dictionary<string, object?> Decode(byte[] image)
	{
		return Decode(image, out _);
	}

	/// <summary>
	/// Decodes changed tags and collects out-of-bounds reads into <paramref name="outOfBounds"/>.
	/// Signals whose byte range lies (partly) outside the image are dropped from this cycle.
	/// </summary>
	public Dictionary<string, object?> Decode(byte[] image, out List<SignalIssue>? outOfBounds)
	{
		var result = new Dictionary<string, object?>();
		// A first image, or one whose length differs from the stored one, counts as a resync:
		// every in-bounds tag is emitted.
		var initial = _previous == null || _previous.Length != image.Length;
		// Out-of-bounds issues are collected only on a resync and are null otherwise, so they are
		// reported once rather than every cycle.
		outOfBounds = initial ? new List<SignalIssue>() : null;

		foreach (var tag in _tags)
		{
			// A tag needs bytes ByteOffset through ByteOffset+Length-1. Offset 10 with length 4
			// needs an image of at least 14 bytes.
			if (tag.ByteOffset + tag.Length > image.Length)
			{
				outOfBounds?.Add(new SignalIssue(tag.Name, caa.fqz.Bpc(), caa.fqz.BpD() + tag.ByteOffset + caa.fqz.Ti() + (tag.ByteOffset + tag.Length - 1) + caa.fqz.Bpd() + image.Length + caa.fqz.BpE()));
				continue;
			}

			// When initial is false, _previous is non-null and the same length as image, so
			// indexing it with in-bounds ranges cannot fail.
			if (initial || RangeChanged(image, _previous!, tag.ByteOffset, tag.Length))
				result[tag.Name] = ReadValue(image, tag);
		}

		// The snapshot is kept only when something was emitted. If a resync emits nothing,
		// _previous stays as it was, so the next call is a resync again.
		if (result.Count > 0)
		{
			if (_previous == null || _previous.Length != image.Length)
				_previous = new byte[image.Length];
			// Copying the whole image keeps every tag range comparable on the next cycle.
			Buffer.BlockCopy(image, 0, _previous, 0, image.Length);
		}

		return result;
	}

	// --- Private ---

	private static bool RangeChanged(byte[] current, byte[] previous, int offset, int length)
	{
		for (var k = offset; k < offset + length; k++)
		{
			if (current[k] != previous[k])
				return true;
		}

		return false;
	}

	private static object? ReadValue(byte[] image, CompiledTag tag)
		=> S7ValueCodec.ReadValue(image, tag.ByteOffset, tag.DataType, tag.Length, tag.IsBit, tag.BitOffset);

	private sealed class CompiledTag
	{
		public string Name = caa.fqz.Ex();
		public string DataType = caa.fqz.Ex();
		public string Area = caa.fqz.Ex();
		public int ByteOffset;
		public int BitOffset;
		public int Length;
		public bool IsBit;
	}

	/// <summary>
	/// Validate static address overlaps between the compiled tags.
	/// </summary>
	public List<string> Validate()
	{
		return ValidateIssues().Select(i => i.Message).ToList();
	}

	/// <summary>
	/// Like <see cref="Validate"/>, but returns one issue per overlap, reported
	/// against the earlier-configured of the two colliding signals.
	/// </summary>
	public List<SignalIssue> ValidateIssues()
	{
		var issues = new List<SignalIssue>();
		// Each pair is checked once (j > i), so one overlap gives one issue, filed under the
		// earlier tag.
		for (var i = 0; i < _tags.Count; i++)
		{
			var first = _tags[i];
			var firstStart = first.ByteOffset;
			// Ends are inclusive: offset 4 with length 2 covers bytes 4..5.
			var firstEnd = first.ByteOffset + first.Length - 1;

			for (var j = i + 1; j < _tags.Count; j++)
			{
				var second = _tags[j];
				var secondStart = second.ByteOffset;
				var secondEnd = second.ByteOffset + second.Length - 1;
				// The inclusive ranges intersect when each starts no later than the other ends.
				// Two bit tags in the same byte with different bit offsets are not a collision.
				if (AreasCollide(first.Area, second.Area) && firstStart <= secondEnd && secondStart <= firstEnd
					&& !(first.IsBit && second.IsBit && first.ByteOffset == second.ByteOffset && first.BitOffset != second.BitOffset))
					issues.Add(new SignalIssue(first.Name, caa.fqz.XL(), caa.fqz.Bpe() + first.Name + caa.fqz.aKt() + Describe(first, firstStart, firstEnd) + caa.fqz.BpF() + second.Name + caa.fqz.aKt() + Describe(second, secondStart, secondEnd) + caa.fqz.Eq()));
			}
		}

		return issues;
	}

	private static bool AreasCollide(string a, string b)
	{
		// An empty area collides with every area, so tags without an area are checked against all
		// others.
		return a.Length == 0 || b.Length == 0 || a == b;
	}

	private static string Describe(CompiledTag tag, int start, int end)
	{
		return tag.Area.Length > 0
			? caa.fqz.Bpf() + tag.Area + caa.fqz.BpG() + start + caa.fqz.Ti() + end
			: caa.fqz.Bpg() + start + caa.fqz.Ti() + end;
	}
}
