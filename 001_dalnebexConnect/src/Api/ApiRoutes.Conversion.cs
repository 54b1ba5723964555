namespace dalnebex.Connect.Api;

public static partial class ApiRoutes
{
    /// <summary>Browser CAD (STEP) import: the group, its routes and its query/form fields.</summary>
    public static class Conversion
    {
        /// <summary>
        /// Group prefix for the STEP import routes. The route constants below are relative to it.
        /// </summary>
        public const string StepImport = "/api/import/step";
        /// <summary>
        /// An empty route means submission is posted to the group root itself.
        /// </summary>
        public const string Submit = "";
        /// <summary>
        /// Relative to the group, for example "/api/import/step/jobs/{jobId}".
        /// </summary>
        public const string Job = "/jobs/{jobId}";

        /// <summary>Tessellation preset: low, medium or high.</summary>
        public const string Quality = "quality";
        /// <summary>Explicit linear deflection (mm); wins over the preset together with <see cref="Ang"/>.</summary>
        public const string Lin = "lin";
        /// <summary>Explicit angular deflection (rad).</summary>
        public const string Ang = "ang";
        /// <summary>The upload's file extension (.step or .stp); the endpoint reads it as the format.</summary>
        public const string Up = "ext";
    }
}
