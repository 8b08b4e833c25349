// Stand-ins for the Windows Runtime APIs that the adapters use: Windows.Foundation,
// Windows.Devices.Geolocation (replays GEOLOCATOR_TRACK: lines lng,lat,speed,heading) and
// Windows.Devices.Sensors (replays SENSORS_TRACK: lines gx,gy,gz,ax,ay,az in deg/s and g;
// no sensors without it). Devices that can't be had here.
using Dratarel.SNav.Stubs;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask(CancellationToken cancel);
    }
}

namespace Windows.Devices.Geolocation
{
    using Windows.Foundation;

    public enum PositionAccuracy { Default, High }
    public enum PositionStatus { Ready, NotAvailable }
    public struct BasicGeoposition { public double Latitude; public double Longitude; }
    public sealed class Geopoint(BasicGeoposition position) { public BasicGeoposition Position { get; } = position; }

    public sealed class Geocoordinate(Geopoint point, double? speed, double? heading, DateTimeOffset timestamp, double accuracy)
    {
        public Geopoint Point { get; } = point;
        public double? Speed { get; } = speed;
        public double? Heading { get; } = heading;
        public DateTimeOffset Timestamp { get; } = timestamp;
        public double Accuracy { get; } = accuracy;
    }

    public sealed class Geoposition(Geocoordinate coordinate) { public Geocoordinate Coordinate { get; } = coordinate; }
    public sealed class PositionChangedEventArgs(Geoposition position) { public Geoposition Position { get; } = position; }
    public sealed class StatusChangedEventArgs(PositionStatus status) { public PositionStatus Status { get; } = status; }

    /// <summary>Plays the track while anyone listens to PositionChanged: Ready while it plays, NotAvailable without one.</summary>
    public sealed class Geolocator
    {
        private readonly TrackPlayer? track = TrackPlayer.FromVariable("GEOLOCATOR_TRACK");
        private TypedEventHandler<Geolocator, PositionChangedEventArgs>? positionChanged;
        private bool told;

        /// <summary>
        /// DesiredAccuracy and MovementThreshold are stored but ignored here, so every track row is
        /// reported. The real Geolocator uses them to choose its source and to hold back reports
        /// for small moves.
        /// </summary>
        public PositionAccuracy DesiredAccuracy { get; set; }
        public uint ReportInterval { get; set; } = 1000;
        public double MovementThreshold { get; set; }
        public event TypedEventHandler<Geolocator, StatusChangedEventArgs>? StatusChanged;

        public event TypedEventHandler<Geolocator, PositionChangedEventArgs>? PositionChanged
        {
            add
            {
                bool first = positionChanged is null;
                positionChanged += value;
                if (!first) return;
                told = false;
                if (track is null) ThreadPool.QueueUserWorkItem(_ => StatusChanged?.Invoke(this, new StatusChangedEventArgs(PositionStatus.NotAvailable)));
                else track.Start(Math.Max(1, ReportInterval), Report);
            }
            remove
            {
                positionChanged -= value;
                if (positionChanged is null) track?.Stop();
            }
        }

        private void Report(string[] row)
        {
            if (!told) { told = true; StatusChanged?.Invoke(this, new StatusChangedEventArgs(PositionStatus.Ready)); }
            var at = new Geopoint(new BasicGeoposition { Longitude = TrackPlayer.Number(row, 0) ?? 0, Latitude = TrackPlayer.Number(row, 1) ?? 0 });
            // This stub stamps each position with the time of replay rather than of a fix, and
            // always reports an accuracy of 5 m.
            var c = new Geocoordinate(at, TrackPlayer.Number(row, 2), TrackPlayer.Number(row, 3), DateTimeOffset.UtcNow, 5);
            positionChanged?.Invoke(this, new PositionChangedEventArgs(new Geoposition(c)));
        }
    }
}

namespace Windows.Devices.Sensors
{
    using Windows.Foundation;

    public sealed class GyrometerReading(double x, double y, double z, DateTimeOffset timestamp)
    {
        public double AngularVelocityX { get; } = x;
        public double AngularVelocityY { get; } = y;
        public double AngularVelocityZ { get; } = z;
        public DateTimeOffset Timestamp { get; } = timestamp;
    }

    public sealed class AccelerometerReading(double x, double y, double z, DateTimeOffset timestamp)
    {
        public double AccelerationX { get; } = x;
        public double AccelerationY { get; } = y;
        public double AccelerationZ { get; } = z;
        public DateTimeOffset Timestamp { get; } = timestamp;
    }

    public sealed class GyrometerReadingChangedEventArgs(GyrometerReading reading) { public GyrometerReading Reading { get; } = reading; }
    public sealed class AccelerometerReadingChangedEventArgs(AccelerometerReading reading) { public AccelerometerReading Reading { get; } = reading; }

    /// <summary>A sensor that replays its columns of SENSORS_TRACK while anyone listens; interval 0 means the default.</summary>
    public abstract class TrackSensor<TSensor, TArgs> where TSensor : TrackSensor<TSensor, TArgs>
    {
        private readonly TrackPlayer track;
        private readonly int column;
        private readonly Func<double, double, double, DateTimeOffset, TArgs> make;
        private TypedEventHandler<TSensor, TArgs>? changed;

        private protected TrackSensor(TrackPlayer track, int column, Func<double, double, double, DateTimeOffset, TArgs> make)
        {
            this.track = track;
            this.column = column;
            this.make = make;
        }

        /// <summary>
        /// This value is fixed at 10 ms here; on real hardware the minimum interval comes from the
        /// sensor.
        /// </summary>
        public uint MinimumReportInterval => 10;
        public uint ReportInterval { get; set; }

        public event TypedEventHandler<TSensor, TArgs>? ReadingChanged
        {
            add
            {
                bool first = changed is null;
                changed += value;
                // A zero interval becomes 50 ms in this stub, and the interval is read only when
                // the first handler is added.
                if (first) track.Start(ReportInterval == 0 ? 50 : ReportInterval, Report);
            }
            remove
            {
                changed -= value;
                if (changed is null) track.Stop();
            }
        }

        private void Report(string[] row) => changed?.Invoke((TSensor)this,
            make(TrackPlayer.Number(row, column) ?? 0, TrackPlayer.Number(row, column + 1) ?? 0, TrackPlayer.Number(row, column + 2) ?? 0, DateTimeOffset.UtcNow));
    }

    public sealed class Gyrometer : TrackSensor<Gyrometer, GyrometerReadingChangedEventArgs>
    {
        private Gyrometer(TrackPlayer track) : base(track, 0, (x, y, z, t) => new(new GyrometerReading(x, y, z, t))) { }
        /// <summary>
        /// Here the result is null unless SENSORS_TRACK names an existing file; the real GetDefault
        /// gives null only when no such sensor is present.
        /// </summary>
        public static Gyrometer? GetDefault() => TrackPlayer.FromVariable("SENSORS_TRACK") is { } t ? new Gyrometer(t) : null;
    }

    public sealed class Accelerometer : TrackSensor<Accelerometer, AccelerometerReadingChangedEventArgs>
    {
        private Accelerometer(TrackPlayer track) : base(track, 3, (x, y, z, t) => new(new AccelerometerReading(x, y, z, t))) { }
        public static Accelerometer? GetDefault() => TrackPlayer.FromVariable("SENSORS_TRACK") is { } t ? new Accelerometer(t) : null;
    }
}
