/*
 * Records how a RAG bundle stood at startup: absent, active, or faulted with an error message.
 * Each static factory fixes one flag combination, so callers need not set the six fields by hand.
 */
using Microsoft.Extensions.Options;

namespace dalnebex.Connect.Core;

public sealed record RagBundleStartupState(
    bool HasBundle,
    bool IsFaulted,
    string? BundleId,
    string? RagSha256,
    string? ActiveGenerationRoot,
    string? Error)
{
    public static RagBundleStartupState NoBundle { get; } = new(false, false, null, null, null, null);

    public static RagBundleStartupState Active(string bundleId, string ragSha256, string? generationRoot) =>
        new(true, false, bundleId, ragSha256, generationRoot, null);

    /// <summary>
    /// A fault still reports HasBundle as true, which keeps it distinct from NoBundle.
    /// </summary>
    public static RagBundleStartupState Faulted(string error) =>
        new(true, true, null, null, null, error);

    public static RagBundleStartupState Faulted(string error, string bundleId, string? ragSha256, string? generationRoot) =>
        new(true, true, bundleId, ragSha256, generationRoot, error);
}
