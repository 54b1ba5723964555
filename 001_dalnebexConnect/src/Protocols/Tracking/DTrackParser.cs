/*
 * Decodes one text tracking packet into a caller-owned TrackingFrame and returns how many lines
 * failed. Parse resets the frame, splits the packet on CR or LF, and hands each non-blank line to
 * ParseLine, which dispatches on the first space-delimited keyword to a per-record parser. The
 * record parsers read tokens through the Reader tokenizer and share ReadPose for the position and
 * rotation blocks and MakePose to build a pose. They write into the fixed-size Bodies and
 * Flysticks arrays, indexed by id. A failing body or flystick record clears the array it writes
 * to, so the frame never holds part of a bad line.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Text;

namespace dalnebex.Connect.Protocols.Tracking
{
    /// <summary>
    /// Pure DTrack-2 text protocol decoder (ASCII frames: fr/ts/6d/6df/6df2).
    /// Operates on UTF-8 span lines. The decoder is tolerant per line: an irrelevant or
    /// malformed line never discards the whole frame (counted when diagnostics are requested);
    /// unknown keywords are ignored.
    /// </summary>
    internal static class DTrackParser
    {
        /// <summary>
        /// Upper bound on the button count a 6df2 record may declare; Tag also uses it as the
        /// maximum length, in bytes, of the keyword quoted in error messages.
        /// </summary>
        public const int MaxButtons = 16;
        /// <summary>
        /// Upper bound on the joystick values a 6df2 record may declare; only the first two are
        /// kept.
        /// </summary>
        public const int MaxJoysticks = 8;

        /// <summary>
        /// Parses one packet (a sequence of CR/LF-terminated lines; blank lines are tolerated).
        /// Returns the number of malformed lines. When <paramref name="errors"/> is
        /// supplied, one message per bad line is appended (caller clears/limits it; may allocate).
        /// </summary>
        public static int Parse(ReadOnlySpan<byte> packet, TrackingFrame frame, List<string> errors = null)
        {
            // Reset first so values from the previous packet never carry into this one, even when
            // every line is unknown or malformed.
            frame.Reset();
            int malformed = 0;
            int line = 0;
            while (!packet.IsEmpty)
            {
                // Splitting on either terminator means a CRLF pair yields an empty piece between
                // the two bytes, which the blank-line check below drops.
                int end = packet.IndexOfAny((byte)'\r', (byte)'\n');
                ReadOnlySpan<byte> l = end < 0 ? packet : packet.Slice(0, end);
                packet = end < 0 ? ReadOnlySpan<byte>.Empty : packet.Slice(end + 1);
                // Blank and whitespace-only pieces are skipped before the counter advances, so
                // line numbers in error messages count only non-blank lines.
                if (l.IsEmpty || l.IndexOfAnyExcept((byte)' ', (byte)'\t') < 0) continue; // pad/blank
                line++;
                // ParseLine returns true both for a parsed record and for an unknown keyword;
                // known tells them apart, so Recognized is set only when at least one supported
                // record parsed.
                if (ParseLine(l, frame, out bool known, out string error))
                {
                    if (known) frame.Recognized = true;
                    continue;
                }
                malformed++;
                errors?.Add($"Line {line}: {Tag(l)} {error}");
            }
            return malformed;
        }

        private static string Tag(ReadOnlySpan<byte> line)
        {
            // The keyword ends at the first space, and with no space the whole line is quoted. It
            // is truncated to 16 bytes, and bytes outside ASCII come out as '?'.
            int sp = line.IndexOf((byte)' ');
            ReadOnlySpan<byte> tag = sp < 0 ? line : line.Slice(0, sp);
            return Encoding.ASCII.GetString(tag.Length > MaxButtons ? tag.Slice(0, MaxButtons) : tag);
        }

        private static bool ParseLine(ReadOnlySpan<byte> line, TrackingFrame frame, out bool known, out string error)
        {
            error = null;
            known = true;
            // Only a space separates the keyword. A line that begins with a space, or puts a tab
            // after the keyword, yields a keyword that matches nothing and is ignored as unknown.
            int sp = line.IndexOf((byte)' ');
            ReadOnlySpan<byte> keyword = sp < 0 ? line : line.Slice(0, sp);
            // The Reader sees only the payload after the keyword; with no space it is empty, so
            // any keyword that needs a value fails.
            Reader r = new Reader(sp < 0 ? ReadOnlySpan<byte>.Empty : line.Slice(sp + 1));

            if (keyword.SequenceEqual("fr"u8))
            {
                // Tokens after the counter are not checked, so trailing text on an fr line is
                // accepted.
                if (r.TryUInt(out uint fr)) { frame.FrameCounter = fr; frame.HasFrameCounter = true; return true; }
                error = "bad frame counter";
                return false;
            }
            if (keyword.SequenceEqual("ts"u8))
            {
                if (r.TryDouble(out double ts)) { frame.Timestamp = ts; return true; }
                error = "bad timestamp";
                return false;
            }
            if (keyword.SequenceEqual("6d"u8))
            {
                if (Parse6d(ref r, frame, out error)) return true;
                // Clears every body, including any already written by earlier records on this
                // line, so consumers see no bodies rather than a partial set.
                System.Array.Fill(frame.Bodies, TrackedPose.Invalid); // no half-parsed frame data
                return false;
            }
            if (keyword.SequenceEqual("6df2"u8))
            {
                if (Parse6df2(ref r, frame, out error)) return true;
                System.Array.Fill(frame.Flysticks, TrackedFlystick.Empty);
                // Besides emptying all flysticks, marks their buttons and joysticks as unknown for
                // this frame.
                frame.FlystickInputsUnknown = true;
                return false;
            }
            if (keyword.SequenceEqual("6df"u8))
            {
                if (Parse6df(ref r, frame, out error)) return true;
                System.Array.Fill(frame.Flysticks, TrackedFlystick.Empty);
                frame.FlystickInputsUnknown = true;
                return false;
            }

            // Unknown keywords count as success so they never raise the malformed count.
            known = false;
            return true;
        }

        // ------------------------------------------------------------------ body data

        private static bool Parse6d(ref Reader r, TrackingFrame frame, out string error)
        {
            Span<double> rot = stackalloc double[9];
            // A zero count parses as an empty list. Only n records are read, and anything after
            // them is ignored.
            if (!r.TryInt(out int n) || n < 0) { error = "bad body count"; return false; }

            for (int k = 0; k < n; k++)
            {
                // Close skips any tokens left before ']', so the header needs only id and quality,
                // and any further fields in it are discarded.
                if (!r.Open() || !r.TryInt(out int id) || !r.TryDouble(out double quality)
                    || !r.Close())
                {
                    error = $"Body {k + 1}/{n}: expected [ id quality nrOfCorners";
                    return false;
                }
                if (id < 0) { error = $"Body {k + 1}/{n}: negative id {id}"; return false; }

                // The pose is read even for ids that will be ignored, so the reader stays aligned
                // on the next record.
                if (!ReadPose(ref r, rot, out double x, out double y, out double z))
                {
                    error = $"Body [id {id}]: pose data malformed";
                    return false;
                }
                // Ids past the end of the array are counted rather than failing the line; a
                // repeated id overwrites the earlier record.
                if (id >= frame.Bodies.Length) { frame.IgnoredIds++; continue; }
                frame.Bodies[id] = MakePose(quality, x, y, z, rot);
            }

            error = null;
            return true;
        }

        private static bool Parse6df2(ref Reader r, TrackingFrame frame, out string error)
        {
            Span<double> rot = stackalloc double[9];
            // The first integer is read and discarded; the second is the number of records that
            // follow.
            if (!r.TryInt(out int _) || !r.TryInt(out int n) || n < 0) // direct scalar reads, not a block
            {
                error = "bad flystick count";
                return false;
            }

            for (int k = 0; k < n; k++)
            {
                if (!r.Open() || !r.TryInt(out int id) || !r.TryDouble(out double quality)
                    || !r.TryInt(out int buttons) || !r.TryInt(out int joysticks) || !r.Close())
                {
                    error = $"Flystick {k + 1}/{n}: expected [ id quality nrOfButtons nrOfJoysticks";
                    return false;
                }
                if (id < 0) { error = $"Flystick {k + 1}/{n}: negative id {id}"; return false; }
                // With buttons capped at 16, the bit-field always fits in one 32-bit word.
                if (buttons < 0 || buttons > MaxButtons || joysticks < 0 || joysticks > MaxJoysticks)
                {
                    error = $"Flystick [id {id}]: reported {buttons} buttons / {joysticks} joysticks";
                    return false;
                }

                if (!ReadPose(ref r, rot, out double x, out double y, out double z)) { error = $"Flystick [id {id}]: pose data malformed"; return false; }
                if (!r.Open()) { error = $"Flystick [id {id}]: button/joystick block missing"; return false; }

                uint mask = 0;
                // One integer is expected per 32 declared buttons, rounded up: 0 buttons read
                // none, and 1 to 16 read one. Only the first word is kept, and a value above
                // int.MaxValue fails TryInt.
                for (int w = 0; w < buttons; w += 32)
                {
                    if (!r.TryInt(out int word)) { error = $"Flystick [id {id}]: bad button bit-field"; return false; }
                    if (w == 0) mask = (uint)word;
                }
                double jx = 0, jy = 0;
                // Every declared joystick value must parse, but only the first two become X and Y;
                // a stick with one value leaves Y at 0.
                for (int j = 0; j < joysticks; j++)
                {
                    if (!r.TryDouble(out double v)) { error = $"Flystick [id {id}]: bad joystick [{j + 1}]"; return false; }
                    if (j == 0) jx = v;
                    else if (j == 1) jy = v;
                }
                if (!r.Close()) { error = $"Flystick [id {id}]: missing ']'"; return false; }

                if (id >= frame.Flysticks.Length) { frame.IgnoredIds++; continue; }
                // Drops bits beyond the declared count. With 3 buttons and word 13 (binary 1101),
                // the mask becomes 1101 & 0111 = 0101, which is 5; with 0 buttons the mask is 0.
                if (buttons < 32) mask &= (1u << buttons) - 1;

                // Joystick values are clamped to [-1, 1], so 1.4 becomes 1.0.
                frame.Flysticks[id] = new TrackedFlystick
                {
                    Pose = MakePose(quality, x, y, z, rot),
                    Present = true,
                    Buttons = mask,
                    ButtonCount = buttons,
                    JoyX = Math.Clamp(jx, -1.0, 1.0),
                    JoyY = Math.Clamp(jy, -1.0, 1.0)
                };
            }

            error = null;
            return true;
        }

        private static bool Parse6df(ref Reader r, TrackingFrame frame, out string error)
        {
            Span<double> rot = stackalloc double[9];
            if (!r.TryInt(out int n) || n < 0) { error = "bad flystick count"; return false; }

            for (int k = 0; k < n; k++)
            {
                if (!r.Open() || !r.TryInt(out int id) || !r.TryDouble(out double quality)
                    || !r.TryInt(out int buttonMask) || !r.Close())
                {
                    error = $"Flystick {k + 1}/{n}: expected [ id quality buttonMask";
                    return false;
                }
                if (id < 0) { error = $"Flystick {k + 1}/{n}: negative id {id}"; return false; }

                if (!ReadPose(ref r, rot, out double x, out double y, out double z))
                {
                    error = $"Flystick [id {id}]: pose data malformed";
                    return false;
                }

                // As in 6d, out-of-range ids are counted and their already-read pose is discarded.
                // Buttons keeps the low 8 bits, joystick bits included. Bit 32 or 128 sets X to -1
                // or +1, and bit 16 or 64 sets Y to -1 or +1; the negative bit wins when both are
                // set. For mask 33, Buttons is 33, JoyX is -1 and JoyY is 0.
                if (id >= frame.Flysticks.Length) { frame.IgnoredIds++; continue; }

                // The old format packs buttons and joystick directions into one bit-field.
                frame.Flysticks[id] = new TrackedFlystick
                {
                    Pose = MakePose(quality, x, y, z, rot),
                    Present = true,
                    Buttons = (uint)(buttonMask & 0xFF),
                    ButtonCount = 8,
                    JoyX = (buttonMask & 32) != 0 ? -1 : (buttonMask & 128) != 0 ? 1 : 0,
                    JoyY = (buttonMask & 16) != 0 ? -1 : (buttonMask & 64) != 0 ? 1 : 0
                };
            }

            error = null;
            return true;
        }

        /// <summary>Reads a position block [x y z] followed by a rotation block of nine values.</summary>
        private static bool ReadPose(ref Reader r, scoped Span<double> rot, out double x, out double y, out double z)
        {
            // Zeroing is required because the short-circuited reads below can return before x, y
            // and z are assigned.
            x = y = z = 0;
            // Close skips anything after the third coordinate up to ']', so extra position values
            // are tolerated.
            if (!r.Open() || !r.TryDouble(out x) || !r.TryDouble(out y) || !r.TryDouble(out z) || !r.Close())
                return false;
            if (!r.Open()) return false;
            // Exactly nine rotation values must parse; any extras before the closing bracket are
            // skipped by Close.
            for (int i = 0; i < 9; i++)
            {
                if (!r.TryDouble(out rot[i])) return false;
            }
            return r.Close();
        }

        private static TrackedPose MakePose(double quality, double x, double y, double z, ReadOnlySpan<double> rot)
        {
            // A negative quality signals "not tracked".
            if (quality < 0) return TrackedPose.Invalid;
            // A quality of zero still counts as valid. The nine values go to
            // AxisConvention.MatrixToQuaternion, and its output becomes the pose orientation.
            AxisConvention.MatrixToQuaternion(rot, out double qx, out double qy, out double qz, out double qw);
            return new TrackedPose { Valid = true, Quality = quality, X = x, Y = y, Z = z, Qx = qx, Qy = qy, Qz = qz, Qw = qw };
        }

        /// <summary>
        /// Tokenizer over a line's payload: numeric tokens and non-nested [ ... ] blocks.
        /// </summary>
        private ref struct Reader
        {
            /// <summary>
            /// The unread remainder of the payload; each successful read slices past what it
            /// consumed.
            /// </summary>
            private ReadOnlySpan<byte> _s;

            public Reader(ReadOnlySpan<byte> s) => _s = s;

            private void SkipSpace()
            {
                // Only spaces and tabs are skipped; any other byte starts a token.
                int i = 0;
                while (i < _s.Length && (_s[i] == ' ' || _s[i] == '\t')) i++;
                _s = _s.Slice(i);
            }

            // A numeric token must end at a delimiter ('[' and ']' split tokens like spaces do).
            private bool AtTokenEnd(int consumed) => consumed > 0
                && (consumed == _s.Length || (_s[consumed] is (byte)' ' or (byte)'\t' or (byte)'[' or (byte)']'));

            public bool TryInt(out int value)
            {
                SkipSpace();
                // The parse must end on a delimiter: "12]" yields 12, but "1.5" stops after "1" at
                // '.', so the read fails. On failure only leading whitespace has been consumed.
                if (Utf8Parser.TryParse(_s, out value, out int consumed) && AtTokenEnd(consumed))
                {
                    _s = _s.Slice(consumed);
                    return true;
                }
                value = 0;
                return false;
            }

            public bool TryUInt(out uint value)
            {
                SkipSpace();
                // Follows the same delimiter rule as TryInt, for unsigned values.
                if (Utf8Parser.TryParse(_s, out value, out int consumed) && AtTokenEnd(consumed))
                {
                    _s = _s.Slice(consumed);
                    return true;
                }
                value = 0;
                return false;
            }

            public bool TryDouble(out double value)
            {
                SkipSpace();
                // Non-finite values are rejected.
                if (Utf8Parser.TryParse(_s, out value, out int consumed) && AtTokenEnd(consumed)
                    && double.IsFinite(value))
                {
                    _s = _s.Slice(consumed);
                    return true;
                }
                value = 0;
                return false;
            }

            public bool Open()
            {
                SkipSpace();
                // Requires '[' as the next non-space byte; the matching ']' is checked later by
                // Close.
                if (_s.IsEmpty || _s[0] != (byte)'[') return false;
                _s = _s.Slice(1);
                return true;
            }

            public bool Close()
            {
                // No whitespace skip is needed, because everything up to the first ']' is
                // discarded whether or not it was read.
                int close = _s.IndexOf((byte)']');
                // A '[' before that ']' means the block was never closed before the next one
                // opened, so the read fails; for example, a remainder of "1 2 [3]" fails.
                if (close < 0 || _s.Slice(0, close).IndexOf((byte)'[') >= 0) return false; // no nesting
                _s = _s.Slice(close + 1);
                return true;
            }
        }
    }
}
