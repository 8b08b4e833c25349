/*
 * Checks speech and run controls. SNavSpeaker says a maneuver once when it is near.
 * SNavRunControls mutes and unmutes, taking a factory for a fresh speaker. SNavWindowsSpeech
 * speaks through two engines and honours cancellation. The run-ended counts and the exit follow
 * the host content. Output is read back from Said's console lines.
 */
using Dratarel.SNav.WinForms;

namespace Dratarel.SNav.Tests;

public class VoiceTests
{
    [Fact]
    public void ManeuverIsSaidOnceNearAndNotWhileMuted() => InCulture("en-US", () =>
    {
        using var said = new Said();
        using var speech = new SNavWindowsSpeech();
        var c = new NavController(Main());
        var voice = new List<bool>();
        var rc = new SNavRunControls(c, new SNavSpeaker(c, speech), () => new SNavSpeaker(c, speech), null);
        rc.VoiceChanged += (_, on) => voice.Add(on);
        // At 300 m from the turn nothing is said yet.
        c.Update(Fix(0, 700));
        Assert.Empty(said.Lines);
        rc.ToggleVoice();
        // This fix comes while muted, so nothing is said.
        c.Update(Fix(0, 850));
        Assert.Equal(("Unmute", false), (rc.VoiceButtonLabel, rc.Voice));
        rc.ToggleVoice();
        c.Update(Fix(0, 860));
        // Once unmuted, the turn is said only once across these two near fixes.
        c.Update(Fix(0, 900));
        Assert.Equal(["speech: Turn right onto Ring Road"], said.Lines);
        Assert.Equal([false, true], voice);
        Assert.Equal("Mute", rc.VoiceButtonLabel);
        // Off again: what is being said is cancelled before the output goes.
        rc.Voice = false;
    });

    [Fact]
    public async Task NoVoiceOfTheCultureSaysNothingAndThrowsNothing()
    {
        using var said = new Said();
        using var speech = new SNavWindowsSpeech();
        var c = new NavController(Main());
        var speaker = new SNavSpeaker(c, speech);
        // With no voice for the culture, Say stays silent and does not throw, while SpeakAsync
        // throws NotSupportedException directly.
        InCulture("fr-FR", () => speaker.Say("Tournez à droite"));
        await Assert.ThrowsAsync<NotSupportedException>(() => speech.SpeakAsync("x", null!, "fr-FR", default));
        speaker.Dispose();
        // Disposing twice does not throw, and Say after Dispose says nothing.
        speaker.Dispose();
        InCulture("en-US", () => speaker.Say("Turn right"));
        Assert.Empty(said.Lines);
    }

    [Fact]
    public async Task BothEnginesSpeakAndHonourCancellation()
    {
        using var said = new Said();
        using var speech = new SNavWindowsSpeech();
        // The voices are listed with winrt first, then sapi.
        Assert.Equal(["winrt", "sapi"], speech.Voices.Select(v => v.Engine));
        foreach (var v in speech.Voices)
        {
            await speech.SpeakAsync("Hello from " + v.Engine, v, "en-US", default);
            using var cancel = new CancellationTokenSource();
            var speaking = speech.SpeakAsync("A sentence that takes a while to say", v, "en-US", cancel.Token);
            cancel.Cancel();
            // Cancelling just after the start faults the task with OperationCanceledException, yet
            // the sentence still appears once for each engine.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => speaking);
        }
        Assert.Equal(["speech: Hello from winrt", "speech: A sentence that takes a while to say", "speech: Hello from sapi", "speech: A sentence that takes a while to say"], said.Lines);
    }

    [Fact]
    public void RunEndsWithTheCountsAndExitFollowsTheHostContent()
    {
        var c = new NavController(Main(Flat1, Flat2));
        // The factory throws, so this test also shows that nothing here asks for a new speaker.
        var rc = new SNavRunControls(c, null, () => throw new InvalidOperationException(), null);
        SNavRunEnded? ended = null;
        int exits = 0;
        rc.RunEnded += (_, r) => ended = r;
        rc.OnExit = () => exits++;
        // Exit shows at the start, and the run-ended panel does not.
        Assert.Equal((true, false), (rc.ShowExit, rc.ShowRunEnded));
        c.Complete(Flat1);
        c.Skip(Flat2);
        // Skipping the last pending stop ends the run and raises RunEnded with the done and
        // skipped counts.
        Assert.Equal(new SNavRunEnded(1, 1), ended);
        Assert.Equal("Drive ended: 1 done, 1 skipped", rc.RunEndedText);
        // After the run ends, Exit stays hidden until the host reports that it has run-ended
        // content.
        Assert.False(rc.ShowExit);
        rc.HasRunEndedContent = true;
        Assert.True(rc.ShowExit);
        rc.Exit();
        Assert.Equal(1, exits);
    }
}
