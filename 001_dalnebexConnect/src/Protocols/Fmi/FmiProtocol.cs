/*
 * Declares the native co-simulation master that the FMI protocol drives. MasterCreate returns a
 * long handle, and every other call except IsAvailable takes it. AddFmu returns an index through
 * an out parameter, and each variable is then addressed by that index plus a uint value reference.
 * Most calls return an int, and the Get calls deliver their values through out parameters.
 */
namespace dalnebex.Connect.Protocols.Fmi;

/// <summary>Native FMI co-simulation master used by the FMI protocol.</summary>
public interface IFmiNative
{
    bool IsAvailable { get; }
    long MasterCreate();
    int MasterDestroy(long master);
    int AddFmu(long master, string fmuDirectory, out int fmuIndex);
    int Setup(long master, double startTime, double tolerance);
    int Step(long master, double dt);
    void Terminate(long master);
    int SetReal(long master, int fmu, uint vr, double value);
    int SetInt(long master, int fmu, uint vr, int value);
    int SetBool(long master, int fmu, uint vr, bool value);
    int GetReal(long master, int fmu, uint vr, out double value);
    int GetInt(long master, int fmu, uint vr, out int value);
    int GetBool(long master, int fmu, uint vr, out bool value);
    int SetString(long master, int fmu, uint vr, string value);
    int GetString(long master, int fmu, uint vr, out string value);
    string DrainLog(long master);
    int SetStartReal(long master, int fmu, uint vr, double value);
    int SetStartInt(long master, int fmu, uint vr, int value);
    int SetStartBool(long master, int fmu, uint vr, bool value);
    int SetStartString(long master, int fmu, uint vr, string value);
}
