/*
 * Turns the controller's state into banner, offer bar, alternatives and trip card texts, all
 * computed on read through SNavTexts. Choices go back to the controller, and each controller
 * change raises this class's Changed and then Chime when the speed first goes above the limit.
 */
namespace Dratarel.SNav;

/// <summary>What the banner, the offer bar, the alternatives and the card show, read from the controller.</summary>
public sealed class SNavGuidance : IDisposable
{
    private readonly NavController c;
    private bool over;

    public SNavGuidance(NavController controller, SNavTexts? texts = null)
    {
        c = controller ?? throw new ArgumentNullException(nameof(controller));
        Texts = texts ?? new SNavTexts();
        c.Changed += OnChanged;
    }

    public SNavTexts Texts { get; }
    public event EventHandler? Changed;
    /// <summary>The speed went over the posted limit; raised once each time over.</summary>
    public event EventHandler? Chime;

    /// <summary>
    /// Maneuver details show only on route with a maneuver ahead; off route the banner shows the
    /// off-route text alone.
    /// </summary>
    private bool Ahead => !c.OffRoute && c.Next is not null;
    public bool ShowBanner => c.Route is not null && !c.Ended && (c.OffRoute || c.Next is not null);
    public string Banner => c.OffRoute ? Texts.OffRoute : c.Next?.Text ?? "";
    public string? BannerDistance => Ahead ? Texts.Distance(c.NextDistance ?? 0) : null;
    public string? ExitNumber => Ahead ? c.Next!.Exit : null;
    public string? Toward => Ahead ? c.Next!.Toward : null;
    public IReadOnlyList<NavLane>? Lanes => Ahead ? c.Next!.Lanes : null;
    /// <summary>Off route: the way back to the route, relative to the heading.</summary>
    public double? ReturnArrowDeg => c.OffRoute && c.Fix is { } f && c.Snapped is { } s
        ? (NavGeo.Bearing(f.At, s) - (c.Heading ?? 0) + 720) % 360 : null;
    public string? OfflineText => c.OfflineMap ? Texts.Offline : null;
    public int? SpeedLimit => c.SpeedLimit;

    /// <summary>
    /// Wraps the offered index with that route so labels can read its time and length.
    /// </summary>
    public NavAlternative? Offer => c.Offer is int i ? new NavAlternative(i, c.Routes[i]) : null;
    public string? OfferText => Offer is { } a ? Texts.Offer(AlternativeLabel(a)) : null;
    public void Take() => c.Take();
    public void Keep() => c.Keep();

    public IReadOnlyList<NavAlternative> Alternatives =>
        c.Routes.Select((r, i) => new NavAlternative(i, r)).Where(a => a.Index != c.RouteIndex).ToList();
    public string AlternativeLabel(NavAlternative a) => Texts.Trip(a.Route.Seconds, a.Route.Length);
    public void Choose(NavAlternative a) => c.Choose(a.Index);

    public bool ShowCard => c.Route is not null;
    public bool FreeDrive => c.Route is null;
    /// <summary>
    /// The factor 3.6 gives km/h from metres per second; with no speed the text gets null.
    /// </summary>
    public string? FreeDriveText => FreeDrive ? Texts.FreeDrive(c.Fix?.Speed * 3.6) : null;
    /// <summary>
    /// Arrival is the controller clock plus the remaining seconds, shown in local time.
    /// </summary>
    public string? EtaText => ShowCard ? Texts.Eta(DateTimeOffset.FromUnixTimeMilliseconds(c.NowMs + (long)(c.RemainingSeconds * 1000)).LocalDateTime) : null;
    public string? LeftText => ShowCard ? Texts.Trip(c.RemainingSeconds, c.Remaining) : null;
    public string? StopText => c.Pending.FirstOrDefault() is { } s ? Texts.NextStop(s.Name) : null;
    /// <summary>
    /// Empty text when no stop is pending.
    /// </summary>
    public string StopsLeftText => c.Pending.Count is var n && n > 0 ? Texts.StopsLeft(n) : "";

    private void OnChanged(object? sender, EventArgs e)
    {
        // A missing speed or limit counts as not over, since the lifted comparison with null is
        // false.
        bool now = c.SpeedLimit is int limit && c.Fix?.Speed * 3.6 > limit;
        // Edge triggered: the chime fires only going from under to over, after listeners have seen
        // the new state.
        bool chime = now && !over;
        over = now;
        Changed?.Invoke(this, EventArgs.Empty);
        if (chime) Chime?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => c.Changed -= OnChanged;
}
