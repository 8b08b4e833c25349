/*
 * Runs the WinForms map tests on the shared UI thread through Ui.Run. The first binds a controller
 * to an SMapView and checks the drawn layers, the position marker, tap-to-choose between routes,
 * and removal on Dispose. The second attaches an offline corridor that downloads a region for the
 * current route, replaces it when the route changes, drops it on Dispose, and downloads nothing
 * for a very long route.
 */
using System.Drawing;
using Dratarel.SMap;
using Dratarel.SMap.WinForms;
using Dratarel.SNav.WinForms;

namespace Dratarel.SNav.Tests;

public class MapTests
{
    [Fact]
    public void BindingDrawsTheDriveAndATapOnAnotherRouteChoosesIt() => Ui.Run(() =>
    {
        using var map = new SMapView(new SMapOptions()) { Size = new Size(400, 400) };
        var c = new NavController(Main(Flat1), Alternative(Flat1));
        var binding = new SNavMapBinding(new SNavSMapMap(map), c);
        binding.AttachAsync().Wait();
        c.Update(Fix(0, 100));
        Assert.Equal(["snav-alternatives", "snav-route", "snav-stops"], map.Layers());
        Assert.NotNull(map.Marker("snav-position"));
        map.DrawToBitmap(new Bitmap(400, 400), new Rectangle(0, 0, 400, 400));
        // The drive spans 1 km each way, fitted into 340 px about the centre.
        Ui.Click(map, 200, 370);
        Assert.Equal(1, c.RouteIndex);
        Ui.Click(map, 30, 200);
        Assert.Equal(0, c.RouteIndex);
        binding.Dispose();
        Assert.Empty(map.Layers());
        Assert.Null(map.Marker("snav-position"));
    });

    [Fact]
    public void CorridorIsDownloadedAndUsedUnlessOverTheQuota() => Ui.Run(() =>
    {
        using var map = new SMapView(new SMapOptions { Language = "en" });
        var c = new NavController(Main(), Alternative());
        var corridor = new SNavOfflineCorridor(c, new SNavSMapOffline(map));
        corridor.Attach();
        Ui.Until(() => c.OfflineMap);
        Assert.Equal("Offline", new SNavGuidance(c).OfflineText);
        var first = map.OfflineRegionInUse;
        c.Choose(1);
        // Choosing the other route brings a new region into use, and it is the only one left
        // stored.
        Ui.Until(() => map.OfflineRegionInUse != first);
        Assert.Equal([map.OfflineRegionInUse], map.Offline.ListAsync().Result.Select(r => r.Id));
        corridor.Dispose();
        Assert.Null(map.OfflineRegionInUse);
        Assert.False(c.OfflineMap);

        using var other = new SMapView(new SMapOptions());
        // This route runs about 300 km each way, so the corridor stays over the quota. After a
        // short wait nothing has been stored, and the map is not offline.
        var far = new NavController(new NavRoute([At(0, 0), At(300_000, 300_000)], 10_000));
        new SNavOfflineCorridor(far, new SNavSMapOffline(other)).Attach();
        Thread.Sleep(100);
        Assert.Empty(other.Offline.ListAsync().Result);
        Assert.False(far.OfflineMap);
    });
}
