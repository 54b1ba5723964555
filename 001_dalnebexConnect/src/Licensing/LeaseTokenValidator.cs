/*
 * Declares the claim and result records for lease token checks, plus two thin front ends that pass
 * their arguments to a shared LeaseChainValidator. The entitlement variant passes no holder key
 * and a minimum generation of 1. The seat variant takes both from its caller.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace dalnebex.Connect.Licensing
{
    public sealed record LeaseTokenClaims(
        string Id,
        string InstanceKey,
        string ClientKeyId,
        string PoolId,
        string LicenseId,
        string CustomerId,
        string FloatingJti,
        int TtlSeconds,
        string ProductClass,
        JsonElement? Product,
        string HolderKey,
        long? Generation,
        JsonElement Payload);

    public sealed record LeaseTokenValidationResult(LeaseTokenClaims Claims, string Error)
    {
        /// <summary>
        /// Validity rests on Claims alone; Error is not consulted.
        /// </summary>
        public bool IsValid => Claims != null;
    }

    public sealed partial class LeaseChainValidator
    {
        private readonly FloatingTokenValidator floatingValidator;

        public LeaseChainValidator(IReadOnlyDictionary<string, string> publicKeys = null)
        {
            floatingValidator = new FloatingTokenValidator(null, publicKeys);
        }

        /// <summary>
        /// False when the property is absent or not read as a string by Es256TokenVerifier.String.
        /// Otherwise it is an exact, case-sensitive match.
        /// </summary>
        private static bool EqualsClaim(JsonElement p, string name, string expected) =>
            Es256TokenVerifier.String(p, name, out var v) && v == expected;

        /// <summary>
        /// Present integer values from 0 up to long.MaxValue pass; -1 and 1.5 fail.
        /// </summary>
        private static bool NonnegativeLong(JsonElement p, string name) =>
            p.TryGetProperty(name, out var v) && v.TryGetInt64(out long x) && x >= 0;

    }

    public sealed class EntitlementTokenValidator
    {
        private readonly LeaseChainValidator chain;

        public EntitlementTokenValidator(LeaseChainValidator chain = null)
        {
            // Without an argument, a fresh chain is built with no public key map.
            this.chain = chain ?? new LeaseChainValidator();
        }

        public LeaseTokenValidationResult Validate(
            string floatingToken, string token, string instanceKey, string clientKeyId) =>
            chain.Validate(floatingToken, token, instanceKey, clientKeyId, null, 1);
    }

    public sealed class SeatLeaseTokenValidator
    {
        private readonly LeaseChainValidator chain;

        public SeatLeaseTokenValidator(LeaseChainValidator chain = null)
        {
            this.chain = chain ?? new LeaseChainValidator();
        }

        public LeaseTokenValidationResult Validate(
            string floatingToken,
            string token,
            string instanceKey,
            string clientKeyId,
            string holderKey,
            long minimumGeneration = 1) =>
            chain.Validate(floatingToken, token, instanceKey, clientKeyId, holderKey, minimumGeneration);
    }
}
