using System.Runtime.Versioning;
using Windows.Devices.Geolocation;
using Windows.Foundation;

namespace Dratarel.SNav.WinForms;

/// <summary>
/// The host's location, as a navigation fix stream: Windows.Devices.Geolocation.Geolocator.
/// Fixes and status changes are posted to the synchronization context that started it.
/// </summary>
#pragma warning disable CA1422
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class SNavGeolocatorSource : INavPositionSource, IDisposable
{
    private Geolocator? locator;
    private SynchronizationContext? context;

    public uint ReportIntervalMs { get; init; } = 1000;

    public event EventHandler<NavFix>? Fix;
    public event EventHandler<PositionStatus>? StatusChanged;

    public void Start()
    {
        // A second Start is a no-op and keeps the first call's context and report interval.
        if (locator is not null) return;
        // When Start runs with no synchronization context, Post invokes handlers directly on the
        // Geolocator's event thread.
        context = SynchronizationContext.Current;
        // High accuracy — heading/speed are the quality that matters downstream; movement
        // threshold 0 so slow creeping in traffic still reports.
        locator = new Geolocator { DesiredAccuracy = PositionAccuracy.High, ReportInterval = ReportIntervalMs, MovementThreshold = 0 };
        locator.PositionChanged += OnPosition;
        locator.StatusChanged += OnStatus;
    }

    public void Stop()
    {
        if (locator is null) return;
        locator.PositionChanged -= OnPosition;
        locator.StatusChanged -= OnStatus;
        // The dropped locator is not reused. A later Start builds a new one and captures the
        // context again.
        locator = null;
    }

    private void OnPosition(Geolocator sender, PositionChangedEventArgs args)
    {
        var c = args.Position.Coordinate;
        var p = c.Point.Position;
        // A negative or non-finite speed or heading becomes null, so consumers see "unknown"
        // rather than a sentinel value.
        double? speed = c.Speed is double s && s >= 0 && !double.IsInfinity(s) ? s : null;
        double? heading = c.Heading is double h && h >= 0 && !double.IsInfinity(h) ? h : null;
        var fix = new NavFix(new LngLat(p.Longitude, p.Latitude), c.Timestamp.ToUnixTimeMilliseconds(), speed, heading, c.Accuracy);
        Post(() => Fix?.Invoke(this, fix));
    }

    private void OnStatus(Geolocator sender, StatusChangedEventArgs args) => Post(() => StatusChanged?.Invoke(this, args.Status));

    private void Post(Action a)
    {
        if (context is null) { a(); return; }
        context.Post(_ => a(), null);
    }

    public void Dispose() => Stop();
}
