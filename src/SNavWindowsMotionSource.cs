using System.Runtime.Versioning;
using Windows.Devices.Sensors;

namespace Dratarel.SNav.WinForms;

// The device's gyroscope and accelerometer, as the motion service's input: the core's
// converter turns each paired reading into a motion sample; GravityReadsDown on.
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class SNavWindowsMotionSource : INavMotionSource, IDisposable
{
    private readonly Gyrometer gyrometer;
    private readonly Accelerometer accelerometer;
    private readonly NavMotionConverter converter = new() { GravityReadsDown = true };
    private readonly object gate = new();
    private (double X, double Y, double Z)? accel;
    private long lastMs;
    private long everyMs = 50;     // at Start's rate
    private bool running;

    private SNavWindowsMotionSource(Gyrometer gyrometer, Accelerometer accelerometer)
    {
        this.gyrometer = gyrometer;
        this.accelerometer = accelerometer;
    }

    /// <summary>Null when the device has no gyroscope or no accelerometer.</summary>
    public static SNavWindowsMotionSource? CreateDefault()
    {
        // Both sensors are required, and either missing yields null. Any failure while looking
        // them up also yields null, except OutOfMemoryException.
        try
        {
            var gyro = Gyrometer.GetDefault();
            var accel = Accelerometer.GetDefault();
            return gyro is null || accel is null ? null : new SNavWindowsMotionSource(gyro, accel);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    public event EventHandler<NavMotionSample>? Sample;

    public void Start(double rateHz)
    {
        lock (gate)
        {
            if (running) return;
            running = true;
            // The rate is clamped to 1..100 Hz. For example, 20 Hz gives 50 ms, 0.5 Hz is raised
            // to 1 Hz and gives 1000 ms, and 100 Hz gives 10 ms.
            everyMs = (long)Math.Round(1000.0 / Math.Clamp(rateHz, 1, 100));
            // The state is cleared so that after a restart the first gyro reading is not paired
            // with a stale accelerometer reading or held back by an old timestamp. With lastMs at
            // 0, the first reading always passes the rate check.
            converter.Reset();
            accel = null;
            lastMs = 0;
        }
        // At least the sensor's minimum interval, or WinRT rejects the ask outright.
        var interval = (uint)everyMs;
        gyrometer.ReportInterval = Math.Max(gyrometer.MinimumReportInterval, interval);
        accelerometer.ReportInterval = Math.Max(accelerometer.MinimumReportInterval, interval);
        // Gyro readings are dropped until at least one accelerometer reading has arrived.
        accelerometer.ReadingChanged += OnAccel;
        gyrometer.ReadingChanged += OnGyro;
    }

    public void Stop()
    {
        lock (gate)
        {
            if (!running) return;
            running = false;
        }
        gyrometer.ReadingChanged -= OnGyro;
        accelerometer.ReadingChanged -= OnAccel;
        // Zero hands each sensor back its default report interval.
        gyrometer.ReportInterval = 0; accelerometer.ReportInterval = 0;
    }

    private void OnAccel(Accelerometer sender, AccelerometerReadingChangedEventArgs args)
    {
        var r = args.Reading;
        lock (gate) accel = (r.AccelerationX, r.AccelerationY, r.AccelerationZ);
    }

    private void OnGyro(Gyrometer sender, GyrometerReadingChangedEventArgs args)
    {
        var r = args.Reading;
        // The rate check uses the reading's own timestamp, not the time it arrived.
        var ms = r.Timestamp.ToUnixTimeMilliseconds();
        NavMotionSample sample;
        lock (gate)
        {
            // Paired with the newest accelerometer reading; held to the start's rate so a
            // faster gyro doesn't run the conversion faster.
            if (!running || accel is null || ms - lastMs < everyMs) return;
            lastMs = ms;
            sample = converter.Convert(ms, (r.AngularVelocityX, r.AngularVelocityY, r.AngularVelocityZ), accel.Value);
        }
        // The event is raised outside the lock, on the sensor's thread, and is not posted to any
        // synchronization context.
        Sample?.Invoke(this, sample);
    }

    public void Dispose() => Stop();
}
