namespace dalnebex.Connect.Core;

public sealed class AssemblyEmbeddedProjectResources : IEmbeddedProjectResources
{
    /// <summary>
    /// The resource is looked up in the assembly that defines Program, and null comes back when
    /// that name is not embedded.
    /// </summary>
    public Stream? ProjectConfig()
        => typeof(Program).Assembly.GetManifestResourceStream(IEmbeddedProjectResources.ProjectConfigResourceName);

    public Stream? RagZip()
        => typeof(Program).Assembly.GetManifestResourceStream(IEmbeddedProjectResources.RagZipResourceName);
}

public sealed class FileSystemEmbeddedProjectResources : IEmbeddedProjectResources
{
    private const string LegacyProjectConfig = "connect/project-config.json";
    private const string LegacyRagZip = "connect/rag.zip";
    private readonly string projectRoot;
    private readonly ProjectManifest? manifest;
    private readonly Action<string>? logWarning;

    public FileSystemEmbeddedProjectResources(string projectRoot, ProjectManifest? manifest = null, Action<string>? logWarning = null)
    {
        // The root is made absolute once and must exist, so every reference later resolves against
        // a fixed folder.
        this.projectRoot = Path.GetFullPath(projectRoot);
        if (!Directory.Exists(this.projectRoot))
        {
            throw new DirectoryNotFoundException("Project directory not found: " + this.projectRoot);
        }

        this.manifest = manifest ?? ProjectManifest.Load(this.projectRoot, logWarning);
        this.logWarning = logWarning;
    }

    public Stream? ProjectConfig()
        => Open(manifest?.AgentsRef, LegacyProjectConfig, "agents");

    public Stream? RagZip()
        => Open(manifest?.RagRef, LegacyRagZip, "rag");

    private Stream? Open(string? reference, string legacyReference, string field)
    {
        if (!string.IsNullOrWhiteSpace(reference))
        {
            // A declared reference is final: if it fails, null is returned and the legacy path is
            // not tried.
            return OpenReference(reference, field);
        }

        // A folder with no manifest is the plain legacy layout and keeps the legacy path without a word: there is no reference to
        // misread there, and writing a warning for every such project would drown the one line that names a real problem.
        var legacy = OpenReference(legacyReference, field, quiet: true);

        if (legacy is not null && manifest is not null)
        {
            logWarning?.Invoke(legacyReference + " was used for " + field + " even though project.yaml declares a " + field + "Ref. " +
                "System Information names that reference as THE bundle this project accepts; if the two disagree, reconstructing the project " +
                "from those diagnostics hands Energy different inputs than the server used.");
        }

        return legacy;
    }

    private Stream? OpenReference(string reference, string field, bool quiet = false)
    {
        // With quiet set, rejected and missing files stay silent, so probing the legacy path logs
        // nothing for plain folders.
        if (!ProjectReference.TryResolve(projectRoot, reference, out var full, out var rejection))
        {
            // The rejection is reported, not swallowed: project.yaml is user data, and a reference that looks right but resolves nowhere is exactly
            // the kind of file that has been edited by hand more than once.
            if (!quiet)
            {
                logWarning?.Invoke($"{field}Ref \"{reference}\" in project.yaml is ignored: {rejection}. Using the built-in configuration.");
            }

            return null;
        }

        if (!File.Exists(full))
        {
            if (!quiet)
            {
                logWarning?.Invoke(field + "Ref \"" + reference + "\" points at a file that does not exist.");
            }

            return null;
        }

        try
        {
            // The caller owns the stream and must dispose it. FileShare.Read lets other readers
            // open the file at the same time.
            return new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // This is logged even when quiet, because the file exists and failing to open it is a
            // real problem.
            logWarning?.Invoke(field + "Ref \"" + reference + "\" exists but could not be opened: " + exception.Message);

            return null;
        }
    }
}
