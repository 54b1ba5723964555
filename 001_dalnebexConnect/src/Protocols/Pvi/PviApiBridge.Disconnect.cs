namespace dalnebex.Connect.Protocols.Pvi;

internal sealed partial class PviApiBridge
{
    /// <summary>
    /// Disconnects a cpu: its variables first, then its tasks, then the cpu object itself. The objects stay
    /// registered (a later <see cref="RemoveCpuCore"/> removes them).
    /// </summary>
    private void DisconnectCpuCore(CpuEntry cpu)
    {
        // Iterates a copy of the ids, and skips ids no longer in _vars; each step runs through
        // TryRun so one failure does not stop the rest.
        foreach (long varId in cpu.Variables.ToList())
        {
            if (_vars.TryGetValue(varId, out VarEntry? entry))
                TryRun(entry.Variable.Disconnect, "DisconnectVariable:" + entry.Name);
        }

        foreach ((long _, string taskName, BR.AN.PviServices.Task task) in cpu.Tasks.Values)
            TryRun(task.Disconnect, "DisconnectTask:" + taskName);

        TryRun(cpu.Cpu.Disconnect, "DisconnectCpu:" + cpu.Name);
    }
}
