namespace Dratarel.SNav;

/// <summary>Turns a gyroscope reading, with the accelerometer's gravity as "up", into a turn rate about the vertical.</summary>
public sealed class NavMotionConverter
{
    private (double X, double Y, double Z)? gravity;

    /// <summary>The accelerometer at rest reads gravity pointing down (as Windows' does).</summary>
    public bool GravityReadsDown { get; init; }

    public void Reset() => gravity = null;

    public NavMotionSample Convert(long ms, (double X, double Y, double Z) gyro, (double X, double Y, double Z) accel)
    {
        var g = gravity is { } o ? (X: 0.8 * o.X + 0.2 * accel.X, Y: 0.8 * o.Y + 0.2 * accel.Y, Z: 0.8 * o.Z + 0.2 * accel.Z) : accel;
        gravity = g;
        double n = Math.Sqrt(g.X * g.X + g.Y * g.Y + g.Z * g.Z);
        if (n == 0) return new NavMotionSample(ms, 0);
        double dot = (gyro.X * g.X + gyro.Y * g.Y + gyro.Z * g.Z) / n;
        // A right-hand turn about "up" is counter-clockwise seen from above.
        return new NavMotionSample(ms, GravityReadsDown ? dot : -dot);
    }
}
