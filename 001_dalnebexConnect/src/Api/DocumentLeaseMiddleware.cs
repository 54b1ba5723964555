/*
 * Gates configuration writes: other requests pass straight through, while writes take the document
 * lease lock. A write is refused with 409 when a lease is active and the request's lease header
 * doesn't match it, and refused again when the write-seat registry reports that another client
 * holds the seat. A write that passes runs the rest of the pipeline inside the lock and a write
 * scope, flagged when it is a PUT to the whole document.
 */
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

public sealed class DocumentLeaseMiddleware(RequestDelegate next)
{
    public const string Header = "X-Connect-Lease";

    public async Task InvokeAsync(HttpContext context, ConfigStore store)
    {
        var request = context.Request;
        if (!IsConfigurationWrite(request))
        {
            await next(context);
            return;
        }

        var lease = store.DocumentLease;
        // The lock is held until the downstream handler returns, so the lease check and the write
        // itself are serialized across requests.
        using var leaseLock = await lease.EnterAsync(context.RequestAborted);
        var active = lease.Current;
        if (active != null && !HasCurrentLease(request, active))
        {
            context.Response.StatusCode = 409;
            await context.Response.WriteAsJsonAsync(
                new { code = "document_changed", message = "The active document changed." });
            return;
        }

        var registry = context.RequestServices.GetService<WriteSeatRegistry>();
        if (registry != null)
        {
            var current = lease.Current;
            // A request carrying the current lease is attributed to that lease's seat holder;
            // otherwise the holder is looked up from the write-seat header.
            var holder = current != null && HasCurrentLease(request, current)
                ? current.SeatHolderId
                : registry.FindRestHolder(request.Headers[WriteSeatEndpoints.Header].ToString());
            if (registry.OtherClientHolds(holder, out var intent))
            {
                await WriteSeatEndpoints.Refused("configuration write", intent).ExecuteAsync(context);
                return;
            }
        }

        // Trailing slashes are trimmed, so a PUT to the document path written with a trailing '/'
        // still counts as a full-document write.
        var path = new PathString(request.Path.Value?.TrimEnd('/'));
        using var importScope = lease.ConfigurationWriteScope(
            HttpMethods.IsPut(request.Method) && path.Equals(ConfigurationApi.DocumentPath));
        await next(context);
    }

    internal static bool HasCurrentLease(HttpRequest request, DocumentLease lease)
    {
        return request.Headers[Header].ToString() == lease.LeaseId;
    }

    internal static bool IsConfigurationWrite(HttpRequest request)
    {
        if (!HttpMethods.IsPut(request.Method) &&
            !HttpMethods.IsPost(request.Method) &&
            !HttpMethods.IsDelete(request.Method) &&
            !HttpMethods.IsPatch(request.Method))
        {
            return false;
        }

        var path = new PathString(request.Path.Value?.TrimEnd('/'));
        // Document, migrate and UI paths must match exactly; collection paths match by segment
        // prefix; facet paths count only when they end in "/signals", compared case-insensitively.
        return path.Equals(ConfigurationApi.DocumentPath) ||
               path.Equals(ConfigurationApi.MigratePath) ||
               path.StartsWithSegments(ConfigurationApi.ComponentsPath) ||
               path.StartsWithSegments(ConfigurationApi.JsonComponentsPath) ||
               path.StartsWithSegments(ConfigurationApi.UISignalsPath) ||
               path.StartsWithSegments(ConfigurationApi.JsonUISignalsPath) ||
               path.StartsWithSegments(ConfigurationApi.UIViewsPath) ||
               path.StartsWithSegments(ConfigurationApi.JsonUIViewsPath) ||
               path.StartsWithSegments(ConfigurationApi.UITabsPath) ||
               path.StartsWithSegments(ConfigurationApi.JsonUITabsPath) ||
               path.Equals(ConfigurationApi.UIPath) ||
               (path.StartsWithSegments(ConfigurationApi.FacetPath) &&
                path.Value!.EndsWith("/signals", StringComparison.OrdinalIgnoreCase));
    }
}
