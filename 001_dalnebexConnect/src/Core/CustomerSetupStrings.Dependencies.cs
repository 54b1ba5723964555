namespace dalnebex.Connect.Core;

public static partial class CustomerSetupStrings
{
    // Web-project dependency fingerprint (DependencyFingerprint / DependencyAcknowledgementStore).
    /// <summary>Installed packages folder of the web project.</summary>
    public const string _014B = "node_modules";
    /// <summary>The web project's own manifest (first fingerprint half).</summary>
    public const string _0156 = "package.json";
    /// <summary>Lock half of the fingerprint when no lock file exists.</summary>
    public const string _017A = "nolock";
    /// <summary>Lock file, beside the project or at the workspace root above it.</summary>
    public const string _01FC = "package-lock.json";
    /// <summary>Between the manifest and the lock half of a fingerprint.</summary>
    public const string _026A = "-";
    /// <summary>JSON property holding a fingerprint (record and acknowledgement files).</summary>
    public const string _026E = "fingerprint";
    /// <summary>Folder of the recorded fingerprint (= <see cref="DependencyFingerprint.RecordFolderName"/>).</summary>
    public const string _0293 = DependencyFingerprint.RecordFolderName;
    /// <summary>Acknowledgement file, relative to the data root.</summary>
    public const string _02A6 = "dependencies-acknowledged.json";
    /// <summary>Suffix of the temporary file an atomic write goes through.</summary>
    public const string _02E7 = ".tmp";
    /// <summary>Round-trip date format of the acknowledgement time.</summary>
    public const string _02EF = "O";
}
