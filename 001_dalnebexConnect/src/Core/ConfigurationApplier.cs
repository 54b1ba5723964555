using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Core;

/// <summary>
/// The outcome of applying a <c>settings_update</c>, with the resulting revision, the
/// instance and any errors.
/// </summary>
public sealed partial record ConfigApplyResult(
    ConfigApplyOutcome Outcome,
    long Revision,
    string Instance,
    IReadOnlyList<string> Errors);
