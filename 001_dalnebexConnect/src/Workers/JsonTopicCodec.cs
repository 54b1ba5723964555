using System;

using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers
{
    /// <summary>
    /// Encodes/decodes the flat signal-named JSON object carried on a JSON-payload
    /// data topic. The payload is <c>{ "&lt;SignalName&gt;": &lt;value&gt;, ... }</c>,
    /// one member per declared signal of the topic.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The signal-name set is fixed at construction, so each key is dispatched
    /// through a pre-built hash lookup; the values are plain boxed
    /// <see cref="object"/>s (bool / int / float / string).
    /// </para>
    /// <para>
    /// Decode is <b>last-write-wins</b> per signal within a packet. The
    /// "changed-only" filter is decided against the previously committed value
    /// of the signal; new values are committed only after the whole payload
    /// parsed successfully.
    /// </para>
    /// <para>
    /// Unknown keys are skipped and counted in <see cref="DecodeResult.RejectedKeys"/>
    /// without being cached, so memory stays bounded by the configured signals.
    /// </para>
    /// <para>
    /// Decode and Encode are serialised by a single lock.
    /// </para>
    /// </remarks>
    public sealed class JsonTopicCodec
    {
        /// <summary>Coarse value family used to decide how to read and box a
        /// signal value.</summary>
        private enum Kind
        {
            Bool,
            Int,
            Float,
            Text
        }

        /// <summary>
        /// One per read signal. HasValue, Num and Text hold the last committed value: Num for Bool,
        /// Int and Float, Text for Text.
        /// </summary>
        private sealed class ReadSlot
        {
            public string Name = string.Empty;
            public byte[] Utf8Name = Array.Empty<byte>();
            public Kind Kind;
            public bool HasValue;
            public double Num;
            public string? Text;
        }

        /// <summary>Result of decoding one payload.</summary>
        public sealed class DecodeResult
        {
            /// <summary>Changed signals, already cast to the declared kind
            /// (type-filtered and changed-only).</summary>
            public Dictionary<string, object?> Changed { get; } = new(StringComparer.Ordinal);

            /// <summary>Members rejected as unknown signal, unsupported JSON
            /// token type, non-finite / out-of-range number, or unconvertible
            /// value.</summary>
            public int RejectedKeys { get; internal set; }

            /// <summary>The encoding actually used (resolved if Auto).</summary>
            public JsonEncoding Detected { get; internal set; }

            /// <summary>Set when the payload could not be parsed as a JSON object;
            /// an empty or whitespace-only payload is <b>not</b> an error.</summary>
            public string? Error { get; internal set; }
        }

        private readonly int _readSignalCount;
        private readonly (string Name, Kind Kind)[] _writeSignals;
        private readonly JsonEncoding _encoding;
        /// <summary>
        /// Buckets by the FNV-1a hash of the UTF-8 name. Colliding names share a bucket and are
        /// told apart by byte comparison.
        /// </summary>
        private readonly Dictionary<int, ReadSlot[]> _readByHash = new();
        private readonly Utf8JsonWriter _jsonWriter;
        private readonly ArrayBufferWriter<byte> _encodeBuffer = new(1024);
        /// <summary>
        /// Values parsed from the current payload. They are committed to their slots only after the
        /// whole object parsed.
        /// </summary>
        private readonly List<(ReadSlot Slot, double Num, string? Text)> _pending = new();
        private readonly DecodeResult _result = new();
        private readonly object _gate = new();
        /// <summary>
        /// Scratch buffers only grow. The returned views point into them.
        /// </summary>
        private byte[] _utf8Scratch = new byte[1024];
        private byte[] _wideScratch = new byte[1024];
        private static readonly object BoxedTrue = true;
        private static readonly object BoxedFalse = false;

        public JsonTopicCodec(IReadOnlyList<SignalConfig> readSignals, IReadOnlyList<SignalConfig> writeSignals,
            JsonEncoding encoding)
        {
            _encoding = encoding;
            // Duplicate names collapse to one slot, with the later config entry winning.
            // ReadSignalCount counts distinct names.
            var seen = new Dictionary<string, ReadSlot>(readSignals.Count, StringComparer.Ordinal);
            foreach (var sig in readSignals)
            {
                if (string.IsNullOrEmpty(sig.Name)) continue;
                seen[sig.Name] = new ReadSlot
                {
                    Name = sig.Name,
                    Utf8Name = Encoding.UTF8.GetBytes(sig.Name),
                    Kind = KindOf(sig)
                };
            }
            _readSignalCount = seen.Count;
            foreach (var group in seen.Values.GroupBy(s => HashKey(s.Utf8Name)))
                _readByHash[group.Key] = group.ToArray();
            var w = new List<(string, Kind)>(writeSignals.Count);
            foreach (var sig in writeSignals)
                if (!string.IsNullOrEmpty(sig.Name)) w.Add((sig.Name, KindOf(sig)));
            _writeSignals = w.ToArray();
            // SkipValidation makes the writer skip structural checks. Encode always writes one
            // start object, properties and one end object.
            _jsonWriter = new Utf8JsonWriter(_encodeBuffer, new JsonWriterOptions { SkipValidation = true });
        }

        /// <summary>Number of distinct read signal names in this codec.</summary>
        public int ReadSignalCount => _readSignalCount;

        /// <summary>Number of write signal names in this codec.</summary>
        public int WriteSignalCount => _writeSignals.Length;

        private static Kind KindOf(SignalConfig sig)
        {
            var addr = SignalDirection.ResolveOpaqueAddress(sig.Type, sig.DataType);
            // Checks run in order and the first match wins. An address with none of these keywords
            // is Int.
            if (addr.Contains("BOOL", StringComparison.OrdinalIgnoreCase)) return Kind.Bool;
            if (addr.Contains("REAL", StringComparison.OrdinalIgnoreCase) || addr.Contains("FLOAT", StringComparison.OrdinalIgnoreCase)) return Kind.Float;
            if (addr.Contains("STRING", StringComparison.OrdinalIgnoreCase)) return Kind.Text;
            return Kind.Int;
        }

        /// <summary>
        /// Resolves <see cref="JsonEncoding.Auto"/>: a BOM wins outright (UTF-16LE
        /// BOM → WString, UTF-8 BOM → Utf8). Without one, an even-length payload
        /// of at least two bytes whose odd-indexed bytes are at least 90 % zero
        /// → WString, else Utf8.
        /// </summary>
        public static JsonEncoding Detect(ReadOnlySpan<byte> payload)
        {
            if (payload.Length >= 2 && payload[0] == 0xFF && payload[1] == 0xFE) return JsonEncoding.WString;
            if (payload.Length >= 3 && payload[0] == 0xEF && payload[1] == 0xBB && payload[2] == 0xBF)
                return JsonEncoding.Utf8;
            // An odd length cannot be UTF-16, so it is treated as Utf8.
            if (payload.Length < 2 || (payload.Length & 1) != 0) return JsonEncoding.Utf8;
            int interior = 0, zeros = 0;
            for (int i = 1; i < payload.Length; i += 2)
            {
                interior++;
                if (payload[i] == 0) zeros++;
            }
            if (interior == 0) return JsonEncoding.Utf8;
            // Example: a 20-byte payload has 10 odd-indexed bytes. 9 zeros gives 90 ≥ 90 →
            // WString; 8 zeros gives 80 < 90 → Utf8.
            return zeros * 10 < interior * 9 ? JsonEncoding.Utf8 : JsonEncoding.WString;
        }

        /// <summary>
        /// Decodes one payload into the changed, type-filtered signal set. The
        /// returned <see cref="DecodeResult"/> is owned by this codec and only valid
        /// until the next decode call on the same instance.
        /// </summary>
        public DecodeResult Decode(ReadOnlySpan<byte> payload)
        {
            lock (_gate)
            {
                // The codec reuses one result object, so every call clears the previous outcome
                // first.
                _result.Changed.Clear();
                _result.RejectedKeys = 0;
                _result.Error = null;
                _pending.Clear();
                var detected = _encoding == JsonEncoding.Auto ? Detect(payload) : _encoding;
                _result.Detected = detected;

                var utf8 = ToUtf8(payload, detected, out var utf8Length);
                var trimmed = utf8.AsSpan(0, utf8Length);

                // Drop anything after the last closing brace (e.g. trailing padding).
                var nul = trimmed.LastIndexOf((byte)'}');
                // Without any '}', the span is kept whole so the parser reports the error.
                if (nul >= 0) trimmed = trimmed.Slice(0, nul + 1);
                // A blank payload returns no changes and no error.
                if (IsBlank(trimmed)) return _result;               // blank: nothing to do

                try
                {
                    ReadObject(trimmed);
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException)
                {
                    // Drops changes collected before the error. _pending is not applied, so every
                    // slot keeps its committed value.
                    _result.Changed.Clear();                        // a malformed payload
                    _result.Error = ex.Message;                     // commits nothing
                    return _result;
                }
                // Commits in parse order. A signal repeated in the payload ends with its last
                // value.
                foreach (var pending in _pending)
                {
                    var slot = pending.Slot;
                    var num = pending.Num;
                    var text = pending.Text;
                    slot.HasValue = true;
                    slot.Num = num;
                    slot.Text = text;
                }
                return _result;
            }
        }

        /// <summary>True only when every byte is a space, tab, CR or LF.</summary>
        private static bool IsBlank(ReadOnlySpan<byte> span)
        {
            foreach (var b in span)
                if (b != ' ' && b != '\t' && b != '\r' && b != '\n') return false;
            return true;
        }

        /// <summary>Streaming read over the payload: one property at a time, never
        /// materialising a whole-object model.</summary>
        private void ReadObject(ReadOnlySpan<byte> utf8)
        {
            // Comments are skipped. Trailing commas are still rejected, since they are not
            // enabled.
            var reader = new Utf8JsonReader(utf8, new JsonReaderOptions
            {
                CommentHandling = JsonCommentHandling.Skip
            });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                throw new JsonException("Payload is not a JSON object.");
            while (reader.Read())
            {
                // Nested objects and arrays are skipped whole, so this EndObject closes the
                // top-level object.
                if (reader.TokenType == JsonTokenType.EndObject) return;
                if (reader.TokenType != JsonTokenType.PropertyName)
                    throw new JsonException($"Unexpected token {reader.TokenType} where a property was expected.");

                // ValueSpan holds the raw escaped bytes, so escaped names are unescaped first or
                // they would never match a slot.
                var slot = reader.ValueIsEscaped
                    ? FindSlot(reader.GetString())
                    : FindSlot(reader.ValueSpan);
                if (!reader.Read()) throw new JsonException("Unexpected end of payload after property name.");
                var tok = reader.TokenType;
                // Nested values are rejected even under a known signal name.
                if (tok is JsonTokenType.StartObject or JsonTokenType.StartArray)
                {
                    reader.Skip();                                  // nested values are not signals
                    _result.RejectedKeys++;
                    continue;
                }
                if (slot == null) { _result.RejectedKeys++; continue; }   // unknown on this topic
                if (!TryConvertRaw(ref reader, slot.Kind, out var num, out var text))
                {
                    _result.RejectedKeys++;                         // unconvertible / non-finite
                    continue;
                }
                // Compared with the last committed value, not with an earlier occurrence of the
                // same name in this payload.
                if (slot.HasValue
                    && (slot.Kind == Kind.Text
                        ? slot.Text == text
                        : slot.Num.Equals(num)))                    // unchanged → not reported
                    continue;
                _result.Changed[slot.Name] = Box(slot.Kind, num, text);  // in-packet last-write-wins
                // The same slot can be pending more than once. The later entry is committed last.
                _pending.Add((slot, num, text));
            }
            throw new JsonException("Unexpected end of payload inside object.");
        }

        private static int HashKey(ReadOnlySpan<byte> key)
        {
            // 32-bit FNV-1a offset basis and prime. The cast to int may give a negative key, which
            // the dictionary accepts.
            const uint offset = 2166136261u; const uint prime = 16777619u;
            var hash = offset;
            foreach (var b in key) { hash ^= b; hash *= prime; }
            return (int)hash;
        }

        private ReadSlot? FindSlot(ReadOnlySpan<byte> utf8Key)
        {
            if (!_readByHash.TryGetValue(HashKey(utf8Key), out var bucket)) return null;
            foreach (var slot in bucket)
                if (utf8Key.SequenceEqual(slot.Utf8Name)) return slot;
            return null;
        }

        private ReadSlot? FindSlot(string? key)
        {
            if (key == null) return null;
            // Allocates per call, which is acceptable because escaped names are rare.
            var utf8 = Encoding.UTF8.GetBytes(key);            // escaped names: rare path
            return FindSlot(utf8.AsSpan());
        }

        /// <summary>
        /// Converts the current raw token to one signal kind without touching
        /// the committed state. Numbers are converted through invariant culture
        /// for Text. JSON true/false convert to Bool/Int/Float as 1/0 and to
        /// Text as "True"/"False". A non-finite or out-of-range number, or an
        /// unsupported token, is rejected.
        /// </summary>
        private static bool TryConvertRaw(ref Utf8JsonReader reader, Kind kind, out double num, out string? text)
        {
            num = 0; text = null;
            switch (kind)
            {
                case Kind.Bool:
                    if (reader.TokenType == JsonTokenType.True) { num = 1; return true; }
                    if (reader.TokenType == JsonTokenType.False) { num = 0; return true; }
                    if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var bd))
                    { num = bd != 0 ? 1 : 0; return true; }
                    return false;
                case Kind.Int:
                    if (reader.TokenType == JsonTokenType.True) { num = 1; return true; }
                    if (reader.TokenType == JsonTokenType.False) { num = 0; return true; }
                    if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var id))
                    {
                        if (double.IsNaN(id) || double.IsInfinity(id)) return false;
                        // Half values round away from zero: 2.5 gives 3 and -2.5 gives -3.
                        var rounded = Math.Round(id, MidpointRounding.AwayFromZero);
                        // The range is checked after rounding, so 2147483647.4 is accepted as
                        // int.MaxValue.
                        if (rounded > int.MaxValue || rounded < int.MinValue) return false;
                        num = rounded; return true;
                    }
                    return false;
                case Kind.Float:
                    if (reader.TokenType == JsonTokenType.True) { num = 1; return true; }
                    if (reader.TokenType == JsonTokenType.False) { num = 0; return true; }
                    if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var fd))
                    {
                        if (double.IsNaN(fd) || double.IsInfinity(fd)) return false;
                        // A double beyond float range becomes infinity on the cast and is
                        // rejected. For example, 1e39 is rejected.
                        var f = (float)fd;
                        if (!float.IsFinite(f)) return false;
                        num = f; return true;
                    }
                    return false;
                case Kind.Text:
                    if (reader.TokenType == JsonTokenType.String) { text = reader.GetString() ?? string.Empty; return true; }
                    if (reader.TokenType == JsonTokenType.True) { text = "True"; return true; }
                    if (reader.TokenType == JsonTokenType.False) { text = "False"; return true; }
                    if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var td))
                    { text = td.ToString(CultureInfo.InvariantCulture); return true; }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>The value handed to the worker's collection: a pre-cast
        /// box (bool / int / float / string).</summary>
        private static object Box(Kind kind, double num, string? text) => kind switch
        {
            Kind.Bool => num != 0 ? BoxedTrue : BoxedFalse,
            Kind.Int => (int)num,
            Kind.Float => (float)num,
            _ => text ?? string.Empty
        };

        /// <summary>Converts the topic payload to JSON UTF-8 bytes in the codec's
        /// scratch buffer (valid until the next decode call).</summary>
        private byte[] ToUtf8(ReadOnlySpan<byte> payload, JsonEncoding encoding, out int length)
        {
            if (encoding == JsonEncoding.WString)
            {
                var wide = payload;
                // The BOM is removed so it does not become a leading character in the JSON text.
                if (wide.Length >= 2 && wide[0] == 0xFF && wide[1] == 0xFE) wide = wide.Slice(2);   // BOM
                // A trailing odd byte cannot form a UTF-16 unit and is dropped.
                if ((wide.Length & 1) != 0) wide = wide.Slice(0, wide.Length - 1);                  // stray byte
                if (wide.Length == 0) { length = 0; return _utf8Scratch; }                          // blank
                // Scratch sized to the maximum UTF-8 expansion of the char count.
                var maxBytes = Encoding.UTF8.GetMaxByteCount(wide.Length / 2);
                EnsureUtf8Scratch(maxBytes);
                length = Encoding.UTF8.GetBytes(Encoding.Unicode.GetString(wide), _utf8Scratch);
                return _utf8Scratch;
            }
            var span = payload;
            if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF)
                span = span.Slice(3);                                                   // UTF-8 BOM
            // The UTF-8 path is copied too, so both paths return the same scratch array.
            EnsureUtf8Scratch(span.Length);
            span.CopyTo(_utf8Scratch);
            length = span.Length;
            return _utf8Scratch;
        }

        private void EnsureUtf8Scratch(int needed)
        {
            if (_utf8Scratch.Length < needed)
                _utf8Scratch = new byte[Math.Max(needed, _utf8Scratch.Length * 2)];
        }

        /// <summary>
        /// Encodes one payload from the write signal values: Bool → JSON boolean,
        /// Int → integer, Float → float (non-finite sanitised to 0f), Text →
        /// invariant string. <paramref name="valueOf"/> returns the signal's
        /// current boxed value.
        /// </summary>
        /// <remarks>
        /// The returned <see cref="ReadOnlyMemory{T}"/> points into the codec's
        /// buffers and is only valid until the next encode call. On a
        /// WString topic the UTF-8 output is transcoded to UTF-16LE.
        /// </remarks>
        public ReadOnlyMemory<byte> Encode(Func<string, object?> valueOf)
        {
            lock (_gate)
            {
                _encodeBuffer.Clear();
                // Reset rebinds the writer to the cleared buffer and discards any state from the
                // previous encode.
                _jsonWriter.Reset(_encodeBuffer);
                _jsonWriter.WriteStartObject();
                foreach (var (name, kind) in _writeSignals)
                {
                    var v = valueOf(name);
                    switch (kind)
                    {
                        case Kind.Bool:
                            _jsonWriter.WriteBoolean(name, ToBool(v));
                            break;
                        case Kind.Int:
                            _jsonWriter.WriteNumber(name, ToInt(v));
                            break;
                        case Kind.Float:
                            var f = ToFloat(v);
                            // JSON has no literal for NaN or infinity, so those are written as 0.
                            _jsonWriter.WriteNumber(name, float.IsFinite(f) ? f : 0f);
                            break;
                        default:
                            _jsonWriter.WriteString(name, ToText(v));
                            break;
                    }
                }
                _jsonWriter.WriteEndObject();
                _jsonWriter.Flush();
                // UTF-8 straight from the buffer; WString transcodes into scratch.
                var utf8 = _encodeBuffer.WrittenSpan;
                // Returned straight from the encode buffer. It is valid only until the next
                // Encode.
                if (_encoding != JsonEncoding.WString)
                    return _encodeBuffer.WrittenMemory;
                var text = Encoding.UTF8.GetString(utf8);
                var byteCount = Encoding.Unicode.GetByteCount(text);
                if (_wideScratch.Length < byteCount)
                    _wideScratch = new byte[Math.Max(byteCount, _wideScratch.Length * 2)];
                // UTF-16LE without a BOM.
                var written = Encoding.Unicode.GetBytes(text, _wideScratch);
                return new ReadOnlyMemory<byte>(_wideScratch, 0, written);
            }
        }

        private static bool ToBool(object? v) => v switch
        {
            bool b => b,
            int i => i != 0,
            float f => f != 0f,
            double d => d != 0,
            _ => false
        };

        private static int ToInt(object? v) => v switch
        {
            int i => i,
            bool b => b ? 1 : 0,
            float f => float.IsFinite(f) ? (int)Math.Round(f, MidpointRounding.AwayFromZero) : 0,
            double d => double.IsFinite(d) ? (int)Math.Round(d, MidpointRounding.AwayFromZero) : 0,
            _ => 0
        };

        private static float ToFloat(object? v) => v switch
        {
            float f => f,
            double d => (float)d,
            int i => i,
            bool b => b ? 1f : 0f,
            _ => 0f
        };

        private static string ToText(object? v) => v switch
        {
            null => string.Empty,
            string s => s,
            bool b => b ? "True" : "False",
            float f => f.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            IFormattable fm => fm.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString() ?? string.Empty
        };

        /// <summary>Parses the worker settings value (Auto/Utf8/WString,
        /// case-insensitive); null or unknown → Auto.</summary>
        public static JsonEncoding ParseEncoding(string? value)
        {
            // Null, empty or whitespace-only input means Auto. Any unrecognized text also falls
            // back to Auto.
            if (string.IsNullOrWhiteSpace(value)) return JsonEncoding.Auto;
            if (value.Equals("Utf8", StringComparison.OrdinalIgnoreCase)) return JsonEncoding.Utf8;
            if (value.Equals("WString", StringComparison.OrdinalIgnoreCase)) return JsonEncoding.WString;
            return JsonEncoding.Auto;
        }
    }
}
