/*
 * Builds diagnostics log settings from configuration, using defaults for missing values and
 * clamping numbers into fixed ranges.
 */
using System;
using Microsoft.Extensions.Configuration;

namespace dalnebex.Connect.Core
{
    public sealed record DiagnosticsLogOptions(
        int Minutes = 60,
        int MaxMB = 50,
        string ClientLevel = "info")
    {
        public static DiagnosticsLogOptions FromConfiguration(IConfiguration config)
        {
            int readInt(IConfiguration cfg, string key, int fallback, int min, int max)
            {
                // A missing or non-numeric value returns the fallback; a parsed one is clamped,
                // e.g. Minutes 2 becomes 5 and 2000 becomes 1440.
                if (!int.TryParse(cfg[key], out int value))
                {
                    return fallback;
                }
                return Math.Clamp(value, min, max);
            }

            string rawLevel = config["Diagnostics:ClientLevel"];

            int minutes = readInt(config, "Diagnostics:Minutes", 60, 5, 1440);
            int maxMB = readInt(config, "Diagnostics:MaxMB", 50, 5, 500);

            // Only these exact lowercase strings pass; null, "Warn" or anything else becomes info.
            bool levelOk = rawLevel is "warn" or "error" or "info";
            string level = levelOk ? rawLevel : "info";
            return new DiagnosticsLogOptions(minutes, maxMB, level);
        }
    }
}
