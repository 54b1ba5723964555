// Stand-in for the UnderAutomation Stäubli driver (UnderAutomation.Staubli, not served by NuGet): the
// controller object, its connection parameters and the SOAP calls the gateway makes (joint position,
// physical I/O list and values, VAL 3 applications), over an in-memory controller image. No licence key
// ships with the gateway, so the driver's licence stays unregistered and Connect refuses with
// InvalidLicenseException, as the licensed driver does.
using UnderAutomation.Staubli.License;
using UnderAutomation.Staubli.Soap;
using UnderAutomation.Staubli.Soap.Data;

namespace UnderAutomation.Staubli
{
    public enum LicenseState { Unregistered, Invalid, Licensed }

    public sealed class LicenseInformation
    {
        internal LicenseInformation(LicenseState state) => State = state;
        public LicenseState State { get; }
    }

    public sealed class SoapConnectParameters
    {
        public bool Enable { get; set; }
        public int Port { get; set; } = 5653;
        public string User { get; set; } = "default";
        public string Password { get; set; } = "";
    }

    public sealed class FileConnectParameters
    {
        public bool Enable { get; set; }
    }

    public sealed class ConnectionParameters
    {
        public string Address { get; set; } = "";
        public bool PingBeforeConnect { get; set; } = true;
        public SoapConnectParameters Soap { get; } = new();
        public FileConnectParameters File { get; } = new();
    }

    public sealed class StaubliController
    {
        private ControllerImage? _image;

        public StaubliController() => Soap = new SoapClient(() => _image);

        /// <summary>No licence is registered in this build.</summary>
        public static LicenseInformation LicenseInfo { get; } = new(LicenseState.Unregistered);

        public SoapClient Soap { get; }

        public void Connect(ConnectionParameters parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            if (LicenseInfo.State != LicenseState.Licensed)
                throw new InvalidLicenseException("UnderAutomation Staubli licence is " + LicenseInfo.State);
            if (string.IsNullOrWhiteSpace(parameters.Address))
                throw new ArgumentException("Address must not be empty", nameof(parameters));
            if (!parameters.Soap.Enable)
                throw new InvalidOperationException("No service enabled");
            _image = new ControllerImage();
        }

        public void Disconnect() => _image = null;
    }
}

namespace UnderAutomation.Staubli.Soap
{
    using UnderAutomation.Staubli.Soap.Data;

    /// <summary>The controller as the SOAP server reports it.</summary>
    internal sealed class ControllerImage
    {
        public readonly object Sync = new();
        public readonly List<double[]> Joints = [new double[6]];
        public readonly List<PhysicalIo> Ios = [];
        public readonly Dictionary<string, double> IoValues = new(StringComparer.Ordinal);
        public readonly List<ValApplication> Applications = [];
    }

    public sealed class SoapClient
    {
        private readonly Func<ControllerImage?> _image;
        internal SoapClient(Func<ControllerImage?> image) => _image = image;

        private ControllerImage Image => _image() ?? throw new InvalidOperationException("SOAP client not connected");

        /// <summary>Current joint position of one arm, in radians.</summary>
        public double[] GetCurrentJointPosition(int robot)
        {
            var image = Image;
            lock (image.Sync)
            {
                if (robot < 0 || robot >= image.Joints.Count) throw new ArgumentOutOfRangeException(nameof(robot));
                return (double[])image.Joints[robot].Clone();
            }
        }

        public PhysicalIo[] GetAllPhysicalIos()
        {
            var image = Image;
            lock (image.Sync) return image.Ios.ToArray();
        }

        /// <summary>Reads physical I/O values by name; unknown names come back with an error state.</summary>
        public PhysicalIoValue[] ReadIos(string[] names)
        {
            var image = Image;
            lock (image.Sync)
                return names.Select(name => image.IoValues.TryGetValue(name, out var value)
                    ? new PhysicalIoValue(PhysicalIoError.NoError, value)
                    : new PhysicalIoValue(PhysicalIoError.InvalidName, 0)).ToArray();
        }

        public ValApplication[] GetValApplications()
        {
            var image = Image;
            lock (image.Sync) return image.Applications.ToArray();
        }
    }
}

namespace UnderAutomation.Staubli.Soap.Data
{
    public enum PhysicalIoError { NoError, InvalidName, InvalidType }

    public sealed record PhysicalIo(string Name, string TypeStr);

    public sealed record PhysicalIoValue(PhysicalIoError State, double Value);

    public sealed record ValApplication(string Name, bool IsRunning);
}

namespace UnderAutomation.Staubli.License
{
    public sealed class InvalidLicenseException : Exception
    {
        public InvalidLicenseException(string message) : base(message) { }
    }
}
