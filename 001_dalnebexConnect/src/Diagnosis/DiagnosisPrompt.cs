namespace dalnebex.Connect.Diagnosis;

/// <summary>Fixed texts of the diagnosis prompt and the answers given without a model call.</summary>
public static class DiagnosisPrompt
{
    /// <summary>Opening tag of the machine context block the prompt wraps around <c>machine_context</c>.</summary>
    public const string MachineContextTag = "<current-machine-context>";

    /// <summary>What a caller-supplied copy of <see cref="MachineContextTag"/> is turned into, so input cannot close or open the block.</summary>
    public const string MachineContextTagMasked = "[current-machine-context]";

    /// <summary>Heading line of the live machine-status block (values read from the gateway);
    /// the block runs to the next blank line and is dropped unless global context is on.</summary>
    public const string MachineStatusMarker = "Machine status (live values, read-only):";

    /// <summary>
    /// These fixed texts are returned without a model call. This one covers an empty index;
    /// NoResultsAnswer covers a non-empty index where retrieval found no matching passage.
    /// </summary>
    public const string NoIndexAnswer =
        "The documentation index is empty. Add the manuals (PDF) to the documentation folder and run an indexing (tray menu: Index now).";

    public const string NoResultsAnswer =
        "No matching passage was found in the indexed documentation. Rephrase the question or name the device, error code or document.";
}
