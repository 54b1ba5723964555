/*
 * Tests that ConverterTools.Prepare unpacks a tool zip into a folder for the given version under a
 * root only when every archive entry matches its manifest. Tool builds an in-memory zip plus a
 * manifest whose lines are the SHA-256 hex of each file's text, two spaces and the entry path; it
 * returns a factory that opens a fresh stream over the same bytes, so one tool can be prepared
 * twice. The first test prepares over an older version folder, prepares again to see the result
 * reused, then resolves paths from configuration. The theory corrupts one manifest line at a time
 * and expects a refusal that leaves the version folder empty.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using dalnebex.Connect.Core;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace dalnebex.Tests.Cad;

/// <summary>Converter tools: a tool zip verified against its SHA-256 manifest and unpacked into a versioned
/// folder under the extraction root, reused while valid; older versions removed; bundled executables resolved.</summary>
public sealed class ConverterToolsTests
{
    /// <summary>
    /// manifestLine can replace any line; only a null result falls back to the default line, so the
    /// empty string of the unlisted case drops that file's line.
    /// </summary>
    private static (Func<Stream> Zip, string Manifest) Tool(Dictionary<string, string> files, Func<string, string, string>? manifestLine = null)
    {
        var zip = new MemoryStream();
        // leaveOpen keeps the stream readable, and the archive is disposed before ToArray so the
        // zip is complete.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in files)
                using (var entry = new StreamWriter(archive.CreateEntry(name).Open()))
                    entry.Write(text);
        var bytes = zip.ToArray();
        var manifest = string.Join("\n", files.Select(f => manifestLine?.Invoke(f.Key, f.Value)
            ?? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.Value))) + "  " + f.Key));
        return (() => new MemoryStream(bytes), manifest);
    }

    /// <summary>
    /// Two files, one nested under lib/, so extraction has to create subfolders.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new() { ["StepConverter.exe"] = "#!converter", ["lib/mesh.dat"] = "mesh" };

    [Fact]
    public void Tool_is_extracted_verified_reused_and_resolved()
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-tools-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "1.0.0.0", "StepConverter"));
            var (zip, manifest) = Tool(Files);
            var first = Assert.Single(ConverterTools.Prepare(root, "1.1.0.0", [("StepConverter", zip, manifest)], takeLease: false));
            Assert.Null(first.Error);
            Assert.True(first.Extracted);
            Assert.Equal("mesh", File.ReadAllText(Path.Combine(first.Directory, "lib", "mesh.dat")));
            Assert.False(Directory.Exists(Path.Combine(root, "1.0.0.0")));

            // Preparing the same version again reuses the folder: same directory, Extracted false.
            var second = Assert.Single(ConverterTools.Prepare(root, "1.1.0.0", [("StepConverter", zip, manifest)], takeLease: false));
            Assert.Equal((first.Directory, false), (second.Directory, second.Extracted));

            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                [ConverterTools.DirectoryKey("StepConverter")] = first.Directory,
                [ConverterTools.RootConfigKey] = root,
            }).Build();
            Assert.Equal(Path.Combine(first.Directory, "StepConverter.exe"), ConverterTools.ResolveBundledExe(configuration, "StepConverter", "StepConverter.exe"));
            // A tool with no configured directory falls back to Packages/<tool> under the
            // application base directory.
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Packages", "JtConverter", "JtConverter.exe"),
                ConverterTools.ResolveBundledExe(configuration, "JtConverter", "JtConverter.exe"));
            Assert.Equal(Path.GetFullPath(root), ConverterTools.ResolveRoot(configuration));
        }
        finally { Directory.Delete(root, true); }
    }

    [Theory]
    [InlineData("checksum", "checksum mismatch")]
    [InlineData("unlisted", "not in manifest")]
    [InlineData("missing", "missing manifest entries")]
    [InlineData("unsafe", "unsafe manifest path")]
    public void Archives_that_do_not_match_their_manifest_are_refused(string fault, string error)
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-tools-").FullName;
        try
        {
            // Each fault changes only the lib/mesh.dat line: a hash of zeros, no line at all, or a
            // path that leaves the folder with ../.
            var (zip, manifest) = Tool(Files, (name, text) => (fault, name) switch
            {
                ("checksum", "lib/mesh.dat") => new string('0', 64) + "  " + name,
                ("unlisted", "lib/mesh.dat") => "",
                ("unsafe", "lib/mesh.dat") => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))) + "  ../mesh.dat",
                _ => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))) + "  " + name,
            });
            // The missing case lists extra.dll, which the archive lacks.
            if (fault == "missing") manifest += "\n" + new string('a', 64) + "  extra.dll";
            var state = Assert.Single(ConverterTools.Prepare(root, "2.0.0.0", [("StepConverter", zip, manifest)], takeLease: false));
            Assert.Null(state.Directory);
            Assert.Contains(error, state.Error);
            // A refusal leaves the version folder in place but empty.
            Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root, "2.0.0.0")));
        }
        finally { Directory.Delete(root, true); }
    }
}
