using System.Text.Json;
using dalnebex.Connect.LicenseServer;

namespace dalnebex.Connect.Licensing
{
    public sealed partial class LeaseChainValidator
    {
        /// <summary>
        /// Validates a server proof against its chain root: the vendor-signed floating token (without machine
        /// binding) names the server key; the proof must be signed by that key and bound to this instance, client,
        /// pool, token, holder and a generation not older than <paramref name="minimumGeneration"/>.
        /// </summary>
        public LeaseTokenValidationResult Validate(string rootToken, string token, string instanceKey, string clientKeyId,
            string holderKey, long minimumGeneration)
        {
            // The root is validated without machine binding. Its signature and entitlement checks
            // still apply.
            var root = floatingValidator.ValidateChainRoot(rootToken);
            if (!root.IsValid) return new LeaseTokenValidationResult(null, root.Error ?? "Invalid license token.");
            var floating = root.Floating!;
            // The server key comes from the vendor-signed root, so only a proof signed by that
            // licence's server verifies.
            if (floating.Claims.ServerKey is not { } serverKey || !FloatingTokenValidator.TryPublicKey(serverKey, out var pem))
                return new LeaseTokenValidationResult(null, "The floating license names no valid server key.");
            // A null holderKey selects the entitlement proof. Otherwise the seat lease proof is
            // used, and algorithm, audience and required claims differ between the two.
            var lease = holderKey is not null;
            var verified = Es256TokenVerifier.Verify(token,
                lease ? LeaseServerProof.Algorithm : FloatingEntitlementServerProof.Algorithm,
                new Dictionary<string, string>(StringComparer.Ordinal) { [string.Empty] = pem }, out var failure);
            if (verified is null) return new LeaseTokenValidationResult(null, failure);
            var p = verified.Payload;
            // Every binding must match exactly. customerId is checked only when the root names a
            // customer. timeoutSeconds must exceed 10.
            if (!EqualsClaim(p, "use", lease ? LeaseServerProof.Audience : FloatingEntitlementServerProof.Audience)
                || !EqualsClaim(p, "instanceKey", instanceKey)
                || !EqualsClaim(p, "clientKeyId", clientKeyId)
                || !EqualsClaim(p, "pool", floating.PoolId)
                || !EqualsClaim(p, "licenseId", floating.Claims.LicenseId)
                || !EqualsClaim(p, "floatingJti", floating.Claims.TokenId)
                || (floating.Claims.CustomerId is { } customer && !EqualsClaim(p, "customerId", customer))
                || !Es256TokenVerifier.String(p, "class", out var productClass)
                || !p.TryGetProperty("timeoutSeconds", out var ttlElement) || !ttlElement.TryGetInt32(out var ttl) || ttl <= 10)
                return new LeaseTokenValidationResult(null, "The license server proof does not match this client.");
            string id;
            long? generation = null;
            if (lease)
            {
                if (!EqualsClaim(p, "holderKey", holderKey) || !NonnegativeLong(p, "generation") || !Es256TokenVerifier.String(p, "leaseId", out id))
                    return new LeaseTokenValidationResult(null, "The lease proof does not match this holder.");
                // NonnegativeLong has already confirmed an Int64 here, so GetInt64 cannot throw.
                generation = p.GetProperty("generation").GetInt64();
                // An older generation is refused, while an equal one is accepted.
                if (generation < minimumGeneration)
                    return new LeaseTokenValidationResult(null, "The lease proof is older than the held lease.");
            }
            else
            {
                // These claims are checked only for presence and type. Callers read their values
                // from Payload.
                if (!Es256TokenVerifier.String(p, "entitlementId", out id)
                    || !Es256TokenVerifier.String(p, "licenseType", out _)
                    || !p.TryGetProperty("maxSignals", out var signals) || !signals.TryGetInt32(out _)
                    || !NonnegativeLong(p, "cadMaxBytes") || !NonnegativeLong(p, "jtMaxBytes"))
                    return new LeaseTokenValidationResult(null, "The entitlement proof is incomplete.");
            }
            // Cloned so the product outlives the verified payload.
            JsonElement? product = p.TryGetProperty("product", out var productElement) ? productElement.Clone() : null;
            return new LeaseTokenValidationResult(new LeaseTokenClaims(id, instanceKey, clientKeyId, floating.PoolId,
                floating.Claims.LicenseId, floating.Claims.CustomerId, floating.Claims.TokenId, ttl, productClass, product,
                holderKey, generation, p.Clone()), null);
        }
    }
}
