namespace dalnebex.Connect.Core;

public enum PortOwner { Free, Connect, Foreign }

public interface IProcFs
{
    string BootId();
    ProcStat? ReadStat(int pid);
    string ReadExe(int pid);
    IReadOnlyList<string> ReadCmdline(int pid);
    /// <summary>Real UID of <paramref name="pid"/>, null when unreadable or the process is gone.</summary>
    int? ReadUid(int pid);
    IReadOnlyList<int> ListPids();
    int CurrentUid { get; }
    int CurrentPgid { get; }
    /// <summary>
    /// KillGroup takes a process group id and Kill takes a single pid, so don't swap the two.
    /// </summary>
    void KillGroup(int pgid);
    void Kill(int pid);
}
