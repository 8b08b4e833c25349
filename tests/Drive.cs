global using Xunit;
global using static Dratarel.SNav.Tests.Drive;
using System.Globalization;

// Console output and the WinForms tests are shared by all: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dratarel.SNav.Tests;

/// <summary>A small drive, in metres east and north of an origin.</summary>
internal static class Drive
{
    public static LngLat At(double east, double north) => new(13.4 + east / (111_320 * Math.Cos(52.5 * Math.PI / 180)), 52.5 + north / 111_320);
    public static NavFix Fix(double east, double north, double? speed = 10, double? heading = 0, long ms = 1_000) => new(At(east, north), ms, speed, heading, 5);

    public static readonly NavStop Flat1 = new("s1", At(500, 1000), "Flat 1") { OrderIds = ["a", "b"] };
    public static readonly NavStop Flat2 = new("s2", At(500, 1000), "Flat 2") { OrderIds = ["c"] };

    /// <summary>North 1 km, a right turn, east 1 km; limits 50 then 30 after the turn.</summary>
    public static NavRoute Main(params NavStop[] stops) => new([At(0, 0), At(0, 500), At(0, 1000), At(500, 1000), At(1000, 1000)], 200)
    {
        Maneuvers = [new NavManeuver(2, "Turn right onto Ring Road") { Exit = "3", Toward = "Centre", Lanes = [new(NavLaneArrow.Straight, false), new(NavLaneArrow.Right, true)] }],
        Limits = [new NavLimit(0, 50), new NavLimit(2, 30)],
        Stops = stops,
    };

    /// <summary>East 1 km, then north to the main route's end.</summary>
    public static NavRoute Alternative(params NavStop[] stops) => new([At(0, 0), At(1000, 0), At(1000, 1000)], 150) { Stops = stops };

    public static void InCulture(string name, Action a)
    {
        var was = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(name);
        try { a(); } finally { CultureInfo.CurrentUICulture = was; }
    }
}

/// <summary>What the stand-in voices say (their "speech: " lines) while it stands.</summary>
internal sealed class Said : IDisposable
{
    private readonly TextWriter was = Console.Out;
    private readonly StringWriter into = new();

    public Said() => Console.SetOut(TextWriter.Synchronized(into));
    public string[] Lines => into.ToString().Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
    public void Dispose() => Console.SetOut(was);
}

internal static class Ui
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = [];

    static Ui() => new Thread(() => { foreach (var a in Work.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();

    /// <summary>Runs WinForms work on one thread, as an app has: Mono's synchronization context posts
    /// to the thread that first made a control.</summary>
    public static void Run(Action a)
    {
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { a(); } catch (Exception e) { error = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e); }
            done.Set();
        });
        done.Wait();
        error?.Throw();
    }

    /// <summary>Pumps the window messages until the condition holds, for at most 10 s.</summary>
    public static void Until(Func<bool> done, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < end; Thread.Sleep(15)) System.Windows.Forms.Application.DoEvents();
        Assert.True(done(), "line " + line);
    }

    public static void Click(Dratarel.SMap.WinForms.SMapView map, int x, int y) =>
        typeof(System.Windows.Forms.Control).GetMethod("OnMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(map, [new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, x, y, 0)]);
}
