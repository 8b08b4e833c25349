/*
 * Downloads an offline region covering the active route whenever the chosen route changes, then
 * removes older corridor regions, switches the map to the new one and sets the controller's
 * OfflineMap flag. A later route choice cancels the download in flight through the shared token
 * source.
 */
namespace Dratarel.SNav;

/// <summary>Keeps the map's offline region along the active route and switches the map to it.</summary>
public sealed class SNavOfflineCorridor : IDisposable
{
    internal const string Prefix = "snav-corridor-";
    private const int MaxZoom = 14, PointsPerBox = 8;
    private const double PadMetres = 1000;
    private readonly NavController c;
    private readonly ISNavOfflineRegions regions;
    private CancellationTokenSource? cancel;
    private int? route;
    private string? ours;

    public SNavOfflineCorridor(NavController controller, ISNavOfflineRegions regions)
    {
        c = controller ?? throw new ArgumentNullException(nameof(controller));
        this.regions = regions ?? throw new ArgumentNullException(nameof(regions));
    }

    public void Attach()
    {
        c.Changed += OnChanged;
        OnChanged(null, EventArgs.Empty);
    }

    private async void OnChanged(object? sender, EventArgs e)
    {
        // Runs once per route index; other changes pass through.
        if (c.Route is not { } r || route == c.RouteIndex) return;
        route = c.RouteIndex;
        cancel?.Cancel();
        var token = (cancel = new CancellationTokenSource()).Token;
        // A fresh id per attempt lets the old region stay in use until the new one is ready.
        string id = Prefix + Guid.NewGuid().ToString("N");
        var boxes = Boxes(r.Points);
        try
        {
            var estimate = await regions.EstimateAsync(id, boxes, MaxZoom, token);
            // Too large or not allowed: the map stays on its current region.
            if (!estimate.Allowed || !estimate.Fits) return;
            await regions.DownloadAsync(id, boxes, MaxZoom, null, token);
            foreach (var old in (await regions.ListAsync()).Where(o => o.StartsWith(Prefix, StringComparison.Ordinal) && o != id))
                await regions.RemoveAsync(old);
            // A route chosen during cleanup stops the switch.
            token.ThrowIfCancellationRequested();
            if (!await regions.UseAsync(id)) return;
            ours = id;
            c.OfflineMap = true;
        }
        catch (OperationCanceledException) { }
    }

    // A box around every few points, padded so the roads beside the route come along.
    private static List<SNavBox> Boxes(IReadOnlyList<LngLat> points)
    {
        var boxes = new List<SNavBox>();
        // Boxes of nine points overlap by one so the chain is unbroken: 17 points give boxes over
        // 0–8 and 8–16, and a single point still gets one box.
        for (int i = 0; i < points.Count - 1 || i == 0 && points.Count == 1; i += PointsPerBox)
        {
            var part = points.Skip(i).Take(PointsPerBox + 1).ToList();
            // 1,000 m is about 0.009° of latitude; longitude padding grows by 1/cos of the first
            // latitude, doubling at 60°.
            double lat = PadMetres / NavGeo.MetresPerDegree, lng = lat / Math.Cos(part[0].Lat * Math.PI / 180);
            boxes.Add(new SNavBox(part.Min(p => p.Lng) - lng, part.Min(p => p.Lat) - lat, part.Max(p => p.Lng) + lng, part.Max(p => p.Lat) + lat));
        }
        return boxes;
    }

    public void Dispose()
    {
        c.Changed -= OnChanged;
        cancel?.Cancel();
        // Goes back online only if the map still uses this corridor's region.
        if (ours is not null && regions.InUse == ours) _ = regions.UseOnlineAsync();
        c.OfflineMap = false;
    }
}
