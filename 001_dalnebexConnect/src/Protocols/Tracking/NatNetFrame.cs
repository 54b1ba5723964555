/*
 * Holds one NatNet body sample, with rotation defaulting to identity.
 */
namespace dalnebex.Connect.Protocols.Tracking;

internal readonly record struct NatNetBodySample(
    int Id, float X, float Y, float Z,
    float Qx = 0, float Qy = 0, float Qz = 0, float Qw = 1, bool Valid = true);
