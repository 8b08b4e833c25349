using System.Globalization;

namespace Dratarel.SNav;

/// <summary>The voice: each maneuver once as it comes within 200 m, and what the stops ask to say.</summary>
public sealed class SNavSpeaker : IDisposable
{
    private const double SayWithinMetres = 200;
    private readonly NavController c;
    private readonly INavSpeechOutput output;
    private readonly HashSet<NavManeuver> said = [];
    private CancellationTokenSource? speaking;
    private bool disposed;

    public SNavSpeaker(NavController controller, INavSpeechOutput output)
    {
        c = controller ?? throw new ArgumentNullException(nameof(controller));
        this.output = output ?? throw new ArgumentNullException(nameof(output));
        c.Changed += OnChanged;
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        if (c.Next is { } m && !c.OffRoute && c.NextDistance <= SayWithinMetres && said.Add(m)) Say(m.Text);
    }

    /// <summary>Cancels what is being said and speaks, in the first voice of the UI culture's language.</summary>
    public async void Say(string text)
    {
        if (disposed) return;
        speaking?.Cancel();
        var cancel = (speaking = new CancellationTokenSource()).Token;
        string language = CultureInfo.CurrentUICulture.Name;
        // No voice of the language: the output refuses a null voice, and nothing is said.
        var voice = output.Voices.FirstOrDefault(v => string.Equals(v.Language, language, StringComparison.OrdinalIgnoreCase));
        try { await output.SpeakAsync(text, voice!, language, cancel); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* speech failures are not the drive's */ }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        c.Changed -= OnChanged;
        speaking?.Cancel();
    }
}
