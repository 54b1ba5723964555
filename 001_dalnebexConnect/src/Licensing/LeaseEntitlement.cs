/*
 * Holds the entitlement and deadline taken from the latest accepted lease token, and shows them to
 * readers only while the deadline is still valid. Adopt replaces both under gate and rejects
 * versions older than the last one seen. CheckExpiry and Lose drop the entitlement. Each of the
 * three raises Changed outside the lock, and only when what readers see has changed.
 */
using System;
using System.Text.Json;

namespace dalnebex.Connect.Licensing
{
    // Deadline and entitlement adopted from a lease token.
    public sealed class LeaseEntitlement : ILicenseEntitlementSource
    {
        private readonly object gate = new();
        private LicenseEntitlement current;
        private LeaseDeadline deadline;
        private long revision;
        public bool IsRemote => true;
        public event Action Changed;

        /// <summary>
        /// Non-null until the first Adopt, which clears it to null.
        /// </summary>
        public string Error { get; internal set; } = DalneBexLicensing.AG.aAh();
        public string Server { get; internal set; }
        public DateTimeOffset? Deadline
        {
            get
            {
                lock (gate)
                {
                    // Null when no lease is held. An expired lease reports the current time,
                    // because Utc clamps remaining time at zero.
                    return deadline?.Utc;
                }
            }
        }

        // Expiry is enforced at consumption: a stale deadline never entitles.
        public LicenseEntitlement Current
        {
            get
            {
                lock (gate)
                {
                    return deadline?.Valid == true ? current : null;
                }
            }
        }

        internal void Adopt(LeaseTokenClaims claims, LeaseDeadline next, long version)
        {
            var payload = claims.Payload;
            string type = payload.GetProperty(DalneBexLicensing.AG.Ajf()).GetString();
            ConnectLicenseProduct product = claims.ProductClass switch
            {
                var p when p == DalneBexLicensing.AG.aBs() => ConnectLicenseProduct.Legacy,
                var p when p == DalneBexLicensing.AG.aCi() => ConnectLicenseProduct.WebCommercial,
                var p when p == DalneBexLicensing.AG.aBt() => ConnectLicenseProduct.ConnectInterface,
                _ => ConnectLicenseProduct.Unknown
            };
            var state = type == DalneBexLicensing.AG.aBX() ? LicenseState.LicensedLifetime
                : type == DalneBexLicensing.AG.aCL() ? LicenseState.LicensedAnnual
                : LicenseState.Degraded;
            // A type equal to aDc is reported with the aCL string, yet its state is still chosen
            // from the unmapped type.
            string wire = type == DalneBexLicensing.AG.aDc() ? DalneBexLicensing.AG.aCL() : type;
            LicenseEntitlement next_entitlement = new(
                state,
                wire,
                claims.LicenseId,
                payload.TryGetProperty(DalneBexLicensing.AG.ain(), out var e) ? e.GetDateTimeOffset() : null,
                payload.GetProperty(DalneBexLicensing.AG.Aib()).GetInt32(),
                payload.GetProperty(DalneBexLicensing.AG.Ahh()).GetInt64(),
                payload.GetProperty(DalneBexLicensing.AG.Ahi()).GetInt64(),
                product,
                claims.Product?.GetRawText());
            bool changed;
            lock (gate)
            {
                // Only a strictly older version is dropped, and an equal one is adopted again.
                // With revision 5, version 4 returns here and version 5 proceeds.
                if (version < revision)
                {
                    return;
                }

                revision = version;
                // LicenseId and ExpiresAt in the old value are replaced before comparing, so a
                // renewal that changes only those two does not raise Changed. The old deadline is
                // tested before it is overwritten.
                changed = current is null || !(deadline?.Valid == true) ||
                    current with { LicenseId = next_entitlement.LicenseId, ExpiresAt = next_entitlement.ExpiresAt } != next_entitlement;
                current = next_entitlement;
                deadline = next;
                Error = null;
            }
            if (changed)
            {
                Changed?.Invoke();
            }
        }

        internal void CheckExpiry()
        {
            bool expired;
            lock (gate)
            {
                expired = current is not null && deadline?.Valid != true;
                if (expired)
                {
                    current = null;
                    // An error that is already set is kept. The expiry message is used only when
                    // Error is null.
                    Error ??= DalneBexLicensing.AG.aAi();
                }
            }
            if (expired)
            {
                Changed?.Invoke();
            }
        }

        internal void Lose(string error)
        {
            bool had;
            lock (gate)
            {
                had = current is not null;
                current = null;
                deadline = null;
                Error = error;
            }
            // Changed fires only when an entitlement was held, though deadline and Error are reset
            // in every case.
            if (had)
            {
                Changed?.Invoke();
            }
        }
    }
}
