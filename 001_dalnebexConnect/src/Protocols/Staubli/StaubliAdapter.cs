
/*
 * A client seam that reads joint angles in radians per robot index, physical IO and a running
 * flag, plus the three address kinds.
 */
namespace dalnebex.Connect.Protocols.Staubli;

internal interface IStaubliClient : IDisposable
{
    string LicenseState { get; }
    void Connect(Config.StaubliSettings settings);
    double[] ReadJointRadians(int robotIndex);
    StaubliPhysicalIo[] GetAllPhysicalIos();
    double[] ReadIos(string[] names);
    bool ReadRunning();
}

internal enum StaubliAddressKind { Axis, Io, Status }
