/*
 * Init-only settings for the c4-cli tool and its runtime, with defaults for the tool path, runtime
 * root and two timeouts.
 */
using System;
using System.IO;

namespace dalnebex.Connect.Config;

public sealed class Codesys4Settings
{
    public const string DefaultCliPath = "C:\\Program Files\\CODESYS-4\\c4-cli.exe";

    public string CliPath { get; init; } = DefaultCliPath;

    public string RuntimeDir { get; init; } = "";

    public string ServiceName { get; init; } = "";

    /// <summary>
    /// The default runtime root is built under whatever folder Windows reports as its system
    /// directory.
    /// </summary>
    public string RuntimeRoot { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Codesys4");

    public TimeSpan CompileTimeout { get; init; } = TimeSpan.FromMinutes(5);

    public TimeSpan VerificationTimeout { get; init; } = TimeSpan.FromSeconds(15);
}
