// Stand-in for the sMap WinForms map control (Dratarel.SMap.WinForms.SMapView), whose real engine
// renders web maps. This one keeps layers, markers, taps, the frame cap and offline regions in
// memory, paints the lines, points and marker chips fitted to the control, and runs no script.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Dratarel.SMap.WinForms;

public class SMapView : Control
{
    private sealed class Layer(SMapData data, bool lines, string color, double width, double opacity, int z, SMapFeatureValue<string>? colorValue)
    {
        public SMapData Data = data;
        public readonly bool Lines = lines;
        public readonly string Color = color;
        public readonly double Width = width, Opacity = opacity;
        public readonly int Z = z;
        public readonly SMapFeatureValue<string>? ColorValue = colorValue;
        public Action<JsonObject, SMapLatLng>? Tap;
    }

    private readonly Dictionary<string, Layer> layers = [];
    private readonly Dictionary<string, SMapMarker> markers = [];
    private int? maxFps;
    private Func<SMapLatLng, PointF>? project;

    public SMapView(SMapOptions options)
    {
        Options = options ?? throw new ArgumentNullException(nameof(options));
        DoubleBuffered = true;
        BackColor = System.Drawing.Color.FromArgb(236, 239, 233);
    }

    public SMapOptions Options { get; }
    public string MapStyleName => "streets";
    public SMapOfflineStore Offline { get; } = new();
    public string? OfflineRegionInUse { get; private set; }

    public Task ReadyAsync() => Task.CompletedTask;
    public Task<string> CallJavaScriptAsync(string script) => throw new SMapException("the stand-in map runs no script");

    public void AddLines(string id, SMapData data, SMapLineOptions o) => Add(id, new Layer(data, true, o.Color, o.Width, o.Opacity, o.ZIndex, null));
    public void AddPoints(string id, SMapData data, SMapPointOptions o) => Add(id, new Layer(data, false, o.Color, o.Radius, 1, o.ZIndex, o.ColorValue));
    private void Add(string id, Layer layer)
    {
        if (layers.ContainsKey(id)) throw new SMapException($"layer {id} exists");
        layers[id] = layer;
        Invalidate();
    }

    public void SetData(string id, SMapData data) { Get(id).Data = data; Invalidate(); }
    public IReadOnlyList<string> Layers() => layers.Keys.ToList();
    public void RemoveLayer(string id) { if (!layers.Remove(id)) throw new SMapException($"no layer {id}"); Invalidate(); }
    public void OnTap(string id, Action<JsonObject, SMapLatLng> tapped) => Get(id).Tap = tapped;
    private Layer Get(string id) => layers.TryGetValue(id, out var l) ? l : throw new SMapException($"no layer {id}");

    public SMapMarker? Marker(string id) => markers.TryGetValue(id, out var m) ? m : null;
    public void AddMarker(SMapMarker m) { markers.Add(m.Id, m); Invalidate(); }
    public void UpdateMarker(SMapMarker m) { if (!markers.ContainsKey(m.Id)) throw new SMapException($"no marker {m.Id}"); markers[m.Id] = m; Invalidate(); }
    public bool RemoveMarker(string id) { Invalidate(); return markers.Remove(id); }

    public Task<bool> SetMaxFpsAsync(int? fps) { maxFps = fps is null or > 0 ? fps : throw new SMapException("fps must be positive"); return Task.FromResult(true); }

    public Task<bool> UseOfflineRegionAsync(string id)
    {
        if (!Offline.Has(id)) return Task.FromResult(false);
        OfflineRegionInUse = id;
        return Task.FromResult(true);
    }

    public Task UseOnlineAsync() { OfflineRegionInUse = null; return Task.CompletedTask; }

    private static Color ColorOf(string html, double opacity = 1) => System.Drawing.Color.FromArgb((int)(255 * opacity), ColorTranslator.FromHtml(html));

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var all = layers.Values.SelectMany(l => l.Data.Features.SelectMany(f => f.Points)).Concat(markers.Values.Select(m => m.At)).ToList();
        if (all.Count == 0) return;
        // Fits everything in the control, with a margin, on a flat lng/lat grid.
        double w = all.Min(p => p.Lng), s = all.Min(p => p.Lat), east = all.Max(p => p.Lng), n = all.Max(p => p.Lat);
        double k = Math.Cos(all[0].Lat * Math.PI / 180), scale = Math.Min((Width - 60) / Math.Max((east - w) * k, 1e-6), (Height - 60) / Math.Max(n - s, 1e-6));
        project = p => new PointF((float)(Width / 2 + ((p.Lng - (w + east) / 2) * k) * scale), (float)(Height / 2 - (p.Lat - (s + n) / 2) * scale));
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (var l in layers.Values.OrderBy(l => l.Z))
            foreach (var (points, line, props) in l.Data.Features)
            {
                var xy = points.Select(project).ToArray();
                if (line && xy.Length > 1)
                {
                    using var pen = new Pen(ColorOf(l.Color, l.Opacity), (float)l.Width) { LineJoin = LineJoin.Round };
                    g.DrawLines(pen, xy);
                }
                else if (!line)
                {
                    using var b = new SolidBrush(ColorOf(l.ColorValue?.For(props) ?? l.Color));
                    float r = (float)l.Width;
                    g.FillEllipse(b, xy[0].X - r, xy[0].Y - r, 2 * r, 2 * r);
                }
            }
        foreach (var m in markers.Values.OrderBy(m => m.ZIndex))
        {
            if (m.Label is not { } label) continue;
            var rect = Chip(g, m, label);
            using var back = new SolidBrush(ColorOf(label.Background ?? "#ffffff"));
            using var text = new SolidBrush(ColorOf(label.Color ?? "#000000"));
            using var font = new Font(Font.FontFamily, (float)label.FontSize, label.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            g.FillRectangle(back, rect);
            g.DrawString(label.Text, font, text, rect.X + (float)label.PaddingX, rect.Y + 2);
        }
    }

    private RectangleF Chip(Graphics g, SMapMarker m, SMapMarkerLabel label)
    {
        using var font = new Font(Font.FontFamily, (float)label.FontSize, GraphicsUnit.Pixel);
        var size = g.MeasureString(label.Text, font) + new SizeF(2 * (float)label.PaddingX, 4);
        var at = project!(m.At);
        return new RectangleF(at.X - size.Width / 2, at.Y - size.Height / 2, size.Width, size.Height);
    }

    // A click on a marker chip, or on a line or point of a layer with a tap (topmost first), calls its tap.
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (project is null) return;
        using (var g = CreateGraphics())
            foreach (var m in markers.Values.OrderByDescending(m => m.ZIndex))
                if (m.OnTap is not null && m.Label is { } label && Chip(g, m, label).Contains(e.Location)) { m.OnTap(m); return; }
        foreach (var l in layers.Values.Where(l => l.Tap is not null).OrderByDescending(l => l.Z))
            foreach (var (points, line, props) in l.Data.Features)
            {
                var xy = points.Select(project).ToArray();
                double d = line ? Enumerable.Range(1, Math.Max(0, xy.Length - 1)).Min(i => (double?)Segment(e.Location, xy[i - 1], xy[i])) ?? double.MaxValue : Segment(e.Location, xy[0], xy[0]);
                if (d > l.Width / (line ? 2 : 1) + 4) continue;
                l.Tap!(props, points[0]);
                return;
            }
    }

    private static double Segment(PointF p, PointF a, PointF b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
        double t = len2 == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        double x = a.X + t * dx - p.X, y = a.Y + t * dy - p.Y;
        return Math.Sqrt(x * x + y * y);
    }
}
