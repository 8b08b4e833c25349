/*
 * Drives a whole SNavView end to end. GEOLOCATOR_TRACK and SENSORS_TRACK point at CSV files
 * written to the temp folder before the view is built, so positions and motion come from those
 * rows. The test pumps messages with Ui.Until until each expected panel shows, reads visible text
 * through Shown, and presses the view's own buttons through Press.
 */
using System.Globalization;
using System.Windows.Forms;
using Dratarel.SMap;
using Dratarel.SNav.WinForms;

namespace Dratarel.SNav.Tests;

public class ViewTests
{
    private static string Track(string name, IEnumerable<string> rows)
    {
        // A fixed file name in the temp folder, overwritten on each run.
        string path = Path.Combine(Path.GetTempPath(), name);
        File.WriteAllLines(path, rows);
        return path;
    }

    // Rows of one position; only the first carries a heading, so between them the motion turns it.
    private static IEnumerable<string> Stay(double east, double north, int rows) => Enumerable.Range(0, rows)
        .Select(i => string.Format(CultureInfo.InvariantCulture, "{0},{1},8,{2}", At(east, north).Lng, At(east, north).Lat, i == 0 ? "0" : ""));

    /// <summary>
    /// Lists the text of each visible control depth first, each before its descendants; a hidden
    /// control hides its whole subtree.
    /// </summary>
    private static string[] Shown(Control c) => c.Controls.Cast<Control>().Where(x => x.Visible).SelectMany(x => Shown(x).Prepend(x.Text)).ToArray();

    /// <summary>
    /// Looks only at children and grandchildren, takes the first Button with exactly that text, and
    /// throws if there is none.
    /// </summary>
    private static void Press(Control within, string text) =>
        ((Button)within.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).First(c => c is Button && c.Text == text)).PerformClick();

    [Fact]
    public void ViewDrivesTheTrackThroughItsStopsToTheEnd() => Ui.Run(() =>
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var depot = new NavStop("s3", At(1000, 1000), "Depot");
        // Each row is lng,lat,8,heading, and the row counts set how long each position is held:
        // near the turn, approaching, at both flats, at the depot, then 200 m past it.
        Environment.SetEnvironmentVariable("GEOLOCATOR_TRACK", Track("snav-drive.csv",
            Stay(0, 650, 15).Concat(Stay(100, 1000, 15)).Concat(Stay(500, 1000, 40)).Concat(Stay(1000, 1000, 10)).Concat(Stay(1000, 1200, 60))));
        // The same sensor row is repeated, so the heading turns between fixes, and the test waits
        // for it to pass 3°.
        Environment.SetEnvironmentVariable("SENSORS_TRACK", Track("snav-sensors.csv", Enumerable.Repeat("0,0,-10,0,0,-1", 200)));
        var c = new NavController(Main(Flat1, Flat2, depot), Alternative());
        using var form = new Form { Width = 800, Height = 900 };
        int exits = 0;
        var view = new SNavView(c, new SNavGeolocatorSource { ReportIntervalMs = 100 }, new SMapOptions()) { Dock = DockStyle.Fill, OnExit = () => exits++, OfflineCorridor = true };
        form.Controls.Add(view);
        form.Show();

        // The first position, (0, 650), shows 350 m to the turn.
        Ui.Until(() => Shown(view).Contains("350 m"));
        Assert.Contains("Turn right onto Ring Road", Shown(view));
        Assert.Equal(2, view.LaneStrip.Controls.Count);
        Assert.Equal((true, 50), (view.LimitBadge.Visible, view.LimitBadge.Badge));
        Assert.Contains(view.Guidance.EtaText, Shown(view.BottomCard));
        Assert.Equal(["3 min · 2.0 km"], Shown(view.AlternativeButtons));
        Ui.Until(() => view.OfflineTag.Visible);
        Ui.Until(() => c.Heading > 3);
        var voice = new List<bool>();
        view.VoiceChanged += (_, on) => voice.Add(on);
        view.VoiceToggle.PerformClick();
        Assert.Equal((false, "Unmute"), (view.Voice, view.VoiceToggle.Text));
        view.VoiceToggle.PerformClick();
        // Toggling twice reports off and then on.
        Assert.Equal([false, true], voice);
        Assert.Same(view.Speaker, view.Continuous.Speaker);

        Ui.Until(() => view.ApproachCard.Visible);
        Assert.Contains("Approaching Flat 1", Shown(view.ApproachCard));
        Ui.Until(() => view.ArrivalPanel!.Visible);
        // The arrival lists both stops at the place and their 2 + 1 orders, and Done completes
        // both of them.
        Assert.Contains("Flat 1, Flat 2 · 3 orders", Shown(view.ArrivalBody));
        Press(view.ArrivalBody, "Done");
        Assert.Equal(2, c.Done);

        Ui.Until(() => view.PromptPanel.Visible);
        // The depot was left unresolved when the track moved north, and skipping it ends the run
        // with 2 done and 1 skipped.
        Press(view.PromptChoices, "Skip");
        Ui.Until(() => view.RunEndedPanel!.Visible);
        Assert.Contains("Drive ended: 2 done, 1 skipped", Shown(view.RunEndedPanel!));
        // The close button is hidden while the run-ended panel is up.
        Assert.False(view.CloseButton.Visible);
        Press(view.RunEndedPanel!, "Exit");
        Assert.Equal(1, exits);

        // Turning the corridor off releases the region and clears the controller's offline flag.
        view.OfflineCorridor = false;
        Assert.Null(view.Map.OfflineRegionInUse);
        Assert.False(c.OfflineMap);
    });
}
