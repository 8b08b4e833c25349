namespace Dratarel.SNav.WinForms;

/// <summary>Ticks the controller each second and feeds it motion samples, both on the UI thread that created it.</summary>
public sealed class SNavClock : IDisposable
{
    private readonly NavController controller;
    private readonly INavMotionSource? motion;
    private readonly SynchronizationContext? context = SynchronizationContext.Current;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };

    public SNavClock(NavController controller, INavMotionSource? motion)
    {
        this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
        this.motion = motion;
        timer.Tick += (_, _) => controller.Tick(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        timer.Start();
        if (motion is null) return;
        motion.Sample += OnSample;
        motion.Start(20);
    }

    // Samples come on the sensor's thread.
    private void OnSample(object? sender, NavMotionSample sample)
    {
        if (context is null) controller.Update(sample);
        else context.Post(_ => controller.Update(sample), null);
    }

    public void Dispose()
    {
        timer.Stop();
        timer.Dispose();
        if (motion is null) return;
        motion.Sample -= OnSample;
        motion.Stop();
    }
}
