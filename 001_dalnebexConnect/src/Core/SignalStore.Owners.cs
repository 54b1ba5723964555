using System;
using System.Collections.Generic;
using System.Linq;

namespace dalnebex.Connect.Core
{
    public sealed partial class SignalStore
    {
        /// <summary>
        /// Admit the names an interface owns (all or nothing under the signal limit), see
        /// <see cref="AdmitOwned"/>.
        /// </summary>
        public SignalAdmissionResult TryAdmitOwnedSignals(string ownerId, IEnumerable<string> names)
            => AdmitOwned(ownerId, names);

        /// <summary>Admit the names an interface is about to declare (discovery import).</summary>
        public SignalAdmissionResult AdmitSignals(string interfaceId, IEnumerable<string> names)
            => AdmitOwned(interfaceId, names);

        /// <summary>Release every admission an owner holds, see <see cref="RemoveOwner"/>.</summary>
        public void ReleaseOwnedSignals(string ownerId) => RemoveOwner(ownerId);

        /// <summary>
        /// Batch admission for the Set paths: already-admitted names pass; the rest are admitted
        /// unowned only when all of them fit under the limit, otherwise nothing is admitted.
        /// </summary>
        private SignalAdmissionResult Admit(IEnumerable<string> names)
        {
            // Duplicates collapse first, so a name given twice counts once against the limit.
            var distinct = names.Distinct(StringComparer.Ordinal).ToArray();
            // A single blank name rejects the whole batch, and the first blank is reported.
            // AdmitOwned drops blanks instead.
            if (distinct.Any(string.IsNullOrWhiteSpace))
            {
                return SignalAdmissionResult.Invalid(distinct.First(string.IsNullOrWhiteSpace));
            }
            // This lock-free fast path applies when every name is already admitted; nothing
            // changes.
            if (distinct.All(_admitted.ContainsKey))
            {
                return SignalAdmissionResult.Success(_maxSignals(), _admitted.Count);
            }
            lock (_admissionLock)
            {
                // The set is recomputed under the lock, because another thread may have admitted
                // some of these names since the check above.
                var notYetAdmitted = distinct.Where(name => !_admitted.ContainsKey(name)).ToArray();
                var limit = _maxSignals();
                // The long sum cannot overflow when the limit is int.MaxValue. Example: 10
                // admitted, 3 new, limit 12 gives 13 > 12, so nothing is added.
                if ((long)_admitted.Count + notYetAdmitted.Length > limit)
                {
                    return AdmissionRejected(limit, notYetAdmitted);
                }
                foreach (var name in notYetAdmitted)
                {
                    _admitted.TryAdd(name, 0);
                    // Unowned entries keep these names admitted when an owner later releases them.
                    _unownedAdmissions.Add(name);
                }
                return SignalAdmissionResult.Success(limit, _admitted.Count);
            }
        }
    }
}
