namespace dalnebex.Connect.Workers;

using System;

/// <summary>
/// The robot's full Cartesian location as one unit: TCP position plus the
/// orientation as three rotation angles. Carried across the PLC boundary by
/// <see cref="PoseSignals"/>.
/// </summary>
internal readonly record struct Pose(float X, float Y, float Z, float Rx, float Ry, float Rz)
{
    /// <summary>
    /// Reads the first six values in Pose field order.
    /// </summary>
    public static Pose FromSpan(ReadOnlySpan<double> values)
    {
        // Only the six leading values are used; anything after Rz is ignored.
        if (values.Length < 6)
            throw new ArgumentException($"Expected at least 6 pose values (X,Y,Z,Rx,Ry,Rz), got {values.Length}.", "values");

        // Narrowing to float rounds, so 0.1 passed in comes back from CopyTo as about
        // 0.10000000149.
        return new Pose((float)values[0], (float)values[1], (float)values[2], (float)values[3], (float)values[4], (float)values[5]);
    }

    public void CopyTo(Span<double> destination)
    {
        if (destination.Length < 6)
            throw new ArgumentException($"Need room for 6 pose values (X,Y,Z,Rx,Ry,Rz), got {destination.Length}.", nameof(destination));

        destination[0] = X;
        destination[1] = Y;
        destination[2] = Z;
        destination[3] = Rx;
        destination[4] = Ry;
        destination[5] = Rz;
    }
}
