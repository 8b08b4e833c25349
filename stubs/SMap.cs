// Stand-in for the sMap map control's data and option types (Dratarel.SMap): a web map engine
// that can't be had here. Only the members that sNav calls, kept in memory.
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

public sealed class SMapException(string message) : Exception(message);

public sealed class SMapOptions
{
    public string? Language { get; init; }
}

public readonly record struct SMapLatLng(double Lat, double Lng);
public sealed record SMapBounds(double West, double South, double East, double North);

/// <summary>GeoJSON features as the stand-in draws them: each one's lng/lat positions and its properties.</summary>
public sealed class SMapData
{
    internal List<(IReadOnlyList<SMapLatLng> Points, bool Line, JsonObject Properties)> Features { get; } = [];

    public static SMapData FromGeoJson(JsonObject featureCollection)
    {
        var data = new SMapData();
        foreach (var f in featureCollection["features"]?.AsArray() ?? [])
        {
            var g = f!["geometry"]!;
            var c = g["coordinates"]!.AsArray();
            bool line = (string?)g["type"] == "LineString";
            var points = (line ? c.Select(p => p!.AsArray()) : [c]).Select(p => new SMapLatLng((double)p[1]!, (double)p[0]!)).ToList();
            data.Features.Add((points, line, f["properties"]?.AsObject() ?? []));
        }
        return data;
    }
}

/// <summary>A value read from each feature's property, with a fallback.</summary>
public sealed class SMapFeatureValue<T>
{
    private string property = "";
    private T fallback = default!;

    public static SMapFeatureValue<T> FromProperty(string property, T fallback) => new() { property = property, fallback = fallback };
    internal T For(JsonObject properties) => properties[property] is JsonNode n ? n.GetValue<T>() : fallback;
}

public sealed class SMapLineOptions
{
    public string Color { get; init; } = "#000000";
    public double Width { get; init; } = 1;
    public double Opacity { get; init; } = 1;
    public int ZIndex { get; init; }
}

public sealed class SMapPointOptions
{
    public string Color { get; init; } = "#000000";
    public double Radius { get; init; } = 5;
    public int ZIndex { get; init; }
    public SMapFeatureValue<string>? ColorValue { get; init; }
}

public enum SMapAnchor { Center }

public sealed class SMapMarkerLabel(string text)
{
    public string Text { get; } = text;
    public string? Color { get; init; }
    public string? Background { get; init; }
    public string? BorderColor { get; init; }
    public double FontSize { get; init; } = 12;
    public bool Bold { get; init; }
    public double CornerRadius { get; init; }
    public double PaddingX { get; init; }
}

public sealed class SMapMarker(string id, SMapLatLng at)
{
    public string Id { get; } = id;
    public SMapLatLng At { get; } = at;
    public SMapMarkerLabel? Label { get; init; }
    public SMapAnchor Anchor { get; init; }
    public int ZIndex { get; init; }
    public Action<SMapMarker>? OnTap { get; init; }
}

public sealed record SMapOfflineRegion(string Id, IEnumerable<SMapBounds> Bounds, int MinZoom, int MaxZoom, string Style, string? Language);
public sealed record SMapOfflineEstimate(long Bytes, bool Fits, bool Allowed);
public sealed record SMapOfflineProgress(double Fraction);

/// <summary>Offline regions kept in memory: sizes estimated from the tile count at a set size per tile, within a quota.</summary>
public sealed class SMapOfflineStore
{
    internal const long TileBytes = 20_000, QuotaBytes = 200_000_000;
    internal const int MaxTiles = 100_000;
    private readonly Dictionary<string, (SMapOfflineRegion Region, long Bytes)> regions = [];

    private static long Tiles(SMapOfflineRegion region)
    {
        long count = 0;
        for (int z = region.MinZoom; z <= region.MaxZoom; z++)
            foreach (var b in region.Bounds)
            {
                var (x0, y0) = Tile(b.West, b.North, z);
                var (x1, y1) = Tile(b.East, b.South, z);
                count += (x1 - x0 + 1L) * (y1 - y0 + 1L);
            }
        return count;
    }

    // The Web Mercator tile that holds a point at zoom z.
    private static (int X, int Y) Tile(double lng, double lat, int z)
    {
        int n = 1 << z;
        double r = lat * Math.PI / 180;
        int x = (int)((lng + 180) / 360 * n), y = (int)((1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2 * n);
        return (Math.Clamp(x, 0, n - 1), Math.Clamp(y, 0, n - 1));
    }

    public Task<SMapOfflineEstimate> EstimateAsync(SMapOfflineRegion region, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        long tiles = Tiles(region), bytes = tiles * TileBytes;
        long used = regions.Values.Sum(r => r.Bytes);
        return Task.FromResult(new SMapOfflineEstimate(bytes, used + bytes <= QuotaBytes, tiles <= MaxTiles));
    }

    public async Task DownloadAsync(SMapOfflineRegion region, IProgress<SMapOfflineProgress>? progress, CancellationToken cancel)
    {
        var e = await EstimateAsync(region, cancel);
        if (!e.Fits || !e.Allowed) throw new SMapException($"region {region.Id} is over the offline quota");
        for (int step = 1; step <= 4; step++)
        {
            await Task.Delay(10, cancel);
            progress?.Report(new SMapOfflineProgress(step / 4.0));
        }
        regions[region.Id] = (region, e.Bytes);
    }

    public Task<IReadOnlyList<SMapOfflineRegion>> ListAsync() => Task.FromResult<IReadOnlyList<SMapOfflineRegion>>(regions.Values.Select(r => r.Region).ToList());

    public Task RemoveAsync(string id)
    {
        regions.Remove(id);
        return Task.CompletedTask;
    }

    internal bool Has(string id) => regions.ContainsKey(id);
}
