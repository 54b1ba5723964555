namespace dalnebex.Connect.Core;

public static partial class ModelStoreLayoutResolver
{
    /// <summary>Files of the model configuration the viewer reads.</summary>
    private static class Configuration
    {
        /// <summary>The settings file that points at the model to load (beside the models).</summary>
        public const string ModelSettingsFile = "settings.json";
    }
}
