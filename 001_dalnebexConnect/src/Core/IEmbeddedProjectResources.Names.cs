namespace dalnebex.Connect.Core;

public partial interface IEmbeddedProjectResources
{
    /// <summary>Manifest resource name of an embedded project's agents configuration.</summary>
    public const string ProjectConfigResourceName = "connect/project-config.json";

    /// <summary>Manifest resource name of an embedded project's RAG bundle.</summary>
    public const string RagZipResourceName = "connect/rag.zip";
}
