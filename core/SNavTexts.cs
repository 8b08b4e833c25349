/*
 * Holds the labels and phrases the navigation view shows: fixed words as init properties and
 * formatted phrases as virtual methods, so a host translates by setting properties or by
 * overriding methods in a subclass. Distances, times and speeds are formatted with the invariant
 * culture, so their output doesn't change with the machine's regional settings.
 */
using System.Globalization;

namespace Dratarel.SNav;

/// <summary>Every user-visible string, English by default; a host replaces them with init values or overrides.</summary>
public class SNavTexts
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public string Take { get; init; } = "Take";
    public string Keep { get; init; } = "Keep";
    public string Expand { get; init; } = "Show";
    public string Collapse { get; init; } = "Hide";
    public string Done { get; init; } = "Done";
    public string Skip { get; init; } = "Skip";
    public string OffRoute { get; init; } = "Off route";
    public string Offline { get; init; } = "Offline";
    public string Exit { get; init; } = "Exit";
    public string Mute { get; init; } = "Mute";
    public string Unmute { get; init; } = "Unmute";

    public virtual string Orders(int count) => count == 1 ? "1 order" : $"{count} orders";
    /// <summary>
    /// Below 1000 m it gives whole metres, and from there kilometres with one decimal: 850.4 gives
    /// "850 m" and 1234 gives "1.2 km". The switch is made before rounding, so 999.6 reads "1000
    /// m".
    /// </summary>
    public virtual string Distance(double m) => m < 1000 ? string.Format(Inv, "{0:0} m", m) : string.Format(Inv, "{0:0.0} km", m / 1000);
    /// <summary>
    /// Minutes round up, so a trip of 61 s and 3200 m reads "2 min · 3.2 km", and a zero-second
    /// trip reads "0 min".
    /// </summary>
    public virtual string Trip(double s, double m) => string.Format(Inv, "{0:0} min · {1}", Math.Ceiling(s / 60), Distance(m));
    /// <summary>
    /// Formats the time exactly as given, in 24-hour form, so the caller must already have
    /// converted it to local time.
    /// </summary>
    public virtual string Eta(DateTime local) => local.ToString("HH:mm", Inv);
    public virtual string NextStop(string name) => $"Next: {name}";
    public virtual string StopsLeft(int count) => count == 1 ? "1 stop left" : $"{count} stops left";
    /// <summary>
    /// With no speed it gives the label for driving without a route; with a speed, that speed
    /// rounded to whole km/h, so 47.6 gives "48 km/h".
    /// </summary>
    public virtual string FreeDrive(double? kmh) => kmh is double v ? string.Format(Inv, "{0:0} km/h", v) : "Free drive";
    public virtual string Offer(string trip) => $"You are on another route: {trip}";
    public virtual string SpeedLimit(int kmh) => $"Speed limit {kmh} km/h";
    public virtual string Approaching(string stop) => $"Approaching {stop}";
    public virtual string Arrived(string stop) => $"Arrived at {stop}";
    public virtual string LeftPrompt(string stop) => $"You left {stop}. Delivered?";
    /// <summary>
    /// A run with nothing done and nothing skipped, such as one without stops, gets the plain
    /// arrival line instead of the counts.
    /// </summary>
    public virtual string RunEnded(SNavRunEnded run) =>
        run.Done + run.Skipped == 0 ? "You have arrived" : $"Drive ended: {run.Done} done, {run.Skipped} skipped";
}
