/*
 * Derives a license entitlement from the claims in a local LicenseStore, recomputed on every read
 * of Current, so the change event does nothing. Evaluate maps the license type to a state, then
 * sets signal and byte caps from the claims with fallbacks.
 */
using System;

namespace dalnebex.Connect.Licensing
{
    public sealed class LocalTokenEntitlement : ILicenseEntitlementSource
    {
        private readonly LicenseStore store;
        public LocalTokenEntitlement(LicenseStore store)
        {
            this.store = store;
        }

        public bool IsRemote => false;
        public LicenseEntitlement Current => Evaluate(store.Snapshot.Claims);

        internal LicenseEntitlement Evaluate(LicenseClaims claims)
        {
            if (claims == null)
            {
                return null;
            }
            // The current time comes from the store's GetEffectiveNow, given the claim's sign
            // date, rather than from a clock here.
            DateTimeOffset effective = store.GetEffectiveNow(claims.SignDate);
            LicenseState state = claims.LicenseType switch
            {
                ConnectLicenseType.Community => LicenseState.LicensedCommunity,
                ConnectLicenseType.Lifetime => LicenseState.LicensedLifetime,
                _ => effective > claims.ExpiresAt!.Value.AddDays(30) ? LicenseState.Expired : LicenseState.LicensedAnnual
            };
            bool media = state == LicenseState.LicensedCommunity || state == LicenseState.Degraded;
            int signals = state == LicenseState.Degraded ? 20 : claims.MaxSignals;
            // ConnectInterface is uncapped for live states.
            bool uncapped = claims.Product == ConnectLicenseProduct.ConnectInterface
                && state is LicenseState.LicensedAnnual or LicenseState.LicensedLifetime;
            if (uncapped)
            {
                signals = int.MaxValue;
            }
            return new LicenseEntitlement(
               state,
                claims.LicenseType.ToString().ToLowerInvariant(),
                claims.LicenseId,
                claims.ExpiresAt,
                signals,
                state == LicenseState.Degraded ? 25L * 1024 * 1024 : claims.CadMaxBytes ?? (media ? 25L * 1024 * 1024 : 0),
                state == LicenseState.Degraded ? 12L * 1024 * 1024 : claims.JtMaxBytes ?? (media ? 12L * 1024 * 1024 : 0),
                claims.Product,
                claims.ProductRaw);
        }

        public event Action Changed { add { } remove { } }
    }
}
