/*
 * Holds the voice toggle, the exit action and the run-ended summary of the drive, raising Changed
 * when any of them changes. The summary is taken once, the first time the controller reports
 * Ended, with its done and skipped counts at that moment.
 */
namespace Dratarel.SNav;

public sealed record SNavRunEnded(int Done, int Skipped);

/// <summary>Mute, exit and run-ended state of the drive.</summary>
public sealed class SNavRunControls : IDisposable
{
    private readonly NavController c;
    private readonly Func<SNavSpeaker> makeSpeaker;
    private bool voiceButton = true, hasRunEndedContent;
    private Action? onExit;

    public SNavRunControls(NavController controller, SNavSpeaker? speaker, Func<SNavSpeaker> makeSpeaker, SNavTexts? texts)
    {
        c = controller ?? throw new ArgumentNullException(nameof(controller));
        this.makeSpeaker = makeSpeaker ?? throw new ArgumentNullException(nameof(makeSpeaker));
        Speaker = speaker;
        Texts = texts ?? new SNavTexts();
        c.Changed += OnChanged;
    }

    public SNavTexts Texts { get; }
    public SNavSpeaker? Speaker { get; private set; }
    public event EventHandler? Changed;
    public event EventHandler<bool>? VoiceChanged;
    public event EventHandler<SNavRunEnded>? RunEnded;

    public bool Voice
    {
        // Voice is on exactly when a speaker exists.
        get => Speaker is not null;
        set
        {
            if (value == Voice) return;
            // Turning on builds a fresh speaker from the factory; turning off disposes the current
            // one, and VoiceChanged then reports the new state.
            if (value) Speaker = makeSpeaker();
            else { Speaker!.Dispose(); Speaker = null; }
            VoiceChanged?.Invoke(this, Voice);
            Raise();
        }
    }

    public void ToggleVoice() => Voice = !Voice;
    public bool VoiceButton { get => voiceButton; set { voiceButton = value; Raise(); } }
    public string VoiceButtonLabel => Voice ? Texts.Mute : Texts.Unmute;

    public Action? OnExit { get => onExit; set { onExit = value; Raise(); } }
    public void Exit() => OnExit?.Invoke();
    public string ExitLabel => Texts.Exit;

    /// <summary>The host shows its own content in place of the run-ended text and button.</summary>
    public bool HasRunEndedContent { get => hasRunEndedContent; set { hasRunEndedContent = value; Raise(); } }
    public SNavRunEnded? Run { get; private set; }
    public bool ShowRunEnded => Run is not null;
    public string? RunEndedText => Run is { } r ? Texts.RunEnded(r) : null;
    /// <summary>The built-in run-ended panel has its own exit button; the card's shows otherwise.</summary>
    public bool ShowExit => OnExit is not null && (!ShowRunEnded || HasRunEndedContent);
    public bool ShowControlsAlone => VoiceButton || ShowExit;

    private void OnChanged(object? sender, EventArgs e)
    {
        // Later changes leave the first summary as it was.
        if (Run is not null || !c.Ended) return;
        Run = new SNavRunEnded(c.Done, c.Skipped);
        Raise();
        // Listeners see Changed before RunEnded.
        RunEnded?.Invoke(this, Run);
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose() => c.Changed -= OnChanged;
}
