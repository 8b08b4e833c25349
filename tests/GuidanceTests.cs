/*
 * Checks SNavGuidance, which sits over a NavController and is read right after each controller
 * call: the banner, lanes and return arrow, the route card with alternatives and offers, the speed
 * chime, and the stop card. Take and Choose on the guidance act on the controller's route, and
 * after Dispose no more chimes are raised.
 */
namespace Dratarel.SNav.Tests;

public class GuidanceTests
{
    [Fact]
    public void BannerShowsTheManeuverThenOffRouteWithAReturnArrow()
    {
        var c = new NavController(Main(), Alternative());
        var g = new SNavGuidance(c);
        // 650 m north leaves 350 m to the turn at (0, 1000), which is the banner distance.
        c.Update(Fix(0, 650));
        Assert.True(g.ShowBanner);
        Assert.Equal(("Turn right onto Ring Road", "350 m", "3", "Centre"), (g.Banner, g.BannerDistance, g.ExitNumber, g.Toward));
        Assert.Equal([new NavLane(NavLaneArrow.Straight, false), new NavLane(NavLaneArrow.Right, true)], g.Lanes);
        Assert.Null(g.ReturnArrowDeg);
        // 200 m east of the route, heading north: the way back is to the left.
        c.Update(Fix(200, 650, heading: 0));
        Assert.Equal("Off route", g.Banner);
        Assert.Null(g.BannerDistance);
        Assert.Null(g.Lanes);
        // The fix heads north and the route lies to the west, so the arrow points at 270°.
        Assert.Equal(270, g.ReturnArrowDeg!.Value, 0);
        c.OfflineMap = true;
        Assert.Equal("Offline", g.OfflineText);
    }

    [Fact]
    public void OfferAndAlternativesSwitchTheRouteCard()
    {
        var c = new NavController(Main(), Alternative());
        var g = new SNavGuidance(c);
        // The main route's 200 s reads as 4 min and the alternative's 150 s as 3 min; both routes
        // are 2.0 km long.
        Assert.Equal("4 min · 2.0 km", g.LeftText);
        Assert.Equal(["3 min · 2.0 km"], g.Alternatives.Select(g.AlternativeLabel));
        c.Update(Fix(300, 0));
        Assert.Equal("You are on another route: 3 min · 2.0 km", g.OfferText);
        g.Take();
        Assert.Null(g.Offer);
        Assert.Equal("3 min · 1.7 km", g.LeftText);
        // After Take at 300 m along the alternative, 1700/2000 of 150 s is 127.5 s, added to the
        // fix's 1000 ms timestamp.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1_000 + 127_500).LocalDateTime.ToString("HH:mm"), g.EtaText);
        // Once the alternative is taken, the main route is the only alternative listed, and
        // choosing it restores index 0.
        g.Choose(g.Alternatives.Single());
        Assert.Equal(0, c.RouteIndex);
    }

    [Fact]
    public void ChimesOnceEachTimeOverTheLimit()
    {
        var c = new NavController(Main());
        var g = new SNavGuidance(c);
        int chimes = 0;
        g.Chime += (_, _) => chimes++;
        // The 50 km/h limit is about 13.9 m/s. At 15 the speed goes over and chimes once, and 14
        // stays over without a second chime.
        c.Update(Fix(0, 100, speed: 15));
        c.Update(Fix(0, 200, speed: 14));
        Assert.Equal(1, chimes);
        c.Update(Fix(0, 300, speed: 13));
        // 13 falls under the limit, so going back over at 15 chimes again.
        c.Update(Fix(0, 400, speed: 15));
        Assert.Equal(2, chimes);
        g.Dispose();
        // After Dispose the guidance is unsubscribed, so going over the limit no longer chimes.
        c.Update(Fix(0, 500, speed: 10));
        c.Update(Fix(0, 600, speed: 20));
        Assert.Equal(2, chimes);
    }

    [Fact]
    public void CardFollowsStopsAndFreeDriveShowsTheSpeed()
    {
        var c = new NavController(Main(Flat1, Flat2));
        var g = new SNavGuidance(c);
        Assert.Equal(("Next: Flat 1", "2 stops left"), (g.StopText, g.StopsLeftText));
        c.Complete(Flat1);
        Assert.Equal(("Next: Flat 2", "1 stop left"), (g.StopText, g.StopsLeftText));
        c.Complete(Flat2);
        // With every stop completed, there is no next-stop text and the count text is empty.
        Assert.Equal((null, ""), (g.StopText, g.StopsLeftText));

        var free = new NavController();
        var f = new SNavGuidance(free);
        // A controller without routes is free drive. 12.5 m/s × 3.6 gives 45 km/h, and there is no
        // card, banner or alternative.
        free.Update(Fix(0, 0, speed: 12.5));
        Assert.Equal((true, false, false), (f.FreeDrive, f.ShowCard, f.ShowBanner));
        Assert.Equal("45 km/h", f.FreeDriveText);
        Assert.Empty(f.Alternatives);
    }
}
