using Dratarel.SMap;
using Dratarel.SMap.WinForms;

namespace Dratarel.SNav.WinForms;

// The offline layer over sMap regions: a corridor is the union of sMap's bbox regions.
// The view's style and language travel with each corridor, so a corridor downloads exactly
// what the view renders.
public sealed class SNavSMapOffline : ISNavOfflineRegions
{
    public SMapView View { get; }
    public SNavSMapOffline(SMapView view) => View = view ?? throw new ArgumentNullException(nameof(view));

    /// <summary>
    /// Minimum zoom is always 0, and each box becomes one bounds of the region. Style and language
    /// are read when the region is built, so an estimate and a download made after the view changed
    /// can describe different tiles.
    /// </summary>
    private SMapOfflineRegion Region(string id, IReadOnlyList<SNavBox> boxes, int maxZoom) =>
        new(id, boxes.Select(b => new SMapBounds(b.West, b.South, b.East, b.North)), 0, maxZoom, View.MapStyleName, View.Options.Language);

    public async Task<SNavCorridorEstimate> EstimateAsync(string id, IReadOnlyList<SNavBox> boxes, int maxZoom, CancellationToken cancel)
    {
        var e = await View.Offline.EstimateAsync(Region(id, boxes, maxZoom), cancel);
        return new SNavCorridorEstimate(e.Bytes, e.Fits, e.Allowed);
    }

    /// <summary>
    /// Only the completed fraction is forwarded. Progress&lt;T&gt; reports on the context current
    /// when this call runs.
    /// </summary>
    public Task DownloadAsync(string id, IReadOnlyList<SNavBox> boxes, int maxZoom, IProgress<double>? progress, CancellationToken cancel) =>
        View.Offline.DownloadAsync(Region(id, boxes, maxZoom), progress is null ? null : new Progress<SMapOfflineProgress>(p => progress.Report(p.Fraction)), cancel);

    /// <summary>
    /// Callers get region ids only.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListAsync() => (await View.Offline.ListAsync()).Select(r => r.Id).ToList();
    public Task RemoveAsync(string id) => View.Offline.RemoveAsync(id);
    public Task<bool> UseAsync(string id) => View.UseOfflineRegionAsync(id);
    public Task UseOnlineAsync() => View.UseOnlineAsync();
    public string? InUse => View.OfflineRegionInUse;
}
