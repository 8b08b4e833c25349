/*
 * Records carry fixes, routes with their maneuvers, stops and speed limits, lanes and voices
 * between the platform sources, the controller and the views, and the three interfaces are where
 * position, motion and speech come in. NavGeo does all distance work on a flat local
 * approximation; each NavRoute builds its cumulative metres from it once, and the controller
 * indexes that array by maneuver and limit point.
 */
namespace Dratarel.SNav;

public readonly record struct LngLat(double Lng, double Lat);

public sealed record NavFix(LngLat At, long TimeMs, double? Speed, double? Heading, double Accuracy);

public sealed record NavRoute(IReadOnlyList<LngLat> Points, double Seconds)
{
    public IReadOnlyList<NavManeuver> Maneuvers { get; init; } = [];
    public IReadOnlyList<NavStop> Stops { get; init; } = [];
    public IReadOnlyList<NavLimit> Limits { get; init; } = [];
    /// <summary>Metres along the route at each point.</summary>
    internal double[] At { get; } = NavGeo.Cumulative(Points);
    public double Length => At.Length == 0 ? 0 : At[At.Length - 1];
}

/// <summary>
/// Point is an index into the route's Points and At, so it must lie within them.
/// </summary>
public sealed record NavManeuver(int Point, string Text)
{
    public string? Exit { get; init; }
    public string? Toward { get; init; }
    public IReadOnlyList<NavLane>? Lanes { get; init; }
}

public sealed record NavLimit(int Point, int Kmh);

public sealed record NavStop(string Id, LngLat At, string Name)
{
    public IReadOnlyList<string> OrderIds { get; init; } = [];
}

public enum NavLaneArrow { Straight, SlightRight, Right, SharpRight, Uturn, SharpLeft, Left, SlightLeft }

public sealed record NavLane(NavLaneArrow Arrow, bool Highlighted)
{
    /// <summary>
    /// Each arrow is one eighth of a turn clockwise from straight, in declaration order: Right is
    /// 2, so 90; SlightLeft is 7, so 315.
    /// </summary>
    public int ArrowAngle => (int)Arrow * 45;
}

public sealed record NavAlternative(int Index, NavRoute Route);

/// <summary>YawRate: degrees/s about the vertical, clockwise positive.</summary>
public readonly record struct NavMotionSample(long TimeMs, double YawRate);

public sealed record NavVoiceInfo(string Id, string Name, string Language, string Engine);

public interface INavPositionSource
{
    event EventHandler<NavFix>? Fix;
    void Start();
    void Stop();
}

public interface INavMotionSource
{
    event EventHandler<NavMotionSample>? Sample;
    void Start(double rateHz);
    void Stop();
}

public interface INavSpeechOutput
{
    IReadOnlyList<NavVoiceInfo> Voices { get; }
    Task SpeakAsync(string text, NavVoiceInfo voice, string language, CancellationToken cancel);
}

// Local flat-earth maths: metres east (x) and north (y) around the first point.
internal static class NavGeo
{
    internal const double MetresPerDegree = 111_320;

    /// <summary>
    /// Degrees of longitude shrink with the cosine of the start latitude: at 60° one degree east is
    /// about 55,660 m rather than 111,320 m.
    /// </summary>
    private static (double X, double Y) Offset(LngLat from, LngLat to) =>
        ((to.Lng - from.Lng) * MetresPerDegree * Math.Cos(from.Lat * Math.PI / 180), (to.Lat - from.Lat) * MetresPerDegree);

    public static double Distance(LngLat a, LngLat b)
    {
        var (x, y) = Offset(a, b);
        return Math.Sqrt(x * x + y * y);
    }

    public static double Bearing(LngLat a, LngLat b)
    {
        var (x, y) = Offset(a, b);
        // Atan2 with east first gives degrees clockwise from north; adding 360 before the modulo
        // turns west's -90 into 270.
        return (Math.Atan2(x, y) * 180 / Math.PI + 360) % 360;
    }

    public static double[] Cumulative(IReadOnlyList<LngLat> points)
    {
        var at = new double[points.Count];
        // At[0] stays 0 and each entry adds one segment, so the last entry is the route length; an
        // empty list gives an empty array.
        for (int i = 1; i < at.Length; i++) at[i] = at[i - 1] + Distance(points[i - 1], points[i]);
        return at;
    }

    /// <summary>The point of segment a–b nearest to p, its fraction along the segment, and its distance from p.</summary>
    public static (LngLat At, double T, double Distance) Project(LngLat p, LngLat a, LngLat b)
    {
        var (bx, by) = Offset(a, b);
        var (px, py) = Offset(a, p);
        double len2 = bx * bx + by * by;
        // The fix's projection onto a–b over the squared length, clamped to stay on the segment; a
        // zero-length segment returns its start.
        double t = len2 == 0 ? 0 : Math.Clamp((px * bx + py * by) / len2, 0, 1);
        var at = new LngLat(a.Lng + (b.Lng - a.Lng) * t, a.Lat + (b.Lat - a.Lat) * t);
        return (at, t, Distance(p, at));
    }
}
