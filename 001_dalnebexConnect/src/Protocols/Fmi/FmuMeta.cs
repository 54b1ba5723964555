using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Protocols.Fmi;

/// <summary>
/// One scalar variable from an FMI 3.0 modelDescription.xml.
/// </summary>
/// <param name="Name">Dotted variable name.</param>
/// <param name="ValueReference">FMI value reference — opaque index used by step/get/set.</param>
/// <param name="Causality">input/output/parameter/local/independent/structuralParameter/none.</param>
/// <param name="Variability">constant/fixed/tunable/discrete/continuous.</param>
/// <param name="Type">Raw FMI type token (UInt32/Int16/Float64/Boolean/String/Binary/Enumeration/…).</param>
/// <param name="Start">Start value as a string from the XML.</param>
/// <param name="Unit">Unit of the variable; may be empty.</param>
/// <param name="Description">Optional description attribute; may be empty.</param>
/// <param name="Initial">Optional initial attribute (exact/approx/calculated).</param>
/// <param name="Min">Optional minimum.</param>
/// <param name="Max">Optional maximum.</param>
/// <param name="DeclaredType">Named FMI type id when the variable refers to a declared type; otherwise null.</param>
/// <param name="EnumItems">Enumeration items for enumeration-typed variables; otherwise null.</param>
public sealed record FmuVariable(
    string Name,
    uint ValueReference,
    string Causality,
    string Variability,
    string Type,
    string Start,
    string Unit,
    string Description,
    string? Initial = null,
    double? Min = null,
    double? Max = null,
    string? DeclaredType = null,
    IReadOnlyList<FmuEnumItem>? EnumItems = null);

/// <summary>
/// One named entry of an enumeration with its integer value.
/// </summary>
public sealed record FmuEnumItem(string Name, int Value);

/// <summary>
/// FMU 3.0 metadata extracted from modelDescription.xml.
/// </summary>
/// <param name="Sha256">SHA256 of the .fmu file.</param>
/// <param name="ModelName">Root modelDescription's modelName attribute.</param>
/// <param name="Guid">FMI instantiation token — stable across loads of the same FMU build.</param>
/// <param name="FmiVersion">e.g. "3.0".</param>
/// <param name="ModelIdentifier">FMI model identifier.</param>
/// <param name="GenerationTool">FMI generationTool text.</param>
/// <param name="GenerationDateAndTime">FMI generationDateAndTime text.</param>
/// <param name="ByteLength">FMU file length in bytes.</param>
/// <param name="Variables">Ordered list of scalar variables as declared in the FMU.</param>
/// <param name="ExtractedDirectory">Directory holding the unzipped FMU; null when not extracted.</param>
public sealed record FmuMeta(
    string Sha256,
    string ModelName,
    string Guid,
    string FmiVersion,
    string ModelIdentifier,
    string GenerationTool,
    string GenerationDateAndTime,
    long ByteLength,
    IReadOnlyList<FmuVariable> Variables,
    string? ExtractedDirectory = null,
    int MetaVersion = 0);

/// <summary>
/// One entry in the FMU trust log.
/// </summary>
/// <param name="TrustedAt">Timestamp of the trust decision.</param>
/// <param name="ModelName">FMU modelName for operator readability.</param>
/// <param name="Guid">FMU GUID.</param>
/// <param name="Origin">How the decision was made.</param>
public sealed record FmuTrustEntry(
    DateTimeOffset TrustedAt,
    string ModelName,
    string Guid,
    string Origin);
