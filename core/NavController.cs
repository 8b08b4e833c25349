/*
 * Keeps the drive's state, recomputing it in Progress on each fix, route choice and stop
 * resolution, then raising Changed so guidance, stops, map, corridor, voice and controls read it.
 * Progress projects the fix onto the active route for metres along, remaining distance, off-route
 * state, the next maneuver and the posted limit, and, when off route, offers another route the fix
 * lies on. Motion samples only turn the heading and ticks only move the clock, without a new
 * projection.
 */
namespace Dratarel.SNav;

/// <summary>The drive's state: the one place that projects fixes onto routes.</summary>
public sealed class NavController
{
    private const double OffRouteMetres = 50, EndMetres = 30;
    /// <summary>
    /// Indices of routes the driver chose to stay off; they are not offered again.
    /// </summary>
    private readonly HashSet<int> kept = [];
    private readonly HashSet<string> done = [], skipped = [];
    private long? lastSampleMs;
    private bool offlineMap;

    public NavController(params NavRoute[] routes)
    {
        Routes = routes;
        // Starts the clock at wall time so the ETA is defined before any fix; with no fix Progress
        // counts the whole route as remaining.
        NowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Progress();
    }

    public IReadOnlyList<NavRoute> Routes { get; }
    public int RouteIndex { get; private set; }
    public NavRoute? Route => Routes.Count == 0 ? null : Routes[RouteIndex];
    public NavFix? Fix { get; private set; }
    public double? Heading { get; private set; }
    public long NowMs { get; private set; }
    public LngLat? Snapped { get; private set; }
    public double Remaining { get; private set; }
    public double RemainingSeconds => Route is { Length: > 0 } r ? r.Seconds * Remaining / r.Length : 0;
    public bool OffRoute { get; private set; }
    public NavManeuver? Next { get; private set; }
    public double? NextDistance { get; private set; }
    public int? SpeedLimit { get; private set; }
    public int? Offer { get; private set; }
    public IReadOnlyList<NavStop> Pending => Route?.Stops.Where(s => !done.Contains(s.Id) && !skipped.Contains(s.Id)).ToList() ?? [];
    public int Done => done.Count;
    public int Skipped => skipped.Count;
    public bool Ended { get; private set; }

    /// <summary>Set by the offline corridor while the map draws from its region.</summary>
    public bool OfflineMap
    {
        get => offlineMap;
        set { if (offlineMap == value) return; offlineMap = value; Raise(); }
    }

    public event EventHandler? Changed;

    public void Update(NavFix fix)
    {
        Fix = fix;
        NowMs = fix.TimeMs;
        // A fix without a heading keeps the last one, which motion samples may have turned.
        Heading = fix.Heading ?? Heading;
        Progress();
        Raise();
    }

    /// <summary>Turns the heading between fixes; silent, the next tick or fix shows it.</summary>
    public void Update(NavMotionSample sample)
    {
        // Integrates yaw over the gap in seconds and wraps into 0–360: 350° at 20°/s for 1000 ms
        // gives 10°, and 5° at -10°/s gives 355°. The first sample only records its time.
        if (lastSampleMs is long last && Heading is double h)
            Heading = ((h + sample.YawRate * (sample.TimeMs - last) / 1000) % 360 + 360) % 360;
        lastSampleMs = sample.TimeMs;
    }

    public void Tick(long nowMs)
    {
        NowMs = nowMs;
        Raise();
    }

    public void Choose(int index)
    {
        RouteIndex = index;
        Offer = null;
        Progress();
        Raise();
    }

    public void Take() { if (Offer is int i) Choose(i); }

    public void Keep()
    {
        if (Offer is not int i) return;
        kept.Add(i);
        Offer = null;
        Raise();
    }

    public void Complete(NavStop stop) => Resolve(stop, done);
    public void Skip(NavStop stop) => Resolve(stop, skipped);

    private void Resolve(NavStop stop, HashSet<string> into)
    {
        // A stop already done or skipped keeps its first resolution.
        if (done.Contains(stop.Id) || skipped.Contains(stop.Id)) return;
        into.Add(stop.Id);
        Progress();
        Raise();
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);

    private void Progress()
    {
        var route = Route;
        Snapped = null; OffRoute = false; Next = null; NextDistance = null; SpeedLimit = null;
        if (route is null) return;
        var (along, snapped, distance) = Fix is null ? (0, (LngLat?)null, 0.0) : Along(route, Fix.At);
        Snapped = snapped;
        Remaining = Math.Max(0, route.Length - along);
        OffRoute = distance > OffRouteMetres;
        // Off route, the first other route the driver has not kept away from and the fix lies on.
        Offer = null;
        for (int i = 0; OffRoute && Offer is null && i < Routes.Count; i++)
            if (i != RouteIndex && !kept.Contains(i) && Along(Routes[i], Fix!.At).Distance <= OffRouteMetres) Offer = i;
        var at = route.At;
        // The first maneuver at or past the position by cumulative metres: one at 1,200 m with the
        // fix at 950 m is 250 m ahead.
        Next = route.Maneuvers.Where(m => at[m.Point] >= along).OrderBy(m => m.Point).FirstOrDefault();
        NextDistance = Next is null ? null : at[Next.Point] - along;
        // The limit in force is the last one starting at or behind the position; before the first
        // there is none.
        SpeedLimit = route.Limits.Where(l => at[l.Point] <= along).OrderBy(l => l.Point).LastOrDefault()?.Kmh;
        // Ended only ever turns on: with stops once none is pending, without stops once a fix is
        // within 30 m of the last point.
        if (route.Stops.Count > 0) Ended |= Pending.Count == 0;
        else if (Fix is not null) Ended |= NavGeo.Distance(Fix.At, route.Points[route.Points.Count - 1]) <= EndMetres;
    }

    /// <summary>The position projected onto the route's nearest segment: metres along it, the point, and the distance off it.</summary>
    private static (double Along, LngLat? Snapped, double Distance) Along(NavRoute route, LngLat p)
    {
        var at = route.At;
        (double Along, LngLat? Snapped, double Distance) best = (0, route.Points.Count > 0 ? route.Points[0] : null, route.Points.Count > 0 ? NavGeo.Distance(p, route.Points[0]) : double.MaxValue);
        for (int i = 1; i < route.Points.Count; i++)
        {
            var (q, t, d) = NavGeo.Project(p, route.Points[i - 1], route.Points[i]);
            // Strict less keeps the earlier segment on ties; metres along interpolate it, so from
            // 100 m to 180 m at t = 0.25 gives 120 m.
            if (d < best.Distance) best = (at[i - 1] + t * (at[i] - at[i - 1]), q, d);
        }
        return best;
    }
}
