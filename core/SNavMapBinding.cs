/*
 * Mirrors the controller onto an ISNavMap: attaching adds GeoJSON layers for the other routes, the
 * active route and the stops, caps the frame rate and then follows Changed. Layer data is rebuilt
 * only when the route index or the pending stop set changes, while the position is pushed on every
 * change, to a page script when it handles it and otherwise as a marker. Dispose removes what
 * attaching added.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>Draws the drive on the map: the other routes (tap one to choose it), the active route, the stops and the position.</summary>
public sealed class SNavMapBinding : IDisposable
{
    internal const string AlternativesLayer = "snav-alternatives", RouteLayer = "snav-route", StopsLayer = "snav-stops", PositionMarker = "snav-position";
    private const string Pending = "#f97316", Resolved = "#94a3b8";
    private readonly ISNavMap map;
    private readonly NavController c;
    private string drawn = "";
    private bool attached;

    public SNavMapBinding(ISNavMap map, NavController controller)
    {
        this.map = map ?? throw new ArgumentNullException(nameof(map));
        c = controller ?? throw new ArgumentNullException(nameof(controller));
    }

    public async Task AttachAsync()
    {
        // A repeated attach returns at once, so layers and the handler are added only once.
        if (attached) return;
        attached = true;
        drawn = Key();
        map.AddLines(AlternativesLayer, Alternatives(), new SNavLineStyle("#94a3b8", 6) { Opacity = 0.8, ZIndex = 1 });
        // Only alternative features carry an index property, so a tap chooses that route by its
        // position in Routes.
        map.OnTap(AlternativesLayer, p => { if (p["index"] is JsonNode i) c.Choose(i.GetValue<int>()); });
        map.AddLines(RouteLayer, Active(), new SNavLineStyle("#2563eb", 8) { ZIndex = 2 });
        map.AddPoints(StopsLayer, Stops(), new SNavPointStyle(Pending, 8) { ZIndex = 3, ColorProperty = "color" });
        await map.SetMaxFpsAsync(30);
        // Subscribes only after the layers are added, so every SetData follows its AddLines or
        // AddPoints.
        c.Changed += OnChanged;
        await ShowPositionAsync();
    }

    private async void OnChanged(object? sender, EventArgs e)
    {
        // Route 1 with stops a and b pending keys as "1:a,b"; completing a makes "1:b" and redraws
        // all three layers.
        if (Key() is var key && key != drawn)
        {
            drawn = key;
            map.SetData(AlternativesLayer, Alternatives());
            map.SetData(RouteLayer, Active());
            map.SetData(StopsLayer, Stops());
        }
        await ShowPositionAsync();
    }

    // The route and which stops are resolved: what the layers show.
    private string Key() => c.RouteIndex + ":" + string.Join(",", c.Pending.Select(s => s.Id));

    private async Task ShowPositionAsync()
    {
        if (c.Fix is not { } f) return;
        var at = f.At;
        // Invariant culture keeps decimal points in the numbers; an unknown heading goes as -1,
        // and the script yields true only when the page defines sNavLocation.
        string script = string.Format(CultureInfo.InvariantCulture,
            "window.sNavLocation ? (sNavLocation({0}, {1}, {2}), true) : false", at.Lng, at.Lat, c.Heading ?? -1);
        // Falls back to the marker only while attached, so a call finishing after Dispose does not
        // add it again.
        if (!await map.RunLocationAsync(script) && attached)
            map.SetMarker(new SNavMarker(PositionMarker, at, "▲") { Color = "#ffffff", Background = "#2563eb", Bold = true, CornerRadius = 12, ZIndex = 10 }, null);
    }

    private JsonObject Active() => Lines(c.Route is null ? [] : [(c.Route, null)]);

    private JsonObject Alternatives() =>
        Lines(c.Routes.Select((r, i) => (r, (int?)i)).Where(a => a.Item2 != c.RouteIndex).ToList());

    private static JsonObject Lines(IReadOnlyList<(NavRoute Route, int? Index)> routes) => Collection(routes.Select(r => Feature(
        new JsonObject { ["type"] = "LineString", ["coordinates"] = new JsonArray(r.Route.Points.Select(p => (JsonNode)Position(p)).ToArray()) },
        r.Index is int i ? new JsonObject { ["index"] = i } : new JsonObject())));

    private JsonObject Stops()
    {
        var pending = c.Pending.Select(s => s.Id).ToHashSet();
        // Each stop's colour travels in the "color" property the stops layer reads, Pending or
        // Resolved.
        return Collection((c.Route?.Stops ?? []).Select(s => Feature(
            new JsonObject { ["type"] = "Point", ["coordinates"] = Position(s.At) },
            new JsonObject { ["id"] = s.Id, ["name"] = s.Name, ["color"] = pending.Contains(s.Id) ? Pending : Resolved })));
    }

    private static JsonArray Position(LngLat p) => new(p.Lng, p.Lat);
    private static JsonObject Feature(JsonObject geometry, JsonObject properties) =>
        new() { ["type"] = "Feature", ["geometry"] = geometry, ["properties"] = properties };
    private static JsonObject Collection(IEnumerable<JsonObject> features) =>
        new() { ["type"] = "FeatureCollection", ["features"] = new JsonArray(features.Cast<JsonNode>().ToArray()) };

    public void Dispose()
    {
        if (!attached) return;
        attached = false;
        c.Changed -= OnChanged;
        map.RemoveLayer(AlternativesLayer);
        map.RemoveLayer(RouteLayer);
        map.RemoveLayer(StopsLayer);
        map.RemoveMarker(PositionMarker);
        // Clears the frame cap without awaiting it.
        _ = map.SetMaxFpsAsync(null);
    }
}
