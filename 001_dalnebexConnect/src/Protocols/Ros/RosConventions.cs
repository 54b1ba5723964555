namespace dalnebex.Connect.Protocols.Ros;

/// <summary>
/// The one declared place the ROS unit convention lives: ROS-side lengths are metres, angles are
/// radians; Connect side is mm and degrees unless the unit mode is Ros. Joint positions
/// carry either angle (revolute joints are radians in ROS) or length conversion (prismatic axes).
/// </summary>
internal static partial class RosConventions
{
    public const double MetresToMillimetres = 1000.0;
    public const double RadiansToDegrees = 180.0 / Math.PI;

    /// <summary>
    /// Unit mode Ros passes values through unchanged. Otherwise lengths and linear speeds scale by
    /// 1000, angles and angular speeds by about 57.2958, and any other unit by 1.
    /// </summary>
    private static double Factor(RosUnit unit, string unitMode) =>
        string.Equals(unitMode, "Ros", StringComparison.OrdinalIgnoreCase) ? 1.0
        : unit switch
        {
            RosUnit.Length or RosUnit.LinearVelocity => MetresToMillimetres,
            RosUnit.Angle or RosUnit.AngularVelocity => RadiansToDegrees,
            _ => 1.0,
        };

    public static double ToConnect(double value, RosUnit unit, string unitMode = "Si") => value * Factor(unit, unitMode);
    /// <summary>
    /// Inverse of ToConnect. For example, 250 mm becomes 0.25 m, and 0.25 m becomes 250 mm.
    /// </summary>
    public static double ToRos(double value, RosUnit unit, string unitMode = "Si") => value / Factor(unit, unitMode);

    /// <summary>Euler XYZ in degrees to a unit quaternion.</summary>
    public static void EulerToQuaternion(double rx, double ry, double rz, out double x, out double y, out double z, out double w)
    {
        // Degrees to half-angle radians. For example, rx = 90 with ry = rz = 0 gives x = w ≈
        // 0.7071 and y = z = 0.
        double a = rx / RadiansToDegrees / 2, b = ry / RadiansToDegrees / 2, c = rz / RadiansToDegrees / 2;
        double cr = Math.Cos(a), sr = Math.Sin(a), cp = Math.Cos(b), sp = Math.Sin(b), cy = Math.Cos(c), sy = Math.Sin(c);
        x = sr * cp * cy - cr * sp * sy;
        y = cr * sp * cy + sr * cp * sy;
        z = cr * cp * sy - sr * sp * cy;
        w = cr * cp * cy + sr * sp * sy;
    }

    /// <summary>Unit quaternion to Euler XYZ in degrees (ry carries the gimbal-lock fold).
    /// False for a non-finite or zero quaternion.</summary>
    public static bool TryQuaternionToEuler(double x, double y, double z, double w, out double rx, out double ry, out double rz)
    {
        rx = ry = rz = 0;
        // Scaling by the largest magnitude first keeps the squares below from overflowing or
        // underflowing on very large or tiny inputs.
        double peak = Math.Max(Math.Max(Math.Abs(x), Math.Abs(y)), Math.Max(Math.Abs(z), Math.Abs(w)));
        if (peak == 0 || !double.IsFinite(peak)) return false;
        x /= peak; y /= peak; z /= peak; w /= peak;
        double n = Math.Sqrt(x * x + y * y + z * z + w * w);
        x /= n; y /= n; z /= n; w /= n;
        // Clamps rounding drift past ±1 after normalising.
        double pitch = Math.Clamp(2 * (w * y - z * x), -1, 1);
        double sinrcosp = 1 - 2 * (y * y + z * z);
        double cosrcosp = 2 * (x * y + w * z);
        double cosp = Math.Sqrt(sinrcosp * sinrcosp + cosrcosp * cosrcosp);
        ry = Math.Atan2(pitch, cosp) * RadiansToDegrees;
        // Near ±90 degrees pitch, rx stays 0 and the combined roll and yaw goes to rz.
        if (cosp < 1e-10)
        {
            // Pitch is +-90 degrees: roll and yaw fold together onto rz.
            ry = Math.CopySign(90, pitch);
            rz = Math.Atan2(2 * (w * z - x * y), 1 - 2 * (x * x + z * z)) * RadiansToDegrees;
        }
        else
        {
            rx = Math.Atan2(2 * (w * x + y * z), 1 - 2 * (x * x + y * y)) * RadiansToDegrees;
            rz = Math.Atan2(cosrcosp, sinrcosp) * RadiansToDegrees;
        }
        return true;
    }
}
