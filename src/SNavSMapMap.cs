/*
 * Adapts the navigation map interface onto an SMapView, where each call converts its arguments to
 * the view's types and forwards them. Layers and markers are keyed by string id. Removing a layer
 * first checks the view's layer list, and a marker is added or updated depending on whether the
 * view already holds that id. Script calls go through EvaluateAsync, so RunLocationAsync reads
 * false both when the engine throws and when the result is anything but "true".
 */
using System.Text.Json.Nodes;
using Dratarel.SMap;
using Dratarel.SMap.WinForms;

namespace Dratarel.SNav.WinForms;

// WinForms realisation of sMap's twins: JsonNode GeoJSON → SMapData (no serialisation round
// trip), the plain styles → SMapLineOptions/SMapPointOptions, and the location script → the
// engine's own execution, reading "false" when the engine fails.
public sealed class SNavSMapMap : ISNavMap
{
    public SMapView View { get; }
    public SNavSMapMap(SMapView view) => View = view ?? throw new ArgumentNullException(nameof(view));

    public void AddLines(string id, JsonObject featureCollection, SNavLineStyle style)
        => View.AddLines(id, SMapData.FromGeoJson(featureCollection), new SMapLineOptions { Color = style.Color, Width = style.Width, Opacity = style.Opacity, ZIndex = style.ZIndex });

    public void AddPoints(string id, JsonObject featureCollection, SNavPointStyle style)
        => View.AddPoints(id, SMapData.FromGeoJson(featureCollection), new SMapPointOptions
        {
            Color = style.Color,
            Radius = style.Radius,
            ZIndex = style.ZIndex,
            ColorValue = style.ColorProperty is null ? null : SMapFeatureValue<string>.FromProperty(style.ColorProperty, style.Color),
        });

    public void SetData(string id, JsonObject featureCollection) => View.SetData(id, SMapData.FromGeoJson(featureCollection));
    /// <summary>
    /// Checking Layers() first makes removing an unknown id do nothing instead of passing that id
    /// to the view.
    /// </summary>
    public void RemoveLayer(string id) { if (View.Layers().Contains(id)) View.RemoveLayer(id); }

    public void OnTap(string id, Action<JsonObject> tapped)
    {
        ArgumentNullException.ThrowIfNull(tapped);
        // The view's handler gets a second argument that is dropped here, so callers see only the
        // feature properties.
        View.OnTap(id, (properties, _) => tapped(properties));
    }

    public bool SetMarker(SNavMarker marker, Action<string>? tapped)
    {
        ArgumentNullException.ThrowIfNull(marker);
        // A label chip with its own tap; an existing marker of the same id is updated in place.
        var m = new SMapMarker(marker.Id, new SMapLatLng(marker.At.Lat, marker.At.Lng))
        {
            Label = new SMapMarkerLabel(marker.Text)
            {
                Color = marker.Color,
                Background = marker.Background,
                BorderColor = marker.BorderColor,
                FontSize = marker.FontSize,
                Bold = marker.Bold,
                CornerRadius = marker.CornerRadius,
                PaddingX = 8,
            },
            Anchor = SMapAnchor.Center,
            ZIndex = marker.ZIndex,
            OnTap = tapped is null ? null : t => tapped(t.Id),
        };
        // Looking the id up first picks UpdateMarker or AddMarker, so repeated SetMarker calls
        // with one id keep a single marker.
        if (View.Marker(marker.Id) is not null) View.UpdateMarker(m);
        else View.AddMarker(m);
        // Returns true whenever the view calls above return without throwing.
        return true;
    }

    public bool RemoveMarker(string id) => View.RemoveMarker(id);

    public Task<bool> SetMaxFpsAsync(int? fps) => View.SetMaxFpsAsync(fps);

    /// <summary>
    /// Only the exact text "true" counts. For example, "false" from a failed call or "1" from the
    /// script both give false.
    /// </summary>
    public async Task<bool> RunLocationAsync(string script) => await EvaluateAsync(script) == "true";

    public async Task<string> EvaluateAsync(string script)
    {
        // Only SMapException is turned into "false", and any other exception still reaches the
        // caller.
        try { return await View.CallJavaScriptAsync(script); }
        catch (SMapException) { return "false"; }
    }
}
