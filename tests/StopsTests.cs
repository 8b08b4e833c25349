/*
 * Checks SNavContinuous, which follows approach and arrival at stops from the controller's fixes,
 * speaks through an SNavSpeaker, and asks about stops that were left unresolved. It also checks
 * SNavSheetLayout's rules for dragging and folding. Speech output is captured through Said in the
 * en-US culture.
 */
using Dratarel.SNav.WinForms;

namespace Dratarel.SNav.Tests;

public class StopsTests
{
    [Fact]
    public void ApproachThenArriveAtTwoStopsOfOnePlaceAndCompleteIt() => InCulture("en-US", () =>
    {
        using var said = new Said();
        using var speech = new SNavWindowsSpeech();
        var c = new NavController(Main(Flat1, Flat2));
        var speaker = new SNavSpeaker(c, speech);
        var s = new SNavContinuous(c, null, speaker, null);
        c.Update(Fix(0, 950));
        Assert.False(s.ShowApproach);
        // From (100, 1000) the stops at (500, 1000) are 400 m away; the detail counts Flat 1's two
        // orders.
        c.Update(Fix(100, 1000));
        Assert.Equal(("Approaching Flat 1", "400 m · 2 orders"), (s.ApproachTitle, s.ApproachDetail));
        s.ToggleApproach();
        c.Update(Fix(110, 1000));
        // The collapsed state set by the toggle survives the next update.
        Assert.True(s.ApproachCollapsed);
        c.Update(Fix(490, 1000));
        // Both stops share one place, so arriving there makes both of them await together.
        Assert.Equal([Flat1, Flat2], s.Awaiting);
        Assert.Equal("Arrived at Flat 1", s.ArrivalTitle);
        Assert.False(s.ShowApproach);
        c.Update(Fix(580, 1000));
        // At 80 m past the place, the arrival panel is still shown.
        Assert.True(s.ShowArrival);
        s.CompletePlace();
        Assert.False(s.ShowArrival);
        // CompletePlace completes both awaiting stops, and with none pending the drive has ended.
        Assert.Equal((2, true), (c.Done, c.Ended));
        // Each announcement is spoken exactly once over the whole drive.
        Assert.Equal(["speech: Turn right onto Ring Road", "speech: Approaching Flat 1", "speech: Arrived at Flat 1"], said.Lines);
        speaker.Dispose();
    });

    [Fact]
    public void LeavingUnresolvedAsksPerStopWithTheHostsChoices()
    {
        var c = new NavController(Main(Flat1, Flat2));
        // Without host choices, the defaults are Done and Skip.
        Assert.Equal(["Done", "Skip"], new SNavContinuous(c, null, null, null).Choices.Select(x => x.Label));
        var s = new SNavContinuous(c, [new SNavChoice("Delivered", true), new SNavChoice("Nobody home", false)], null, null);
        c.Update(Fix(500, 1000));
        c.Update(Fix(700, 1000));
        Assert.False(s.ShowArrival);
        // Moving 200 m off without resolving asks about each stop in turn, naming the first
        // choice's label.
        Assert.Equal("You left Flat 1. Delivered?", s.PromptText);
        s.Choose(s.Choices[1]);
        Assert.Equal("You left Flat 2. Delivered?", s.PromptText);
        s.Choose(s.Choices[0]);
        Assert.False(s.ShowPrompt);
        // The false choice skipped Flat 1 and the true one completed Flat 2.
        Assert.Equal((1, 1), (c.Done, c.Skipped));
    }

    [Fact]
    public void SheetDragRefusesSmallStepsAndClampsAndFoldsOnlyWhenFoldable()
    {
        var l = new SNavSheetLayout();
        // The default height for 1000 available with a 44 minimum is 400.
        Assert.Equal(400, l.HeightFor(1000, 44));
        // A 3 px drag is refused; positive drags lower the sheet, so 100 brings it to 300.
        Assert.False(l.Drag(3, 1000, 44));
        Assert.True(l.Drag(100, 1000, 44));
        Assert.Equal(300, l.HeightFor(1000, 44));
        // Drags clamp to between 44 and the full 1000, and a drag past a bound that is already
        // reached is refused.
        Assert.True(l.Drag(-5000, 1000, 44));
        Assert.Equal(1000, l.HeightFor(1000, 44));
        Assert.False(l.Drag(-10, 1000, 44));
        Assert.True(l.Drag(5000, 1000, 44));
        Assert.Equal(44, l.HeightFor(1000, 44));

        l.Foldable = false;
        // Folding is refused while the sheet is not foldable, and a folded sheet refuses drags.
        Assert.False(l.ToggleFold());
        l.Foldable = true;
        Assert.True(l.ToggleFold());
        Assert.Equal(44, l.HeightFor(1000, 44));
        Assert.False(l.Drag(100, 1000, 44));
        l.Foldable = false;
        // Unfolding still works after Foldable is cleared.
        Assert.True(l.ToggleFold());
        l.Mode = SNavSheetMode.Full;
        Assert.Equal(1000, l.HeightFor(1000, 44));
        // Full mode fills the height and refuses drags.
        Assert.False(l.Drag(100, 1000, 44));
    }
}
