/*
 * Converts tracked poses into an internal Y-up convention, keeps quaternions normalized with a
 * non-negative w, converts between quaternions and 3×3 rotation matrices stored column-major in
 * nine doubles, and assembles newline-terminated DTrack ASCII packets. A caller starts a packet
 * with DTrackPacketBuilder.Begin, then chains Frame, Timestamp, Bodies, Flysticks or Raw in the
 * order the lines should appear, and reads the text with ToString or ToBytes. Each pose written
 * expands its quaternion into a matrix through QuaternionToMatrix, whose layout MatrixToQuaternion
 * reads back. The builder reuses one StringBuilder, so calling Begin discards the previous
 * packet's text.
 */
using System;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.Tracking
{
    /// <summary>
    /// Convert tracking pose between conventions (source convention → internal Y‑up mm)
    /// and quaternion normalization. For the source convention: y_up = z_src, z_up = -y_src;
    /// quaternion (qx, qy, qz, qw) → (qx, qz, -qy, qw).
    /// </summary>
    internal static class AxisConvention
    {
        /// <summary>
        /// Only a Z source axis changes the data: new Y = old Z and new Z = −old Y, with Qy/Qz
        /// swapped the same way, so a point (1, 2, 3) becomes (1, 3, −2); any other axis value
        /// leaves the components in place, and both paths end in Normalize.
        /// </summary>
        public static void ToYUpMm(ref TrackedPose pose, TrackingUpAxis sourceUpAxis)
        {
            if (sourceUpAxis == TrackingUpAxis.Z)
            {
                var oy = pose.Y;
                pose.Y = pose.Z;
                pose.Z = -oy;

                var oqy = pose.Qy;
                pose.Qy = pose.Qz;
                pose.Qz = -oqy;
            }

            Normalize(ref pose);
        }

        public static void Normalize(ref TrackedPose pose)
        {
            double n = Math.Sqrt(pose.Qx * pose.Qx + pose.Qy * pose.Qy + pose.Qz * pose.Qz + pose.Qw * pose.Qw);
            // A near-zero or NaN norm carries no usable rotation, so the quaternion is reset to
            // identity (0, 0, 0, 1) instead of dividing by almost nothing.
            if (n < 1e-12 || double.IsNaN(n))
            {
                pose.Qx = pose.Qy = pose.Qz = 0.0;
                pose.Qw = 1.0;
                return;
            }

            // Dividing by −n when Qw is negative flips all four signs; q and −q encode the same
            // rotation, so this picks the form with Qw ≥ 0. Example: (0, 0, 0, −2) has n = 2 and
            // inv = −0.5, and becomes (0, 0, 0, 1).
            var inv = pose.Qw < 0 ? -1.0 / n : 1.0 / n;
            pose.Qx *= inv;
            pose.Qy *= inv;
            pose.Qz *= inv;
            pose.Qw *= inv;
        }

        /// <summary>
        /// Expects at least nine elements in the layout QuaternionToMatrix writes; a shorter span
        /// throws on indexing. Because that layout is column-major, local mij holds the element at
        /// row j, column i, so a numerator such as m12 − m21 equals row 2/column 1 minus row
        /// 1/column 2.
        /// </summary>
        public static void MatrixToQuaternion(ReadOnlySpan<double> m, out double qx, out double qy, out double qz, out double qw)
        {
            // Conversion from a column-major rotation matrix (as written by QuaternionToMatrix) to a quaternion (Shepperd method).
            double m00 = m[0], m01 = m[1], m02 = m[2];
            double m10 = m[3], m11 = m[4], m12 = m[5];
            double m20 = m[6], m21 = m[7], m22 = m[8];
            // The branch keeps the square-root argument large: a positive trace computes w first,
            // otherwise the largest diagonal entry picks x, y or z, which keeps s away from zero.
            // For the identity matrix the trace is 3 and s = √4·2 = 4, so qw = 1 and the rest are
            // 0.
            double trace = m00 + m11 + m22;
            if (trace > 0.0)
            {
                double s = Math.Sqrt(1.0 + trace) * 2.0;
                qw = 0.25 * s;
                qx = (m12 - m21) / s;
                qy = (m20 - m02) / s;
                qz = (m01 - m10) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                // Example: a 180° turn about X has diagonal (1, −1, −1) and trace −1, so this
                // branch runs with s = √4·2 = 4, giving qx = 1 and the other components 0.
                double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2.0;
                qw = (m12 - m21) / s;
                qx = 0.25 * s;
                qy = (m01 + m10) / s;
                qz = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2.0;
                qw = (m20 - m02) / s;
                qx = (m01 + m10) / s;
                qy = 0.25 * s;
                qz = (m12 + m21) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2.0;
                qw = (m01 - m10) / s;
                qx = (m02 + m20) / s;
                qy = (m12 + m21) / s;
                qz = 0.25 * s;
            }

            var p = new TrackedPose { Qx = qx, Qy = qy, Qz = qz, Qw = qw };
            // Rounding in the matrix can leave the result slightly off unit length; Normalize
            // rescales it and makes Qw non-negative, so a round trip of a q with negative w
            // returns −q.
            Normalize(ref p);
            qx = p.Qx; qy = p.Qy; qz = p.Qz; qw = p.Qw;
        }
    }

    /// <summary>
    /// Body sample for a DTrack ASCII packet.
    /// </summary>
    internal readonly record struct DTrackBodySample(
        int Id, double Quality,
        double X, double Y, double Z,
        double Qx, double Qy, double Qz, double Qw);

    /// <summary>
    /// Buttons is written as one decimal number only when ButtonCount is positive; JoyX and JoyY
    /// are the two values that match the literal 2 written after ButtonCount.
    /// </summary>
    internal readonly record struct DTrackFlystickSample(
        DTrackBodySample Pose, uint Buttons, int ButtonCount, double JoyX, double JoyY);

    /// <summary>
    /// Builds DTrack ASCII packets (line-terminated):
    /// <code>
    /// fr &lt;N&gt;
    /// ts &lt;seconds&gt;
    /// 6d &lt;count&gt; [id quality][x y z][r0 ... r8] ...
    /// 6df2 &lt;count&gt; &lt;count&gt; [id quality buttonCount 2][x y z][r0 ... r8][buttons joyX joyY] ...
    /// </code>
    /// The rotation matrix is written column-major.
    /// </summary>
    internal sealed class DTrackPacketBuilder
    {
        /// <summary>
        /// One buffer per builder, reused across packets: Begin clears it, each appending method
        /// adds one line, and ToString/ToBytes read it without clearing.
        /// </summary>
        private readonly System.Text.StringBuilder _sb = new(1024);

        public DTrackPacketBuilder Begin()
        {
            _sb.Clear();
            return this;
        }

        public DTrackPacketBuilder Frame(uint counter)
        {
            // Invariant culture keeps digits and the decimal separator independent of the
            // machine's locale.
            _sb.Append("fr ").Append(counter.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            return this;
        }

        public DTrackPacketBuilder Timestamp(double seconds)
        {
            // F6 fixes six decimals, so 12.5 seconds is written as "ts 12.500000".
            _sb.Append("ts ").Append(seconds.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            return this;
        }

        public DTrackPacketBuilder Bodies(System.Collections.Generic.IEnumerable<DTrackBodySample> bodies)
        {
            // Bodies with negative Quality are left out of the 6d line entirely; building the
            // filtered list once makes the count and the loop see the same items and enumerates
            // the input only once.
            var valid = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(bodies, b => b.Quality >= 0.0));
            _sb.Append("6d ").Append(valid.Count);
            foreach (var b in valid)
            {
                _sb.Append(' ');
                AppendIdQuality(b.Id, b.Quality);
                AppendPose(b);
            }
            _sb.Append('\n');
            return this;
        }

        public DTrackPacketBuilder Flysticks(System.Collections.Generic.IReadOnlyList<DTrackFlystickSample> flysticks)
        {
            // Unlike Bodies, every flystick is listed, and the count is written twice. One stick
            // with id 3, quality 1 and 8 buttons starts as "6df2 1 1 [3 1.0000 8 2]".
            _sb.Append("6df2 ").Append(flysticks.Count).Append(' ').Append(flysticks.Count);
            foreach (var f in flysticks)
            {
                var pose = f.Pose;
                _sb.Append(" [")
                    .Append(pose.Id).Append(' ')
                    .Append(F(pose.Quality, "F4")).Append(' ')
                    .Append(f.ButtonCount).Append(" 2]");

                // A negative quality keeps id and quality but zeroes position and quaternion; the
                // all-zero quaternion then makes AppendPose write a zero matrix.
                var effective = pose.Quality >= 0.0 ? pose : pose with { X = 0, Y = 0, Z = 0, Qx = 0, Qy = 0, Qz = 0, Qw = 0 };
                AppendPose(effective);

                _sb.Append('[');
                // With no buttons the last block holds only the two joystick values, for example
                // [0.0000 0.0000].
                if (f.ButtonCount > 0)
                {
                    _sb.Append(f.Buttons.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
                }
                _sb.Append(F(f.JoyX, "F4")).Append(' ').Append(F(f.JoyY, "F4")).Append(']');
            }
            _sb.Append('\n');
            return this;
        }

        public DTrackPacketBuilder Raw(string line)
        {
            _sb.Append(line).Append('\n');
            return this;
        }

        public override string ToString() => _sb.ToString();

        /// <summary>
        /// Encoding.ASCII replaces any non-ASCII character, for example one passed in through Raw,
        /// with '?'.
        /// </summary>
        public byte[] ToBytes() => System.Text.Encoding.ASCII.GetBytes(_sb.ToString());

        private void AppendIdQuality(int id, double quality)
        {
            _sb.Append('[').Append(id).Append(' ').Append(F(quality, "F4")).Append(']');
        }

        private void AppendPose(in DTrackBodySample b)
        {
            _sb.Append('[')
                .Append(F(b.X, "F4")).Append(' ')
                .Append(F(b.Y, "F4")).Append(' ')
                .Append(F(b.Z, "F4")).Append(']');

            // stackalloc keeps the per-body matrix off the heap.
            Span<double> m = stackalloc double[9];
            // An all-zero quaternion is written as nine zeros; passed to QuaternionToMatrix it
            // would skip normalization at zero norm and come out as the identity, hiding the
            // missing rotation.
            if (b.Qx == 0 && b.Qy == 0 && b.Qz == 0 && b.Qw == 0)
            {
                m.Clear();
            }
            else
            {
                QuaternionToMatrix(b.Qx, b.Qy, b.Qz, b.Qw, m);
            }

            _sb.Append('[');
            for (var i = 0; i < 9; i++)
            {
                if (i > 0) _sb.Append(' ');
                _sb.Append(F(m[i], "F6"));
            }
            _sb.Append(']');
        }

        private static string F(double v, string format) => v.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

        public static void QuaternionToMatrix(double x, double y, double z, double w, Span<double> m)
        {
            // Writes the rotation matrix column-major: m[0..2] is the first column, m[3..5] the second, m[6..8] the third.
            double n = Math.Sqrt(x * x + y * y + z * z + w * w);
            // Normalizing first lets non-unit input such as (0, 0, 0, 2) yield a pure rotation,
            // here the identity; a zero norm skips the division.
            if (n > 0) { x /= n; y /= n; z /= n; w /= n; }

            // Rotation matrix of a unit quaternion, with mrc meaning row r, column c. For 90°
            // about Z, (0, 0, √½, √½), this gives m00 = 0, m01 = −1, m10 = 1, m22 = 1.
            var m00 = 1 - 2 * (y * y + z * z);
            var m01 = 2 * (x * y - z * w);
            var m02 = 2 * (x * z + y * w);
            var m10 = 2 * (x * y + z * w);
            var m11 = 1 - 2 * (x * x + z * z);
            var m12 = 2 * (y * z - x * w);
            var m20 = 2 * (x * z - y * w);
            var m21 = 2 * (y * z + x * w);
            var m22 = 1 - 2 * (x * x + y * y);

            // Column-major order: that example writes m[0..2] = 0 1 0 and m[3..5] = −1 0 0. The
            // span must hold at least nine elements.
            m[0] = m00; m[1] = m10; m[2] = m20;
            m[3] = m01; m[4] = m11; m[5] = m21;
            m[6] = m02; m[7] = m12; m[8] = m22;
        }
    }
}
