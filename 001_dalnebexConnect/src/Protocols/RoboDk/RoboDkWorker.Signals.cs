/*
 * Rebuilds the RoboDK worker's signal bindings from its configuration each time CompileSignals
 * runs. It first disarms and clears every binding of the previous compile. It then parses each
 * configured signal's address, records bad, mistyped, duplicated and out-of-range signals as
 * issues, and registers the rest in the store as joint, station-parameter, simulation-speed or
 * program-command signals. Default axis signals and the program feedback are added last, and the
 * collected issues replace the earlier compile issues before they are published.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.RoboDk;

public sealed partial class RoboDkWorker
{
    /// <summary>Why a program start was requested (shown in the feedback and the log).</summary>
    private const string ReasonCommand = "prog:run";
    private const string ReasonOnConnect = "RunProgramOnConnect";
    private const string ReasonLooping = "LoopProgram";

    /// <summary>
    /// Binds the configured signals: axisN → joints (plus default joints up to AxisCount), param:NAME →
    /// polled (read) or written station parameters, simspeed → simulation speed, prog:run/stop →
    /// rising-edge triggers, prog:loop → loop switch. Program signals and the prog feedback exist only
    /// with a configured program name.
    /// </summary>
    private void CompileSignals(RoboDkSettings s)
    {
        // Disarmed before the references are nulled below; after that, the old triggers could no
        // longer be reached to disarm them.
        _runTrigger?.Disarm();
        _stopTrigger?.Disarm();
        ClearStoreSubscriptions();
        // Pending writes are dropped together with the bindings they were queued for.
        _pendingWrites.Clear();
        _axisSignals.Clear();
        _readParams.Clear();
        _writeParams.Clear();
        _speedSignal = null;
        _loopSignal = null;
        _runTrigger = null;
        _stopTrigger = null;
        _feedback = null;

        var issues = new List<SignalIssue>();
        int axisCount = RoboDkAutoSignals.AxisCount(_config);
        bool hasProgram = RoboDkAutoSignals.HasProgram(_config);
        // Case-insensitive, so two addresses that differ only in letter case count as the same
        // channel.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (SignalConfig signal in _config.Signals)
        {
            if (!RoboDkAddressParser.TryParse(signal.ProtocolAddress, out RoboDkAddress address, out string? error))
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.BadAddress, error!));
                continue;
            }
            // Some addresses fix their wire type; a signal whose type carries a direction must
            // then equal it, ignoring case, or it is rejected.
            string? fixedType = address.FixedWireType;
            if (fixedType is not null && SignalDirection.HasDirection(signal.Type)
                && !string.Equals(signal.Type, fixedType, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.TypeMismatch,
                    $"{address.Normalized} is a {fixedType} RoboDK item, got {signal.Type}"));
                continue;
            }
            string wireType = address.EffectiveWireType(signal.Type);
            // An input wire type makes the parameter a written one, fed from store changes, rather
            // than one that is polled.
            bool writes = SignalDirection.IsInput(wireType);
            // Parameters are keyed together with their direction, so one parameter can have one
            // read and one written signal. Two signals reading the same parameter collide on the
            // "|r" key, while one reading and one writing bind side by side. Every other kind uses
            // the bare normalized address.
            if (!seen.Add(address.Normalized + (address.Kind == RoboDkAddressKind.Param ? (writes ? "|w" : "|r") : "")))
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.DuplicateChannel,
                    $"{address.Normalized} is bound by more than one signal"));
                continue;
            }

            switch (address.Kind)
            {
                case RoboDkAddressKind.Axis:
                    // Axes are numbered from 1: with an axis count of 6, axis 7 is rejected, and
                    // axis 1 lands in slot 0 of _axisSignals.
                    if (address.Number > axisCount)
                    {
                        issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.ChannelOutOfRange,
                            $"{address.Normalized} is outside the configured axis count {axisCount}"));
                        continue;
                    }
                    _store.Register(signal.Name, wireType, SignalValues.Default(wireType));
                    _axisSignals[address.Number - 1] = signal.Name;
                    break;

                case RoboDkAddressKind.Param:
                    _store.Register(signal.Name, wireType, SignalValues.Default(wireType));
                    if (writes)
                    {
                        _writeParams[signal.Name] = (address.Param, wireType);
                        // Written parameters and the speed signal subscribe to store changes,
                        // while read parameters are only listed for polling.
                        SubscribeState(signal.Name);
                    }
                    else _readParams.Add((signal.Name, address.Param, wireType));
                    break;

                case RoboDkAddressKind.SimSpeed:
                    _store.Register(signal.Name, wireType, SignalValues.Default(wireType));
                    _speedSignal = signal.Name;
                    SubscribeState(signal.Name);
                    break;

                default:
                    // Every remaining kind is a program command. ProgRun maps to Run, ProgStop to
                    // Stop and any other kind to Loop. Bind reports its own issue, given the text
                    // for a missing program name, and may set the loop signal and the triggers
                    // through the ref fields.
                    SignalIssue? progIssue = ProgramCommandSignals.Bind(_store, StoreUnsubscribes, signal.Name, wireType,
                        address.Kind switch
                        {
                            RoboDkAddressKind.ProgRun => ProgramCommand.Run,
                            RoboDkAddressKind.ProgStop => ProgramCommand.Stop,
                            _ => ProgramCommand.Loop,
                        }, hasProgram, $"{address.Normalized} needs a configured RoboDK program name",
                        () => ShouldWriteToPlc, ref _loopSignal, ref _runTrigger, ref _stopTrigger);
                    if (progIssue is not null) issues.Add(progIssue);
                    break;
            }
        }

        // Receives the axes bound above together with the axis count, so the default joint signals
        // are registered around them.
        AxisSignals.RegisterDefaults(_store, _config.Id, axisCount, _axisSignals);
        _feedback = ProgramCommandSignals.Feedback(_store, _config.Id, RoboDkAutoSignals.ProgramFamily, hasProgram);
        // Runtime issues of the previous bindings are cleared, and this compile's list replaces
        // the old compile issues before they are published.
        _runtimeIssues.Clear();
        _compileIssues = issues;
        PublishIssues();
    }
}
