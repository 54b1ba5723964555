using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.WandelbotsNova;

public sealed partial class WandelbotsNovaWorker
{
    /// <summary>
    /// Binds the configured signals: axisN → joint slots (plus default axis signals up to AxisCount),
    /// io:NAME → read or write I/O by the signal's direction, prog:run/stop → rising-edge triggers,
    /// prog:loop → the loop switch. Program signals and the prog feedback family exist only with a
    /// program template.
    /// </summary>
    private void CompileSignals(WandelbotsNovaSettings s)
    {
        // Triggers are disarmed and store subscriptions dropped before the maps are cleared, so
        // bindings from the previous compile cannot keep queuing writes or commands.
        _runTrigger?.Disarm();
        _stopTrigger?.Disarm();
        ClearStoreSubscriptions();
        _axisSignals.Clear();
        _readIos.Clear();
        _writeIos.Clear();
        _loopSignal = null;
        _runTrigger = null;
        _stopTrigger = null;
        _feedback = null;

        var issues = new List<SignalIssue>();
        var axisCount = WandelbotsNovaAutoSignals.AxisCount(_config);
        var hasProgram = WandelbotsNovaAutoSignals.HasProgram(_config);
        // Addresses are compared case-insensitively, so "axis1" and "AXIS1" count as the same
        // channel.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var signal in _config.Signals)
        {
            if (!NovaAddressParser.TryParse(signal.ProtocolAddress, out var address, out var error))
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.BadAddress, error!));
                continue;
            }

            var wireType = address.EffectiveWireType(signal.Type);
            // An input-direction signal is one the application sets, so it goes to the write map;
            // every other I/O signal reads from the stream.
            var writes = SignalDirection.IsInput(wireType);
            // I/O addresses skip the duplicate check, so several signals can read or write one
            // controller IO; every other address may be bound only once.
            if (address.Kind != NovaAddressKind.Io && !seen.Add(address.Normalized))
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.DuplicateChannel,
                    $"{address.Normalized} is bound by more than one signal"));
                continue;
            }

            switch (address.Kind)
            {
                case NovaAddressKind.Axis:
                    // Axis numbers are 1-based and capped by the configured axis count. For
                    // example, with 6 axes "axis7" is rejected, and "axis3" fills slot 2.
                    if (address.Number > axisCount)
                    {
                        issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.ChannelOutOfRange,
                            $"{address.Normalized} is outside the configured axis count {axisCount}"));
                        continue;
                    }
                    _store.Register(signal.Name, wireType, SignalValues.Default(wireType));
                    _axisSignals[address.Number - 1] = signal.Name;
                    break;

                case NovaAddressKind.Io:
                    if (!NovaAddressParser.IsIoValueType(wireType))
                    {
                        issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.TypeMismatch,
                            $"{address.Normalized}: type '{wireType}' is no Bool, Int or Float I/O type"));
                        continue;
                    }
                    _store.Register(signal.Name, wireType, SignalValues.Default(wireType));
                    if (writes)
                    {
                        _writeIos[signal.Name] = (address.IoName, wireType);
                        SubscribeState(signal.Name);
                    }
                    else
                    {
                        // One controller IO can feed several signals, each with its own wire type,
                        // so a single stream value fans out to all of them.
                        if (!_readIos.TryGetValue(address.IoName, out var targets))
                            _readIos[address.IoName] = targets = new List<(string Signal, string WireType)>();
                        targets.Add((signal.Name, wireType));
                    }
                    break;

                default:
                    // Bind reports an issue instead of binding when no program template exists. It
                    // sets the loop signal and the run/stop triggers through the ref fields.
                    var progIssue = ProgramCommandSignals.Bind(_store, StoreUnsubscribes, signal.Name, wireType,
                        address.Kind switch
                        {
                            NovaAddressKind.ProgRun => ProgramCommand.Run,
                            NovaAddressKind.ProgStop => ProgramCommand.Stop,
                            _ => ProgramCommand.Loop,
                        }, hasProgram, $"{address.Normalized} needs a configured program template",
                        () => ShouldWriteToPlc, ref _loopSignal, ref _runTrigger, ref _stopTrigger);
                    if (progIssue != null) issues.Add(progIssue);
                    break;
            }
        }

        // This runs after the loop so it sees the slots already taken by configured axis signals.
        AxisSignals.RegisterDefaults(_store, _config.Id, axisCount, _axisSignals);
        _feedback = ProgramCommandSignals.Feedback(_store, _config.Id, WandelbotsNovaAutoSignals.ProgramFamily, hasProgram);

        // Compile issues are replaced on every compile, while runtime issues are kept.
        _compileIssues = issues;
        UpdateCounts();
        PublishIssues();
    }
}
