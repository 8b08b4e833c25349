/*
 * Checks NavController against the small drive from Drive: fixes and motion samples go in through
 * Update, and the tests read back progress, the next maneuver, the speed limit, off-route offers,
 * stop counts and heading. Each test builds its own controller, and within a test later assertions
 * depend on the calls made before them.
 */
namespace Dratarel.SNav.Tests;

public class ControllerTests
{
    [Fact]
    public void ProgressNextManeuverAndLimitFollowTheRoute()
    {
        var c = new NavController(Main(), Alternative());
        int changes = 0;
        c.Changed += (_, _) => changes++;
        // The fix is 300 m up the 2000 m main route, so 1700 m remain; 170 s is the route's 200 s
        // scaled by 1700/2000.
        c.Update(Fix(5, 300));
        Assert.False(c.OffRoute);
        Assert.Equal(1700, c.Remaining, 0);
        Assert.Equal(170, c.RemainingSeconds, 0);
        Assert.Equal("Turn right onto Ring Road", c.Next?.Text);
        // The maneuver sits at point index 2, (0, 1000), which is 1000 - 300 = 700 m ahead.
        Assert.Equal(700, c.NextDistance!.Value, 0);
        Assert.Equal(50, c.SpeedLimit);
        // This fix is past the turn on the east leg, so no maneuver is left and the limit from
        // point 2 (30) applies.
        c.Update(Fix(300, 1000));
        Assert.Null(c.Next);
        Assert.Equal(30, c.SpeedLimit);
        // Two updates raise Changed twice here, once for each.
        Assert.Equal(2, changes);
    }

    [Fact]
    public void OffRouteOffersTheRouteTheFixLiesOn()
    {
        var c = new NavController(Main(), Alternative());
        // This fix lies on the main route's first leg, so the controller is not off route.
        c.Update(Fix(0, 40));
        Assert.False(c.OffRoute);
        // At 300 m east the fix is far from the main route but on the alternative's first leg, so
        // route index 1 is offered.
        c.Update(Fix(300, 0));
        Assert.True(c.OffRoute);
        Assert.Equal(1, c.Offer);
        // Once the fix is back on the main route, the offer is withdrawn.
        c.Update(Fix(0, 300));
        Assert.Null(c.Offer);

        c.Update(Fix(300, 0));
        // After Keep, a later off-route fix on the same alternative stays off route with no new
        // offer.
        c.Keep();
        c.Update(Fix(400, 0));
        Assert.True(c.OffRoute);
        Assert.Null(c.Offer);

        var taken = new NavController(Main(), Alternative());
        taken.Update(Fix(300, 0));
        // Take switches to the offered route, and the 300 m already covered on it leaves 1700 of
        // its 2000 m.
        taken.Take();
        Assert.Equal(1, taken.RouteIndex);
        Assert.False(taken.OffRoute);
        Assert.Null(taken.Offer);
        Assert.Equal(1700, taken.Remaining, 0);
    }

    [Fact]
    public void EndedLatchesWhenNoStopIsPendingOrAtTheEnd()
    {
        var c = new NavController(Main(Flat1, Flat2), Alternative(Flat1, Flat2));
        // A copy of Flat1 with no order ids still completes Flat1, so stops are not matched by
        // full record equality.
        c.Complete(Alternative(Flat1).Stops[0] with { OrderIds = [] });
        Assert.Equal([Flat2], c.Pending);
        Assert.False(c.Ended);
        c.Skip(Flat2);
        // Flat2 was already skipped, so completing it does not count it again and the totals stay
        // at one each.
        c.Complete(Flat2);
        Assert.Equal((1, 1), (c.Done, c.Skipped));
        Assert.True(c.Ended);

        // With no stops, Ended waits for the route's end: 100 m short does not count, 20 m short
        // does, and a later fix back at the start does not clear it.
        var free = new NavController(Main());
        free.Update(Fix(900, 1000));
        Assert.False(free.Ended);
        free.Update(Fix(980, 1000));
        Assert.True(free.Ended);
        free.Update(Fix(0, 0));
        Assert.True(free.Ended);
    }

    [Fact]
    public void MotionTurnsTheHeadingBetweenFixes()
    {
        var c = new NavController(Main());
        c.Update(new NavMotionSample(0, 10));
        c.Update(new NavMotionSample(500, 10));
        // Motion samples arriving before any fix leave the heading unset.
        Assert.Null(c.Heading);
        c.Update(Fix(0, 100, heading: 355));
        c.Update(new NavMotionSample(1500, 10));
        // 355° plus 10 °/s over the 1 s since the sample at 500 ms gives 365°, wrapped to 5°.
        Assert.Equal(5, c.Heading!.Value, 6);
        c.Update(Fix(0, 110, heading: null));
        // A fix without a heading keeps the heading turned by motion.
        Assert.Equal(5, c.Heading!.Value, 6);
    }

    [Fact]
    public void ConverterGivesClockwiseYawWhicheverWayGravityReads()
    {
        // The device lies flat, face up, turning counter-clockwise seen from above (right hand about +z).
        var down = new NavMotionConverter { GravityReadsDown = true };
        var up = new NavMotionConverter();
        // A rotation of +10 about +z is counter-clockwise from above, so the clockwise yaw rate is
        // -10. Both converters read face up: one through gravity (0,0,-1) with GravityReadsDown
        // set, the other through (0,0,1) by default.
        Assert.Equal(-10, down.Convert(0, (0, 0, 10), (0, 0, -1)).YawRate, 6);
        Assert.Equal(-10, up.Convert(0, (0, 0, 10), (0, 0, 1)).YawRate, 6);
        // Gravity is smoothed: one reading of the other sign does not flip it.
        Assert.Equal(-10, up.Convert(50, (0, 0, 10), (0, 0, -1)).YawRate, 6);
    }
}
