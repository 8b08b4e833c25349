using System.Runtime.Versioning;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;

namespace Dratarel.SNav.WinForms;

/// <summary>
/// The host's own voices: the WinRT synthesizer's voices (rendered to a stream, played
/// through MediaPlayer) and SAPI 5 (voice by name on the default output).
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class SNavWindowsSpeech : INavSpeechOutput, IDisposable
{
    /// <summary>
    /// The list is built once, on first access, so voices installed later are not seen until a new
    /// instance is created.
    /// </summary>
    private readonly Lazy<IReadOnlyList<NavVoiceInfo>> voices = new(ListVoices);
    private readonly SpeechSynthesizer winrt = new();
    private readonly MediaPlayer player = new() { AutoPlay = false };
    private System.Speech.Synthesis.SpeechSynthesizer? sapi;    // lazily: the default output sits unclaimed until needed

    /// <summary>0..1 — the synthesizers' own volume scale.</summary>
    public double Volume { get; set; } = 1;

    public IReadOnlyList<NavVoiceInfo> Voices => voices.Value;

    private static IReadOnlyList<NavVoiceInfo> ListVoices()
    {
        var list = new List<NavVoiceInfo>();
        try
        {
            // The "winrt" and "sapi" tags route SpeakAsync. Each engine is listed separately, so
            // one failing still leaves the other's voices.
            list.AddRange(SpeechSynthesizer.AllVoices.Select(v => new NavVoiceInfo(v.Id, v.DisplayName, v.Language, "winrt")));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* no WinRT voices */ }
        try
        {
            using var syn = new System.Speech.Synthesis.SpeechSynthesizer();
            list.AddRange(syn.GetInstalledVoices().Where(v => v.Enabled).Select(v => new NavVoiceInfo(v.VoiceInfo.Id, v.VoiceInfo.Name, v.VoiceInfo.Culture.Name, "sapi")));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* no SAPI voices */ }
        return list;
    }

    public async Task SpeakAsync(string text, NavVoiceInfo voice, string language, CancellationToken cancel)
    {
        // A null voice means no voice matched the language.
        if (voice is null) throw new NotSupportedException($"sNav: no voice speaks {language}");
        // Any engine tag other than "sapi" is spoken through WinRT.
        if (voice.Engine == "sapi") await SpeakSapiAsync(text, voice, cancel);
        else await SpeakWinRtAsync(text, voice, cancel);
    }

    private async Task SpeakWinRtAsync(string text, NavVoiceInfo voice, CancellationToken cancel)
    {
        // If the id is no longer installed, the previously selected voice stays in use.
        var info = SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Id == voice.Id);
        if (info is not null) winrt.Voice = info;
        using var stream = await winrt.SynthesizeTextToStreamAsync(text).AsTask(cancel);
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnEnded(MediaPlayer p, object o) => ended.TrySetResult();
        void OnFailed(MediaPlayer p, MediaPlayerFailedEventArgs e) => ended.TrySetException(new InvalidOperationException(e.ErrorMessage));
        // The handlers are attached before Play so a short clip's end is not missed. They are
        // removed in finally because the player is shared across calls.
        player.MediaEnded += OnEnded;
        player.MediaFailed += OnFailed;
        try
        {
            player.Volume = Volume;
            using var source = MediaSource.CreateFromStream(stream, stream.ContentType);
            player.Source = source;
            player.Play();
            // If the token is already cancelled, the callback runs at once, pausing playback and
            // cancelling the wait.
            using var _ = cancel.Register(() => { player.Pause(); ended.TrySetCanceled(); });
            await ended.Task;
        }
        finally
        {
            player.MediaEnded -= OnEnded;
            player.MediaFailed -= OnFailed;
        }
    }

    private async Task SpeakSapiAsync(string text, NavVoiceInfo voice, CancellationToken cancel)
    {
        // The synthesizer is created on first use and reused afterwards. The output and voice are
        // set again on every call.
        sapi ??= new System.Speech.Synthesis.SpeechSynthesizer();
        sapi.SetOutputToDefaultAudioDevice();
        sapi.SelectVoice(voice.Name);
        // For example, a Volume of 0.37 becomes 37 on SAPI's 0..100 scale, and out-of-range values
        // are clamped first.
        sapi.Volume = (int)Math.Round(Math.Clamp(Volume, 0, 1) * 100);
        // The engine completes on its own thread; the awaiting caller is the app's loop —
        // RunContinuationsAsynchronously keeps the completion off the engine's thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        System.Speech.Synthesis.Prompt? prompt = null;
        void OnDone(object? s, System.Speech.Synthesis.SpeakCompletedEventArgs e)
        {
            // The synthesizer is shared, so completions of other prompts are ignored here. The lock
            // holds a completion back until the prompt below is known.
            lock (done) if (!ReferenceEquals(e.Prompt, prompt)) return;
            if (e.Cancelled) done.TrySetCanceled();
            else if (e.Error is not null) done.TrySetException(e.Error);
            else done.TrySetResult();
        }
        // Attached before SpeakAsync so a short prompt's completion is not missed.
        sapi.SpeakCompleted += OnDone;
        try
        {
            lock (done) prompt = sapi.SpeakAsync(text);
            using var _ = cancel.Register(() => sapi.SpeakAsyncCancel(prompt));
            await done.Task;
        }
        finally { sapi.SpeakCompleted -= OnDone; }
    }

    public void Dispose()
    {
        player.Dispose();
        winrt.Dispose();
        // The SAPI synthesizer exists only if a SAPI voice was ever spoken.
        sapi?.Dispose();
    }
}
