// Stand-in for the UnderAutomation Yaskawa driver (UnderAutomation.Yaskawa, not served by NuGet): the robot
// object, its connection parameters and the High Speed Ethernet Server calls the gateway makes, over an
// in-memory controller image. No licence key ships with the gateway, so the driver's licence stays
// unregistered and Connect refuses with InvalidLicenseException, as the licensed driver does.
using UnderAutomation.Yaskawa.License;

namespace UnderAutomation.Yaskawa
{
    public enum LicenseState { Unregistered, Invalid, Licensed }

    public sealed class LicenseInformation
    {
        internal LicenseInformation(LicenseState state) => State = state;
        public LicenseState State { get; }
    }

    public sealed class HighSpeedEServerConnectParameters
    {
        public bool Enable { get; set; }
        public int DataPort { get; set; } = 10040;
        public int DataTimeoutMilliseconds { get; set; } = 1000;
    }

    public sealed class ServiceConnectParameters
    {
        public bool Enable { get; set; }
    }

    public sealed class ConnectParameters
    {
        public string IP { get; set; } = "";
        public bool PingBeforeConnect { get; set; } = true;
        public HighSpeedEServerConnectParameters HighSpeedEServer { get; } = new();
        public ServiceConnectParameters EServer { get; } = new();
        public ServiceConnectParameters Http { get; } = new();
        public ServiceConnectParameters Ftp { get; } = new();
    }

    public sealed class RobotJointPosition
    {
        internal RobotJointPosition(int[] axes) => Axes = axes;
        public int[] Axes { get; }
    }

    public sealed class StatusInformation
    {
        public bool ServoOn { get; init; }
        public bool Running { get; init; }
        public bool Alarming { get; init; }
        public bool InHoldStatusByCommand { get; init; }
        public bool InHoldStatusExternally { get; init; }
        public bool InHoldStatusPendant { get; init; }
        public bool Teach { get; init; }
        public bool Play { get; init; }
    }

    /// <summary>A read result: the values read from the controller.</summary>
    public sealed class ReadResult<T>
    {
        internal ReadResult(T value) => Value = value;
        public T Value { get; }
    }

    /// <summary>The controller as the driver sees it: pulses, status bits, the I/O byte map and the B/I/D/R
    /// variable banks.</summary>
    internal sealed class ControllerImage
    {
        public readonly object Sync = new();
        public readonly int[] Pulses = new int[8];
        public StatusInformation Status = new();
        public readonly Dictionary<int, byte> Io = new();
        public readonly Dictionary<int, byte> B = new();
        public readonly Dictionary<int, short> I = new();
        public readonly Dictionary<int, int> D = new();
        public readonly Dictionary<int, float> R = new();
    }

    public sealed class HighSpeedEServerClient
    {
        private readonly Func<ControllerImage> _image;
        internal HighSpeedEServerClient(Func<ControllerImage> image) => _image = image;

        private ControllerImage Image => _image() ?? throw new InvalidOperationException("Not connected");

        public RobotJointPosition GetRobotJointPosition()
        {
            var image = Image;
            lock (image.Sync) return new RobotJointPosition((int[])image.Pulses.Clone());
        }

        public StatusInformation GetStatusInformation()
        {
            var image = Image;
            lock (image.Sync) return image.Status;
        }

        /// <summary>Reads count I/O bytes from the signal number firstByte on.</summary>
        public ReadResult<byte[]> ReadIO(int firstByte, int count) => Read(Image.Io, firstByte, count);

        /// <summary>Writes network input groups (signal bytes 2701.. on), one byte per group.</summary>
        public void WriteIoNetworkInput(ushort firstGroup, byte[] values)
        {
            if (firstGroup < 1 || firstGroup + values.Length - 1 > 256)
                throw new ArgumentOutOfRangeException(nameof(firstGroup));
            Write(Image.Io, 2700 + firstGroup, values);
        }

        public ReadResult<byte[]> ReadByte(int index, int count) => Read(Image.B, index, count);
        public ReadResult<short[]> ReadInteger(int index, int count) => Read(Image.I, index, count);
        public ReadResult<int[]> ReadDoubleInteger(int index, int count) => Read(Image.D, index, count);
        public ReadResult<float[]> ReadReal(int index, int count) => Read(Image.R, index, count);

        public void WriteByte(int index, byte[] values) => Write(Image.B, index, values);
        public void WriteInteger(int index, short[] values) => Write(Image.I, index, values);
        public void WriteDoubleInteger(int index, int[] values) => Write(Image.D, index, values);
        public void WriteReal(int index, float[] values) => Write(Image.R, index, values);

        private ReadResult<T[]> Read<T>(Dictionary<int, T> bank, int first, int count) where T : struct
        {
            if (first < 0 || count < 1) throw new ArgumentOutOfRangeException(nameof(count));
            lock (Image.Sync)
            {
                var values = new T[count];
                for (int i = 0; i < count; i++)
                    bank.TryGetValue(first + i, out values[i]);
                return new ReadResult<T[]>(values);
            }
        }

        private void Write<T>(Dictionary<int, T> bank, int first, T[] values) where T : struct
        {
            if (first < 0 || values.Length == 0) throw new ArgumentOutOfRangeException(nameof(first));
            lock (Image.Sync)
                for (int i = 0; i < values.Length; i++)
                    bank[first + i] = values[i];
        }
    }

    public sealed class YaskawaRobot
    {
        private ControllerImage? _image;

        public YaskawaRobot() => HighSpeedEServer = new HighSpeedEServerClient(() => _image!);

        /// <summary>No licence is registered in this build.</summary>
        public static LicenseInformation LicenseInfo { get; } = new(LicenseState.Unregistered);

        public HighSpeedEServerClient HighSpeedEServer { get; }

        public bool Enabled => _image != null;

        public void Connect(ConnectParameters parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            if (LicenseInfo.State != LicenseState.Licensed)
                throw new InvalidLicenseException("UnderAutomation Yaskawa licence is " + LicenseInfo.State);
            if (string.IsNullOrWhiteSpace(parameters.IP))
                throw new ArgumentException("IP must not be empty", nameof(parameters));
            if (!parameters.HighSpeedEServer.Enable)
                throw new InvalidOperationException("No service enabled");
            _image = new ControllerImage();
        }

        public void Disconnect() => _image = null;
    }
}

namespace UnderAutomation.Yaskawa.License
{
    public sealed class InvalidLicenseException : Exception
    {
        public InvalidLicenseException(string message) : base(message) { }
    }
}
