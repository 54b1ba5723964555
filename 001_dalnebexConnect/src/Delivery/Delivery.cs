/*
 * RepoSyncProgress can carry a progress message, a final result or an error, each optional, while
 * DeliveryProgress adapts a plain delegate to IProgress<string>.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace dalnebex.Connect.Delivery
{
    public sealed record RepoSyncProgress(string? Progress = null,
        RepoSyncResult? Result = null, string? Error = null);

    internal sealed class DeliveryProgress : IProgress<string>
    {
        private readonly Action<string> _report;
        public DeliveryProgress(Action<string> report)
        {
            _report = report;
        }
        public void Report(string value)
        {
            // Calls the delegate directly on the reporting thread, with no synchronization context
            // capture.
            _report(value);
        }
    }
}
