using System;
using System.Collections.Generic;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers
{
    /// <summary>The program command an address names: prog:run, prog:stop or prog:loop.</summary>
    internal enum ProgramCommand { Run, Stop, Loop }

    /// <summary>
    /// The prog:run / prog:stop / prog:loop bindings of the robot workers that start one configured
    /// program (RoboDK, Wandelbots NOVA): run and stop are rising-edge triggers behind the write gate,
    /// loop is a switch the worker reads; all exist only with a configured program.
    /// </summary>
    internal static class ProgramCommandSignals
    {
        /// <summary>
        /// Binds one program command signal, or returns the issue when the interface has no program.
        /// </summary>
        public static SignalIssue? Bind(SignalStore store, ICollection<Action> unsubscribes, string signal,
            string wireType, ProgramCommand command, bool hasProgram, string noProgramMessage, Func<bool> gateOpen,
            ref string? loopSignal, ref CommandTrigger<bool>? runTrigger, ref CommandTrigger<bool>? stopTrigger)
        {
            // Without a program the signal is never registered; the caller gets a BadAddress issue
            // with the given message instead.
            if (!hasProgram) return new SignalIssue(signal, SignalIssueKinds.BadAddress, noProgramMessage);
            store.Register(signal, wireType, false);
            // Loop gets no trigger and no subscription. The worker only reads the stored value, so
            // loopSignal records the name.
            if (command == ProgramCommand.Loop)
            {
                loopSignal = signal;
                return null;
            }
            // The snapshot is always true, so gateOpen alone decides whether an edge is admitted.
            var trigger = new CommandTrigger<bool>(signal, gateOpen, () => true);
            // The unsubscribe handle goes to the caller's list so the subscription can be dropped
            // along with the others.
            unsubscribes.Add(store.Subscribe(signal, trigger.OnValue));
            if (command == ProgramCommand.Run) runTrigger = trigger;
            else stopTrigger = trigger;
            return null;
        }

        /// <summary>The busy/ok/error feedback of the program family, registered; null without a program.</summary>
        public static CommandFeedback? Feedback(SignalStore store, string interfaceId, string family, bool hasProgram)
        {
            // Without a program there is no feedback family, and nothing is registered in the
            // store.
            if (!hasProgram) return null;
            var feedback = new CommandFeedback(interfaceId, family);
            feedback.Register(store);
            return feedback;
        }
    }
}
