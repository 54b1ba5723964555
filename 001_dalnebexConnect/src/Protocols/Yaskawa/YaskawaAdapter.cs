/*
 * Four address kinds: axes, I/O, status and variables.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Protocols.Yaskawa;

internal enum YaskawaAddressKind { Axis, Io, Status, Variable }
