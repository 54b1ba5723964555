namespace dalnebex.Connect.Config;

/// <summary>Process-wide settings of the "Web" configuration section (the same keys as Web:Project).</summary>
public sealed class AppConfig
{
    /// <summary>
    /// Binding reads this section name, so renaming it leaves Project unset.
    /// </summary>
    public const string SectionName = "Web";

    /// <summary>Project served when neither the configuration nor the historian names one.</summary>
    public const string DefaultProject = "default";

    public string? Project { get; set; }
}
