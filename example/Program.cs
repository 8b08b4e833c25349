/*
 * Builds a sample drive and shows it in a navigation view that fills a window. The drive has three
 * stops, a main route with turns, lane arrows and speed limits, and an alternative route that
 * shares those stops. The window stays open until the view asks to exit.
 */
using Dratarel.SMap;
using Dratarel.SNav;
using Dratarel.SNav.WinForms;

// The host's part: the drive's routes, a location source, the map's options and a window for the view.
internal static class Program
{
    // Metres east and north of the start.
    private static LngLat At(double east, double north) => new(13.4 + east / 67_770, 52.5 + north / 111_320);

    [STAThread]
    private static void Main()
    {
        // A1 and A2 share one position, as two flats at the same address, and A1 carries two order
        // ids.
        NavStop[] stops =
        [
            new("A1", At(500, 1000), "12 Ring Road, flat 1") { OrderIds = ["A-1041", "A-1042"] },
            new("A2", At(500, 1000), "12 Ring Road, flat 2") { OrderIds = ["A-1043"] },
            new("B1", At(1000, 1800), "Harbour Kiosk"),
        ];
        // The first numbers of the maneuvers and limits line up with indices into the point list.
        // Index 2 is At(0, 1000), where the route turns from north to east, hence a right turn.
        // Index 4 is At(1000, 1000), where it turns north again.
        var main = new NavRoute([At(0, 0), At(0, 500), At(0, 1000), At(500, 1000), At(1000, 1000), At(1000, 1500), At(1000, 2000)], 420)
        {
            Maneuvers =
            [
                new(2, "Turn right onto Ring Road") { Lanes = [new(NavLaneArrow.Left, false), new(NavLaneArrow.Straight, false), new(NavLaneArrow.Right, true)] },
                new(4, "Turn left at exit 12") { Exit = "12" },
                new(5, "Continue on Harbour Road") { Toward = "Harbour, Ferry terminal" },
            ],
            Limits = [new(0, 50), new(2, 30), new(4, 50)],
            Stops = stops,
        };
        // Leaves the main route after 500 m and rejoins it at exit 12.
        var alternative = new NavRoute([At(0, 0), At(0, 500), At(1000, 500), At(1000, 1000), At(1000, 2000)], 330) { Stops = stops };

        Application.EnableVisualStyles();
        // The form owns the view, so disposing the form at the end of Main disposes the view along
        // with it.
        using var form = new Form { Text = "sNav", Width = 480, Height = 860 };
        // The controller gets both routes, main first, and the location source is asked for a
        // report every 500 ms.
        var view = new SNavView(new NavController(main, alternative), new SNavGeolocatorSource { ReportIntervalMs = 500 }, new SMapOptions { Language = "en" })
        {
            // OnExit closes the window, which ends Application.Run and with it Main.
            Dock = DockStyle.Fill,
            OnExit = form.Close,
            OfflineCorridor = true,
        };
        form.Controls.Add(view);
        Application.Run(form);
    }
}
