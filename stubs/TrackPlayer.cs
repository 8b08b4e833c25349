// Part of the Windows device stand-ins: replays the comma-separated lines of a file named by an
// environment variable, one line per report interval, on a timer thread.
namespace Dratarel.SNav.Stubs;

internal sealed class TrackPlayer(string[][] rows)
{
    private readonly object gate = new();
    private System.Threading.Timer? timer;
    private int next;

    public static TrackPlayer? FromVariable(string variable) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } path && File.Exists(path)
            ? new TrackPlayer(File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(l => l.Split(',')).ToArray())
            : null;

    /// <summary>Plays from the start; each row goes to <paramref name="row"/> until the track ends.</summary>
    public void Start(uint intervalMs, Action<string[]> row)
    {
        lock (gate)
        {
            timer?.Dispose();
            next = 0;
            timer = new System.Threading.Timer(_ =>
            {
                string[] r;
                lock (gate)
                {
                    if (next >= rows.Length) { timer?.Dispose(); return; }
                    r = rows[next++];
                }
                row(r);
            }, null, intervalMs, intervalMs);
        }
    }

    public void Stop() { lock (gate) { timer?.Dispose(); timer = null; } }

    public static double? Number(string[] row, int i) =>
        i < row.Length && double.TryParse(row[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
}
