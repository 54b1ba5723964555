/*
 * Turns a license status into tray text and a colour level, or null when there is nothing to show.
 * Describe checks in order: a server-issued lease, then the gateway product, then the local State
 * string. For "grace" it defers to DescribeAnnual for the expiry countdown, and for "degraded" to
 * DegradedReason for a readable cause. A description that matched and belongs to the runtime
 * product then gets a licence-required suffix spliced into its text.
 */
using System;
using System.Globalization;

namespace dalnebex.Connect.Licensing
{
    internal enum LicenseTrayLevel
    {
        Red,
        Green,
        Amber,
    }

    internal readonly record struct LicenseTrayDescription(
        string Text,
        LicenseTrayLevel Level);

    internal static class LicenseTrayStatus
    {
        /// <summary>
        /// An expiry closer than this turns the annual text amber with a day count.
        /// </summary>
        private static readonly TimeSpan AnnualWarningWindow = TimeSpan.FromDays(30);

        internal static LicenseTrayDescription? Describe(
            LicenseStatus? status,
            DateTimeOffset now)
        {
            if (status is null)
            {
                return null;
            }

            // Server leases take precedence over every other check. A stale lease that still
            // allows the gateway shows amber, and a disallowed one shows red whatever the lease
            // state.
            if (status.LicenseSource == "server")
            {
                return new LicenseTrayDescription(
                    $"Connected to license server - {status.LeaseState} ({status.LeaseServer})",
                    status.GatewayAllowed
                        ? status.LeaseState == "stale"
                            ? LicenseTrayLevel.Amber
                            : LicenseTrayLevel.Green
                        : LicenseTrayLevel.Red);
            }

            if (status.Product == "dalnebex.Gateway")
            {
                return new LicenseTrayDescription("Licensed - University seat", LicenseTrayLevel.Amber);
            }

            // Unknown State values yield null, so no suffix is added further down.
            LicenseTrayDescription? description = status.State switch
            {
                "missing" => new LicenseTrayDescription("Unlicensed", LicenseTrayLevel.Red),
                "expired" => new LicenseTrayDescription("Grace period - please renew", LicenseTrayLevel.Amber),
                "active" => new LicenseTrayDescription(
                    $"{status.AdmittedSignals} / {status.MaxSignals} signals",
                    LicenseTrayLevel.Green),
                "grace" => DescribeAnnual(status.ExpiresAt, now),
                "registered-free" => new LicenseTrayDescription("Registered Free", LicenseTrayLevel.Green),
                "degraded" => new LicenseTrayDescription(
                    "Degraded - " + DegradedReason(status),
                    LicenseTrayLevel.Amber),
                _ => null,
            };

            if (description is { } present
                && (status.Product == RuntimeIdentity.ProductIdentifier
                    || status.Product == RuntimeIdentity.ProductIdentifier))
            {
                string suffix = status.Product == RuntimeIdentity.ProductIdentifier
                    ? "Runtime Licence Required"
                    : "Licence Required";
                // The suffix goes before the first " - ": "Degraded - license unavailable" becomes
                // "Degraded - Runtime Licence Required - license unavailable", while "Unlicensed"
                // becomes "Unlicensed - Runtime Licence Required".
                int separator = present.Text.IndexOf(" - ", StringComparison.Ordinal);
                string text = separator >= 0
                    ? present.Text.Insert(separator, " - " + suffix)
                    : present.Text + " - " + suffix;
                // The level is kept; only the text changes.
                return present with { Text = text };
            }

            return description;
        }

        private static LicenseTrayDescription? DescribeAnnual(
            DateTimeOffset? expiresAt,
            DateTimeOffset now)
        {
            // A grace state with no expiry date yields null, so the tray shows nothing.
            if (expiresAt is null)
            {
                return null;
            }

            TimeSpan remaining = expiresAt.Value - now;
            if (remaining < AnnualWarningWindow)
            {
                // Rounds partial days up and clamps past expiry to zero. With 2.1 days left it
                // shows 3, and one day after expiry it shows 0.
                int days = Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
                return new LicenseTrayDescription(
                    $"Licensed - annual expires in {days} days",
                    LicenseTrayLevel.Amber);
            }

            return new LicenseTrayDescription(
                "Licensed - annual until " + expiresAt.Value.ToString(
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture),
                LicenseTrayLevel.Green);
        }

        /// <summary>
        /// With no error text, Personal Persistent licenses, matched case-insensitively, get their
        /// own message.
        /// </summary>
        private static string DegradedReason(LicenseStatus status)
        {
            if (string.IsNullOrWhiteSpace(status.Error))
            {
                return string.Equals(
                    status.LicenseType,
                    LicenseStatus.PersonalPersistentLicense,
                    StringComparison.OrdinalIgnoreCase)
                    ? "Personal Persistent key no longer valid"
                    : "license unavailable";
            }

            string reason = status.Error.Trim();
            if (reason.StartsWith("product_", StringComparison.Ordinal))
            {
                // Drops the 8-character "product_" prefix, turns underscores into spaces and
                // lowercases, so "product_Seat_Limit" becomes "seat limit".
                reason = reason[8..].Replace('_', ' ').ToLowerInvariant();
            }

            return reason;
        }
    }
}
