namespace dalnebex.Connect.Plc.Codesys4;

/// <summary>
/// Files of the dalnebex.Connect extension inside a CODESYS 4 project folder: the application
/// manifest that carries the extension's device description (<c>deviceDescriptions</c> →
/// <c>dalnebex.Connect</c>), and the GVL the Build Id registers are declared in.
/// </summary>
internal static class Codesys4DalneBexExtension
{
    /// <summary>Application manifest holding the extension's parameter sizes and applications.</summary>
    public const string ProjectManifest = "Application.app";

    /// <summary>The Build Id GVL, relative to the project folder.</summary>
    public const string BuildGvl = Codesys4BuildSources.AppFolder + "/" + Codesys4BuildSources.BuildFile;
}
