/*
 * Rebuilds the worker's signal bindings from scratch on each call. It first drops every binding,
 * trigger and queued write from the previous compile. Each configured signal is then parsed,
 * checked for wire type, duplicates and axis range, registered in the store, and routed by address
 * kind into the worker's fields. Move setpoints, the move triggers and the shared move feedback
 * are registered only when a Move_Joint or Move_Cartesian signal is bound. The collected issues
 * are stored and published.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.IgusRebel;

public sealed partial class IgusRebelWorker
{
    /// <summary>
    /// Builds the signal topology from the configuration: joint and digital output feedback, the
    /// override / active / GSIG state writes and the two move triggers with their setpoints and
    /// busy/done/error feedback. Settings-driven Override/Active are sent once after connecting when
    /// no signal is bound to them.
    /// </summary>
    private void CompileSignals(IgusRebelSettings settings)
    {
        // The old triggers are disarmed while the fields still reference them; the fields are
        // nulled a few lines below.
        _moveJoint?.Disarm();
        _moveCart?.Disarm();
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        _lastSent.Clear();
        _axisSignals.Clear();
        _outSignals.Clear();
        _gsigByName.Clear();
        _overrideSignal = null;
        _activeSignal = null;
        _moveJoint = null;
        _moveCart = null;
        _feedback = null;
        _poseSetpoints = null;
        _jointSetpoints = Array.Empty<string>();
        // Volatile.Write makes the reset visible to other threads that read the flag.
        Volatile.Write(ref _moveBusy, false);

        var issues = new List<SignalIssue>();
        var axisCount = IgusRebelAutoSignals.AxisCount(_config);
        // Keys are Normalized addresses, so spellings such as "GSIG_05" and "gsig5" both become
        // "gsig5" and count as one channel.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? moveJointSignal = null, moveCartSignal = null;

        foreach (var signal in _config.Signals)
        {
            if (!IgusRebelAddressParser.TryParse(signal.ProtocolAddress, out var address, out var error))
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.BadAddress, error!));
                continue;
            }
            // The check runs only when the configured type carries a direction; for example, axis3
            // configured as PLCInputFloat is rejected because axes are PLCOutputFloat.
            if (SignalDirection.HasDirection(signal.Type)
                && !string.Equals(signal.Type, address.WireType, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.TypeMismatch,
                    $"{address.Normalized} is {address.WireType} on the wire, got {signal.Type}"));
                continue;
            }
            // The first signal bound to a channel keeps it; each later one is reported and
            // skipped.
            if (!seen.Add(address.Normalized))
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.DuplicateChannel,
                    $"{address.Normalized} is bound by more than one signal"));
                continue;
            }
            // The parser accepts up to JointCount axes, but the configured axis count can be
            // lower: with 4 axes, axis5 is rejected here.
            if (address.Kind == IgusAddressKind.Axis && address.Number > axisCount)
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.ChannelOutOfRange,
                    $"{address.Normalized} is outside the configured axis count {axisCount}"));
                continue;
            }

            var wireType = address.WireType;
            // The store entry uses the address's wire type, not signal.Type, so a signal with no
            // direction still gets the fixed wire type.
            _store.Register(signal.Name, wireType, SignalValues.Default(wireType));
            switch (address.Kind)
            {
                case IgusAddressKind.Axis:
                    // Slots are 0-based, so axis1 fills slot 0.
                    _axisSignals[address.Number - 1] = signal.Name;
                    break;
                case IgusAddressKind.DigitalOut:
                    // Bit is Number - 1, so dout1 maps to bit 0.
                    _outSignals.Add((signal.Name, address.Bit));
                    break;
                case IgusAddressKind.GlobalSignal:
                    _gsigByName[signal.Name] = address.Number;
                    SubscribeState(signal.Name);
                    break;
                case IgusAddressKind.Override:
                    _overrideSignal = signal.Name;
                    SubscribeState(signal.Name);
                    break;
                case IgusAddressKind.Active:
                    _activeSignal = signal.Name;
                    SubscribeState(signal.Name);
                    break;
                case IgusAddressKind.MoveJoint:
                    moveJointSignal = signal.Name;
                    break;
                default:
                    moveCartSignal = signal.Name;
                    break;
            }
        }

        // This runs after the loop, so _axisSignals already holds every configured axis binding.
        AxisSignals.RegisterDefaults(_store, _config.Id, axisCount, _axisSignals);

        if (moveJointSignal is not null)
        {
            _jointSetpoints = IgusRebelAutoSignals.JointSetpointNames(_config);
            foreach (var name in _jointSetpoints) _store.Register(name, IgusRebelAddressParser.SetpointType, 0f);
            // The lambda captures this local rather than the field, so it keeps reading this
            // compile's names even if a later compile reassigns _jointSetpoints.
            var names = _jointSetpoints;
            // ShouldWriteToPlc is read through a delegate, so the gate is evaluated when the
            // trigger fires rather than at compile time.
            _moveJoint = new CommandTrigger<float[]>(moveJointSignal, () => ShouldWriteToPlc, () => ReadJointSetpoints(names));
            StoreUnsubscribes.Add(_store.Subscribe(moveJointSignal, _moveJoint.OnValue));
        }
        if (moveCartSignal is not null)
        {
            var pose = new PoseSignals(IgusRebelAutoSignals.PoseSetpointPrefix(_config));
            pose.Register(_store, IgusRebelAddressParser.SetpointType);
            _poseSetpoints = pose;
            _moveCart = new CommandTrigger<Pose>(moveCartSignal, () => ShouldWriteToPlc, () => pose.Read(_store));
            StoreUnsubscribes.Add(_store.Subscribe(moveCartSignal, _moveCart.OnValue));
        }
        if (_moveJoint is not null || _moveCart is not null)
        {
            // Both triggers share one feedback family, and it is registered once.
            _feedback = new CommandFeedback(_config.Id, IgusRebelAutoSignals.MoveFamily);
            _feedback.Register(_store);
        }

        // The settings value is sent only when no signal owns the channel; Active also requires
        // ActivateOnConnect.
        _sendSettingsOverride = _overrideSignal is null;
        _sendSettingsActive = _activeSignal is null && settings.ActivateOnConnect;
        _compileIssues = issues;
        SetSignalIssues(issues);
    }
}
