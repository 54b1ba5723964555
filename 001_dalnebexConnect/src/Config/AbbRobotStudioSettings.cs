/*
 * Settings holder with a single configurable shared-memory name.
 */
namespace dalnebex.Connect.Config;

public sealed class AbbRobotStudioSettings
{
    /// <summary>
    /// The "Local\" prefix scopes the name to the current Windows session.
    /// </summary>
    public string SharedMemoryName { get; set; } = "Local\\dalnebexABBRobotStudio";
}
