using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>The map the binding draws on: GeoJSON layers, taps, a marker, the frame cap and the engine's location mark.</summary>
public interface ISNavMap
{
    void AddLines(string id, JsonObject featureCollection, SNavLineStyle style);
    void AddPoints(string id, JsonObject featureCollection, SNavPointStyle style);
    void SetData(string id, JsonObject featureCollection);
    void RemoveLayer(string id);
    void OnTap(string id, Action<JsonObject> tapped);
    bool SetMarker(SNavMarker marker, Action<string>? tapped);
    bool RemoveMarker(string id);
    Task<bool> SetMaxFpsAsync(int? fps);
    /// <summary>True when the engine drew its own location mark.</summary>
    Task<bool> RunLocationAsync(string script);
}

/// <summary>The map's offline regions, by id.</summary>
public interface ISNavOfflineRegions
{
    Task<SNavCorridorEstimate> EstimateAsync(string id, IReadOnlyList<SNavBox> boxes, int maxZoom, CancellationToken cancel);
    Task DownloadAsync(string id, IReadOnlyList<SNavBox> boxes, int maxZoom, IProgress<double>? progress, CancellationToken cancel);
    Task<IReadOnlyList<string>> ListAsync();
    Task RemoveAsync(string id);
    Task<bool> UseAsync(string id);
    Task UseOnlineAsync();
    string? InUse { get; }
}

public sealed record SNavBox(double West, double South, double East, double North);
public sealed record SNavCorridorEstimate(long Bytes, bool Fits, bool Allowed);

public sealed record SNavLineStyle(string Color, double Width)
{
    public double Opacity { get; init; } = 1;
    public int ZIndex { get; init; }
}

public sealed record SNavPointStyle(string Color, double Radius)
{
    public int ZIndex { get; init; }
    /// <summary>A feature property that holds each point's colour.</summary>
    public string? ColorProperty { get; init; }
}

public sealed record SNavMarker(string Id, LngLat At, string Text)
{
    public string? Color { get; init; }
    public string? Background { get; init; }
    public string? BorderColor { get; init; }
    public double FontSize { get; init; } = 14;
    public bool Bold { get; init; }
    public double CornerRadius { get; init; }
    public int ZIndex { get; init; }
}
