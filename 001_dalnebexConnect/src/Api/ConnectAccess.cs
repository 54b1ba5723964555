/*
 * Reads the access proof a request carries in HttpContext.Items and sorts it into key and dev
 * classes; an absent entry or a value of another type reads as None.
 */
using Microsoft.AspNetCore.Http;

namespace dalnebex.Connect.Api;

public static class ConnectAccess
{
    // Key under which the caller's access proof is stored in HttpContext.Items.
    internal const string ProofItemKey =
        "rv.connect.access-proof";

    public static ConnectAccessProof GetProof(HttpContext context)
        => context.Items.TryGetValue(ProofItemKey, out var value) && value is ConnectAccessProof proof
            ? proof
            : ConnectAccessProof.None;

    public static bool HasKeyProof(HttpContext context)
        => IsKeyProof(GetProof(context));

    public static bool HasDevProof(HttpContext context)
        => IsDevProof(GetProof(context));

    internal static bool IsDevProof(ConnectAccessProof proof)
        => proof is ConnectAccessProof.DevHeader
            or ConnectAccessProof.DevCookie
            or ConnectAccessProof.DevQuery;

    /// <summary>
    /// Dev proofs count as key proofs too, so HasKeyProof is true whenever HasDevProof is.
    /// </summary>
    internal static bool IsKeyProof(ConnectAccessProof proof)
        => proof is ConnectAccessProof.Header
            or ConnectAccessProof.Cookie
            or ConnectAccessProof.Query
            || IsDevProof(proof);
}
