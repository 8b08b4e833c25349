// Stand-ins for the host's voices: the WinRT synthesizer with MediaSource and MediaPlayer
// (Windows.Media.*) and SAPI 5 (System.Speech.Synthesis). Each engine has one en-US voice;
// "speaking" writes "speech: <text>" to standard output and takes a moment, and can be cancelled.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Windows.Foundation;

namespace Dratarel.SNav.Stubs
{
    internal static class Voice
    {
        public static readonly object Gate = new();

        /// <summary>Says the text: the line at once, then about 10 ms a character.</summary>
        public static Task Speak(string text, CancellationToken cancel)
        {
            lock (Gate) Console.Out.WriteLine("speech: " + text);
            return Task.Delay(10 * text.Length, cancel);
        }
    }
}

namespace Windows.Media.SpeechSynthesis
{
    public sealed class VoiceInformation(string id, string displayName, string language)
    {
        public string Id { get; } = id;
        public string DisplayName { get; } = displayName;
        public string Language { get; } = language;
    }

    public sealed class SpeechSynthesisStream(string text) : IDisposable
    {
        internal string Text { get; } = text;
        public string ContentType => "audio/wav";
        public void Dispose() { }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private sealed class Synthesis(string text) : IAsyncOperation<SpeechSynthesisStream>
        {
            public Task<SpeechSynthesisStream> AsTask(CancellationToken cancel) =>
                cancel.IsCancellationRequested ? Task.FromCanceled<SpeechSynthesisStream>(cancel) : Task.FromResult(new SpeechSynthesisStream(text));
        }

        /// <summary>
        /// This stub has a fixed list with one voice, whereas the real AllVoices lists the voices
        /// installed on the machine.
        /// </summary>
        public static IReadOnlyList<VoiceInformation> AllVoices { get; } = [new("stub-winrt-en-US", "Stand-in WinRT voice", "en-US")];
        public VoiceInformation Voice { get; set; } = AllVoices[0];
        public IAsyncOperation<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text) => new Synthesis(text);
        public void Dispose() { }
    }
}

namespace Windows.Media.Core
{
    using Windows.Media.SpeechSynthesis;

    public sealed class MediaSource : IDisposable
    {
        internal SpeechSynthesisStream Stream { get; private set; } = null!;
        public static MediaSource CreateFromStream(SpeechSynthesisStream stream, string contentType) => new() { Stream = stream };
        public void Dispose() { }
    }
}

namespace Windows.Media.Playback
{
    using Dratarel.SNav.Stubs;
    using Windows.Media.Core;

    public sealed class MediaPlayerFailedEventArgs(string message) { public string ErrorMessage { get; } = message; }

    /// <summary>Plays a synthesized stream: MediaEnded when it has been said, nothing after Pause.</summary>
    public sealed class MediaPlayer : IDisposable
    {
        private CancellationTokenSource? playing;

        /// <summary>
        /// Setting a Source never starts playback here, whatever AutoPlay says, and Volume changes
        /// nothing. The real player starts on its own when AutoPlay is on and plays at the given
        /// volume.
        /// </summary>
        public bool AutoPlay { get; set; }
        public double Volume { get; set; } = 1;
        public MediaSource? Source { get; set; }
        public event TypedEventHandler<MediaPlayer, object>? MediaEnded;
        public event TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs>? MediaFailed;

        /// <summary>
        /// Each call cancels the current text and says the whole text again from the start. The
        /// real player resumes from where Pause left off.
        /// </summary>
        public async void Play()
        {
            playing?.Cancel();
            var cancel = (playing = new CancellationTokenSource()).Token;
            if (Source is null) { MediaFailed?.Invoke(this, new MediaPlayerFailedEventArgs("no source")); return; }
            try { await Voice.Speak(Source.Stream.Text, cancel); }
            catch (OperationCanceledException) { return; }
            MediaEnded?.Invoke(this, new object());
        }

        public void Pause() => playing?.Cancel();
        public void Dispose() => Pause();
    }
}

namespace System.Speech.Synthesis
{
    using Dratarel.SNav.Stubs;

    public sealed class VoiceInfo(string id, string name, CultureInfo culture)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public CultureInfo Culture { get; } = culture;
    }

    public sealed class InstalledVoice(VoiceInfo voice)
    {
        public VoiceInfo VoiceInfo { get; } = voice;
        public bool Enabled => true;
    }

    public sealed class Prompt
    {
        internal readonly CancellationTokenSource Cancel = new();
    }

    public sealed class SpeakCompletedEventArgs(Prompt prompt, Exception? error, bool cancelled) : AsyncCompletedEventArgs(error, cancelled, null)
    {
        public Prompt Prompt { get; } = prompt;
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private static readonly VoiceInfo Only = new("stub-sapi-en-US", "Stand-in SAPI voice", new CultureInfo("en-US"));

        public int Volume { get; set; } = 100;
        public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

        /// <summary>
        /// This stub always gives its one fixed voice, unlike the real method, which lists the
        /// voices installed on the machine.
        /// </summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => new([new InstalledVoice(Only)]);
        /// <summary>
        /// The body is empty here, and text goes to standard output in any case; the real method
        /// routes speech to the default audio device.
        /// </summary>
        public void SetOutputToDefaultAudioDevice() { }
        public void SelectVoice(string name) { if (name != Only.Name) throw new ArgumentException($"no voice {name}"); }

        public Prompt SpeakAsync(string text)
        {
            var prompt = new Prompt();
            Task.Run(async () =>
            {
                bool cancelled = false;
                try { await Voice.Speak(text, prompt.Cancel.Token); }
                catch (OperationCanceledException) { cancelled = true; }
                SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(prompt, null, cancelled));
            });
            return prompt;
        }

        public void SpeakAsyncCancel(Prompt prompt) => prompt.Cancel.Cancel();
        public void Dispose() { }
    }
}
