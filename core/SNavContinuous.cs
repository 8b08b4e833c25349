/*
 * Tracks stops around the current fix on every controller change: a pending stop within 30 m joins
 * the arrival list, an awaiting one driven more than 100 m from while unresolved moves to the
 * leave prompt, and the first other pending stop within 500 m becomes the approach card. Resolving
 * a stop through the controller drops it from both lists on the next change. Each approach and
 * arrival is spoken once through the optional speaker.
 */
namespace Dratarel.SNav;

public sealed record SNavChoice(string Label, bool Done);
public sealed record SNavApproach(NavStop Stop, double Meters);
public sealed record SNavLeft(NavStop Stop);

/// <summary>The stops of a delivery drive: the approach card, the arrival sheet and the leave prompt.</summary>
public sealed class SNavContinuous : IDisposable
{
    private const double ArriveMetres = 30, StayMetres = 100, ApproachMetres = 500;
    private readonly NavController c;
    private readonly List<NavStop> awaiting = [], left = [];
    private readonly HashSet<string> said = [];

    public SNavContinuous(NavController controller, IReadOnlyList<SNavChoice>? choices, SNavSpeaker? speaker, SNavTexts? texts)
    {
        c = controller ?? throw new ArgumentNullException(nameof(controller));
        Texts = texts ?? new SNavTexts();
        // Without host choices, Done completes the stop and Skip skips it.
        Choices = choices ?? [new SNavChoice(Texts.Done, true), new SNavChoice(Texts.Skip, false)];
        Speaker = speaker;
        c.Changed += OnChanged;
    }

    public SNavTexts Texts { get; }
    public SNavSpeaker? Speaker { get; set; }
    public event EventHandler? Changed;
    public string StopLabel(NavStop stop) => stop.Name;

    public IReadOnlyList<NavStop> Awaiting => awaiting;
    public bool ShowArrival => awaiting.Count > 0;
    public string? ArrivalTitle => ShowArrival ? Texts.Arrived(StopLabel(awaiting[0])) : null;
    /// <summary>
    /// Iterates a copy because each resolution raises Changed, whose handler edits the list.
    /// </summary>
    public void CompletePlace() { foreach (var s in awaiting.ToList()) c.Complete(s); }
    public void SkipPlace() { foreach (var s in awaiting.ToList()) c.Skip(s); }

    public SNavLeft? Left => left.Count > 0 ? new SNavLeft(left[0]) : null;
    public bool ShowPrompt => left.Count > 0;
    public string? PromptText => ShowPrompt ? Texts.LeftPrompt(StopLabel(left[0])) : null;
    public IReadOnlyList<SNavChoice> Choices { get; }
    public void Choose(SNavChoice choice)
    {
        // Only the first left stop is answered; the rest are asked one at a time.
        if (Left is not { } l) return;
        if (choice.Done) c.Complete(l.Stop);
        else c.Skip(l.Stop);
    }

    public SNavApproach? Approach { get; private set; }
    public bool ShowApproach => Approach is not null;
    public string? ApproachTitle => Approach is { } a ? Texts.Approaching(StopLabel(a.Stop)) : null;
    public string? ApproachDetail => Approach is { } a
        ? Texts.Distance(a.Meters) + (a.Stop.OrderIds.Count > 0 ? " · " + Texts.Orders(a.Stop.OrderIds.Count) : "") : null;
    public bool ApproachCollapsed { get; private set; }
    public void ToggleApproach() { ApproachCollapsed = !ApproachCollapsed; Raise(); }

    private void OnChanged(object? sender, EventArgs e)
    {
        var pending = c.Pending;
        var ids = pending.Select(s => s.Id).ToHashSet();
        // Drops stops no longer pending, whether resolved here or elsewhere.
        awaiting.RemoveAll(s => !ids.Contains(s.Id));
        left.RemoveAll(s => !ids.Contains(s.Id));
        if (c.Fix?.At is { } at)
        {
            double From(NavStop s) => NavGeo.Distance(at, s.At);
            // Driven away from unresolved: asked about one at a time.
            foreach (var s in awaiting.Where(s => From(s) > StayMetres).ToList()) { awaiting.Remove(s); left.Add(s); }
            bool Awaits(NavStop s) => awaiting.Any(a => a.Id == s.Id);
            foreach (var s in pending.Where(s => From(s) <= ArriveMetres && !Awaits(s)))
            {
                // Coming back within 30 m of a stop that was left moves it back to arrival.
                left.RemoveAll(l => l.Id == s.Id);
                awaiting.Add(s);
            }
            // The approach is the first pending stop in route order that is neither awaiting nor
            // left, shown only within 500 m.
            var next = pending.FirstOrDefault(s => !Awaits(s) && !left.Any(l => l.Id == s.Id));
            var approach = next is not null && From(next) <= ApproachMetres ? new SNavApproach(next, From(next)) : null;
            // A new approached stop reopens a collapsed card; the same stop keeps the driver's
            // choice.
            if (approach?.Stop.Id != Approach?.Stop.Id) ApproachCollapsed = false;
            Approach = approach;
        }
        else Approach = null;
        // The said set keys by kind and stop id, so each stop's approach is spoken only once per
        // drive.
        if (ApproachTitle is { } a && said.Add("approach:" + Approach!.Stop.Id)) Speaker?.Say(a);
        // Once a place: every stop awaiting with it counts as told.
        if (ArrivalTitle is { } t && awaiting.Count(s => said.Add("arrival:" + s.Id)) > 0) Speaker?.Say(t);
        Raise();
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose() => c.Changed -= OnChanged;
}
