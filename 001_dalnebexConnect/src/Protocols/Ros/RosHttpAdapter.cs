/*
 * Enums that describe message fields by array shape, primitive kind and unit, and that classify
 * frames, with Invalid and Unknown kept as separate kinds.
 */
using System.Text.Json;

namespace dalnebex.Connect.Protocols.Ros;

internal enum RosArrayKind { Scalar, Unbounded, Fixed }
internal enum RosPrimitiveKind { Bool, Integer, Float, String, Time }
internal enum RosUnit { None, Length, Angle, LinearVelocity, AngularVelocity, Time }
internal enum RosFrameKind
{
    Invalid, Unknown, Advertise, Unadvertise, Publish, Subscribe, Unsubscribe,
    CallService, ServiceResponse, Status, Fragment, Png,
}
