namespace dalnebex.Connect.Core;

/// <summary>
/// Result of writing a SimReady package on disk.
/// </summary>
/// <param name="RootDir">Directory holding the package files.</param>
/// <param name="MainUsdPath">Path to the OpenUSD root layer.</param>
/// <param name="PackageId">Manifest package id.</param>
/// <param name="PackageHash">Aggregate package hash.</param>
/// <param name="License">License identifier.</param>
/// <param name="FileCount">Number of files in the package.</param>
/// <param name="TotalBytes">Total payload size in bytes.</param>
public sealed record SimReadyPackage(string RootDir,
                                     string MainUsdPath,
                                     string PackageId,
                                     string PackageHash,
                                     string License,
                                     int FileCount,
                                     long TotalBytes);

/// <summary>
/// SimReady packaging state.
/// </summary>
/// <param name="PackageId">Manifest package id.</param>
/// <param name="License">License identifier from the SimReady manifest.</param>
/// <param name="PackageHash">Aggregate package hash recorded in the manifest.</param>
/// <param name="MetadataHashes">Per-metadata hash mappings from the manifest.</param>
public sealed record SimReadyPackaging(string PackageId,
                                       string License,
                                       string PackageHash,
                                       System.Collections.Generic.IReadOnlyDictionary<string, string> MetadataHashes);
