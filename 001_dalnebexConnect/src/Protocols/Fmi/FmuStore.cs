/*
 * Keeps a content-addressed disk library of FMI 3.0 co-simulation packages, keyed by lower-case
 * SHA-256, together with a persisted set of packages authorised for adapter bindings. An upload
 * goes through ImportAsync, which streams and hashes the body into a temp file. Inspect then
 * validates the ZIP and modelDescription.xml and builds the metadata with ParseVariables, and
 * Publish extracts into a staging directory and renames it into place while holding the mutation
 * semaphore. meta.json is the commit marker that GetMeta, DeleteAsync and the startup sweep all
 * key on, and GetMeta rewrites metadata of older versions when it reads them. The trust set is a
 * dictionary that is replaced rather than edited, under a lock, and is written to trusted.json
 * through a temp file and a rename; TrustChanged fires after each change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.Fmi
{
    /// <summary>
    /// Disk-backed FMU library. One directory per sha under the root: the raw package
    /// (kept for re-extraction), the extracted contents, and the parsed metadata with
    /// the fully pre-indexed variable list. Packages are immutable and content-addressed,
    /// so the library needs no invalidation logic beyond explicit delete.
    /// </summary>
    public sealed partial class FmuStore
    {
        /// <summary>
        /// meta.json is also the commit marker: a sha directory without it counts as incomplete and
        /// SweepStale removes it, and DeleteAsync deletes this file before the directory.
        /// </summary>
        private const string MetaFileName = "meta.json";
        private const string PackageFileName = "package.fmu";
        /// <summary>
        /// Base name of the extraction directory. When the base is locked, Publish may create
        /// generation variants such as "extracted~1", and the meta's ExtractedDirectory records
        /// which one is live.
        /// </summary>
        private const string ExtractedDirectoryName = "extracted";
        private const string TrustFileName = "trusted.json";
        private readonly ILogger<FmuStore> _logger;
        /// <summary>
        /// A single permit serialises Publish and DeleteAsync across all shas, so the cache
        /// re-check and the directory moves cannot interleave. Reads do not take it.
        /// </summary>
        private readonly SemaphoreSlim _mutation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the swap of _trusted and the write of trusted.json; readers take it as well, so
        /// each one sees a single consistent dictionary.
        /// </summary>
        private readonly object _trustLock = new object();

        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading. Nulls are left out on
        /// write, so a meta without ExtractedDirectory has no such key and reads back as null,
        /// which callers map to "extracted".
        /// </summary>
        internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Root and Options are assigned before SweepStale runs, because the sweep calls GetMeta
        /// and that may rewrite metadata. Construction therefore does disk I/O: it creates the
        /// directory, reads the trust file and deletes leftovers.
        /// </summary>
        public FmuStore(string dataRoot, FmuOptions options, ILogger<FmuStore> logger)
        {
            // A configured StorePath replaces the default "<dataRoot>/fmu" entirely; it is not
            // combined with dataRoot.
            Root = options.StorePath ?? Path.Combine(dataRoot, "fmu");
            Options = options;
            _logger = logger;
            Directory.CreateDirectory(Root);
            if (options.StorePath != null)
            {
                _logger.LogInformation("FMU store path overridden from the command line: {Path}", Root);
            }
            _trusted = LoadTrust();
            SweepStale();
        }

        public string Root { get; }
        public FmuOptions Options { get; }
        /// <summary>
        /// Never mutated in place: every change builds a new dictionary, saves it, and then swaps
        /// this reference under _trustLock.
        /// </summary>
        private Dictionary<string, FmuTrustEntry> _trusted;

        /// <summary>
        /// Raised after the trust set changed, with the affected sha (lower-case).
        /// </summary>
        public event Action<string> TrustChanged;

        /// <summary>
        /// GetMeta compares stored entries against this value. Entries below it get their variables
        /// re-parsed from the modelDescription.xml already extracted on disk.
        /// </summary>
        public const int CurrentMetaVersion = 2;

        /// <summary>
        /// Returns the lower-case form used both as the directory name and as the trust key, or
        /// null when IsValidSha rejects the input. Callers therefore handle invalid input with a
        /// single null check.
        /// </summary>
        public static string NormalizeSha(string sha)
        {
            if (!IsValidSha(sha))
            {
                return null;
            }
            return sha.ToLowerInvariant();
        }

        /// <summary>
        /// Returns null for an invalid sha, a missing or unreadable meta.json, or JSON that
        /// deserialises to null. Otherwise it returns the stored meta, upgraded first if its
        /// MetaVersion is below CurrentMetaVersion.
        /// </summary>
        public FmuMeta GetMeta(string sha)
        {
            var normalized = NormalizeSha(sha);
            if (normalized == null)
            {
                return null;
            }
            var metaPath = Path.Combine(Root, normalized, MetaFileName);
            if (!File.Exists(metaPath))
            {
                return null;
            }
            FmuMeta meta;
            try
            {
                meta = JsonSerializer.Deserialize<FmuMeta>(File.ReadAllText(metaPath), JsonOptions);
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                _logger.LogWarning(ex, "FMU cache file {File} of {Sha} is corrupt; ignoring it", MetaFileName, normalized);
                return null;
            }

            // A meta stored with MetaVersion 1 while CurrentMetaVersion is 2 goes to UpgradeMeta;
            // version 2 or higher is returned as read.
            if (meta == null || meta.MetaVersion >= CurrentMetaVersion)
            {
                return meta;
            }
            return UpgradeMeta(normalized, metaPath, meta);
        }

        /// <summary>
        /// Brings a cache entry written by an older build forward to the current
        /// parser. Re-reads the extracted modelDescription.xml that is already on
        /// disk and re-indexes the variables; no re-import by the user needed.
        /// Anything that goes wrong keeps the existing cache entry untouched.
        /// </summary>
        private FmuMeta UpgradeMeta(string sha, string metaPath, FmuMeta meta)
        {
            // The name comes from JSON on disk, so it is checked with IsExtractedDirectoryName
            // before it is joined into a path. The live extraction may be a generation directory
            // rather than the base one.
            var extractedName = meta.ExtractedDirectory ?? ExtractedDirectoryName;
            if (!IsExtractedDirectoryName(extractedName))
            {
                return meta;
            }
            var modelDescriptionPath = Path.Combine(Root, sha, extractedName, "modelDescription.xml");
            if (!File.Exists(modelDescriptionPath))
            {
                return meta;
            }
            try
            {
                XDocument document;
                // Uses the same limits as Inspect: reading past MaxModelDescriptionBytes throws
                // InvalidDataException, DTDs are prohibited, and there is no resolver for external
                // references.
                using (var stream = File.OpenRead(modelDescriptionPath))
                using (var limited = new LimitedReadStream(stream, Options.MaxModelDescriptionBytes))
                using (var xml = XmlReader.Create(limited, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    document = XDocument.Load(xml);
                }
                if (document.Root == null)
                {
                    return meta;
                }
                // The record copy changes only Variables and MetaVersion; sha, names and
                // ExtractedDirectory carry over unchanged.
                var upgraded = meta with { Variables = ParseVariables(document.Root), MetaVersion = CurrentMetaVersion };
                // The random suffix keeps concurrent upgrades of one entry from sharing a temp
                // file. The rename then replaces meta.json in a single step, so readers see either
                // the old file or the new one.
                var tempPath = metaPath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(upgraded, JsonOptions));
                // If the rename fails, the temp file is dropped but the upgraded value is still
                // returned for this call, and the next read attempts the upgrade again.
                try
                {
                    File.Move(tempPath, metaPath, overwrite: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    TryDeleteFile(tempPath);
                }
                _logger.LogInformation("FMU cache file {File} of {Sha} upgraded to metadata version {Version}", MetaFileName, sha, CurrentMetaVersion);
                return upgraded;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or InvalidDataException)
            {
                _logger.LogWarning(ex, "FMU cache file {File} of {Sha} could not be upgraded; serving it unchanged", MetaFileName, sha);
                return meta;
            }
        }

        /// <summary>Absolute path of the extracted FMU contents, or null if not cached.</summary>
        public string GetExtractedDirectory(string sha)
        {
            var normalized = NormalizeSha(sha);
            var meta = normalized == null ? null : GetMeta(normalized);
            if (meta == null)
            {
                return null;
            }
            var name = meta.ExtractedDirectory ?? ExtractedDirectoryName;
            if (!IsExtractedDirectoryName(name))
            {
                return null;
            }
            var path = Path.Combine(Root, normalized, name);
            if (!Directory.Exists(path) || !File.Exists(Path.Combine(path, "modelDescription.xml")))
            {
                return null;
            }
            return path;
        }

        /// <summary>
        /// Reads under _trustLock; an invalid sha is simply reported as not in the set.
        /// </summary>
        public bool IsTrusted(string sha)
        {
            var normalized = NormalizeSha(sha);
            if (normalized == null)
            {
                return false;
            }
            lock (_trustLock)
            {
                return _trusted.ContainsKey(normalized);
            }
        }

        /// <summary>
        /// Returns the stored entry for a normalised sha, or null for an invalid or unknown one.
        /// </summary>
        public FmuTrustEntry GetTrust(string sha)
        {
            var normalized = NormalizeSha(sha);
            if (normalized == null)
            {
                return null;
            }
            lock (_trustLock)
            {
                return _trusted.TryGetValue(normalized, out var entry) ? entry : null;
            }
        }

        /// <summary>
        /// Streams an uploaded package to disk, hashing it on the fly, then validates
        /// and extracts it. Hashing while writing avoids a second pass over the file;
        /// the declared sha is checked against what was actually received, so a truncated
        /// or tampered upload cannot be stored under the wrong key.
        /// </summary>
        public async Task<FmuImportResult> ImportAsync(Stream body, string claimedSha, long maxBytes, CancellationToken ct)
        {
            var expected = NormalizeSha(claimedSha);
            if (expected == null)
            {
                return new FmuImportResult(FmuImportStatus.ShaMismatch, null, "INVALID_SHA", "The URL contains an invalid sha256.");
            }

            // Uploads land in ".uploads" under the root; SweepStale empties that directory at
            // startup.
            var tempRoot = Path.Combine(Root, ".uploads");
            Directory.CreateDirectory(tempRoot);
            // A fresh GUID combined with FileMode.CreateNew means two uploads never write to the
            // same temp file.
            var tempFile = Path.Combine(tempRoot, Guid.NewGuid().ToString("N") + ".upload");
            try
            {
                long total = 0;
                string actual;
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                await using (var file = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await body.ReadAsync(buffer, ct)) > 0)
                    {
                        total += read;
                        // The check runs before hashing and writing, so at most maxBytes land on
                        // disk. With maxBytes 100 and chunks of 80 and 40, the import stops at a
                        // total of 120 with the second chunk unwritten, and the reported size is
                        // that partial count.
                        if (total > maxBytes)
                        {
                            return new FmuImportResult(FmuImportStatus.TooLarge, null, null, $"Package exceeds the limit of {maxBytes} bytes.", total);
                        }
                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    }
                    // The digest is lower-cased hex so it can be compared ordinally with the
                    // normalised claim.
                    actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                }

                // An empty body is reported as Empty rather than ShaMismatch, even though its hash
                // would also differ from the claim.
                if (total == 0)
                {
                    return new FmuImportResult(FmuImportStatus.Empty, null, "EMPTY_BODY", "The request body was empty.");
                }
                if (!string.Equals(actual, expected, StringComparison.Ordinal))
                {
                    return new FmuImportResult(FmuImportStatus.ShaMismatch, null, "SHA_MISMATCH", $"The body hashes to {actual}, not the requested {expected}.", total);
                }

                // Re-importing known content is free: no extraction, no parse.
                var existing = GetMeta(expected);
                // Counts as a hit only when there is a meta and also a usable extraction
                // directory.
                if (existing != null && GetExtractedDirectory(expected) != null)
                {
                    return new FmuImportResult(FmuImportStatus.CacheHit, existing, null, null, total);
                }

                // Inspect runs outside the semaphore, so parsing one large upload does not hold up
                // other imports; only Publish needs exclusion.
                var inspection = Inspect(tempFile, expected, total);
                if (inspection.Status != FmuImportStatus.Created)
                {
                    return inspection;
                }

                await _mutation.WaitAsync(ct);
                try
                {
                    // Another request may have published the same package meanwhile.
                    var already = GetMeta(expected);
                    if (already != null && GetExtractedDirectory(expected) != null)
                    {
                        return new FmuImportResult(FmuImportStatus.CacheHit, already, null, null, total);
                    }
                    // Publish returns Created on success or Invalid with a reason code; any I/O
                    // exception it raises propagates to the caller.
                    return Publish(tempFile, inspection.Meta);
                }
                finally
                {
                    _mutation.Release();
                }
            }
            finally
            {
                // Runs on every exit, including early returns and cancellation. Publish copies the
                // temp file rather than moving it, so it must always be removed here.
                TryDeleteFile(tempFile);
            }
        }

        /// <summary>
        /// Validates and indexes a package without publishing it.
        /// </summary>
        internal FmuImportResult Inspect(string packagePath, string sha, long byteLength)
        {
            FmuImportResult Invalid(string reason, string message) =>
                new FmuImportResult(FmuImportStatus.Invalid, null, reason, message);

            ZipArchive archive;
            try
            {
                archive = ZipFile.OpenRead(packagePath);
            }
            catch (InvalidDataException)
            {
                return Invalid("INVALID_ZIP", "The uploaded file is not a ZIP archive.");
            }

            using (archive)
            {
                // The entry-count limit is checked before any entry is walked.
                if (archive.Entries.Count > Options.MaxEntries)
                {
                    return Invalid("FMU_TOO_MANY_ENTRIES", $"The package has {archive.Entries.Count} entries, the limit is {Options.MaxEntries}.");
                }

                long extracted = 0;
                ZipArchiveEntry modelDescription = null;
                // Contains on this set ignores case, whereas the Any scan in the binary check
                // compares ordinally.
                var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in archive.Entries)
                {
                    if (!TryNormalizeEntryName(entry.FullName, out var name))
                    {
                        return Invalid("FMU_UNSAFE_PATH", $"Entry '{entry.FullName}' has an unsafe path.");
                    }
                    // Sums the sizes declared in the entry headers; ExtractWithLimits counts the
                    // bytes actually decompressed later.
                    extracted += entry.Length;
                    if (extracted > Options.MaxExtractedBytes)
                    {
                        return Invalid("FMU_TOO_LARGE", $"The extracted content exceeds the limit of {Options.MaxExtractedBytes} bytes.");
                    }
                    seenNames.Add(name);
                    // Only a root-level entry with exactly this name counts.
                    // "models/modelDescription.xml", or a different letter case, leaves
                    // modelDescription null.
                    if (string.Equals(name, "modelDescription.xml", StringComparison.Ordinal))
                    {
                        modelDescription = entry;
                    }
                }
                if (modelDescription == null)
                {
                    return Invalid("FMU_NO_MODEL_DESCRIPTION", "The package has no modelDescription.xml at its root.");
                }
                // Checking the header length first gives a specific error; LimitedReadStream then
                // enforces the limit on the bytes actually read.
                if (modelDescription.Length > Options.MaxModelDescriptionBytes)
                {
                    return Invalid("FMU_MODEL_DESCRIPTION_TOO_LARGE", "modelDescription.xml exceeds the size limit.");
                }

                XDocument document;
                try
                {
                    using var stream = modelDescription.Open();
                    using var limited = new LimitedReadStream(stream, Options.MaxModelDescriptionBytes);
                    using var xml = XmlReader.Create(limited, new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    });
                    document = XDocument.Load(xml);
                }
                catch (Exception ex) when (ex is XmlException or InvalidDataException or IOException)
                {
                    return Invalid("FMU_INVALID_MODEL_DESCRIPTION", "modelDescription.xml could not be parsed: " + ex.Message);
                }

                var root = document.Root;
                if (root == null || root.Name.LocalName != "fmiModelDescription")
                {
                    return Invalid("FMU_INVALID_MODEL_DESCRIPTION", "modelDescription.xml has no fmiModelDescription root element.");
                }
                // Exact string match, so both "2.0" and "3.0.1" are rejected; a missing attribute
                // shows up as an empty string in the message.
                var fmiVersion = (string)root.Attribute("fmiVersion") ?? "";
                if (fmiVersion != "3.0")
                {
                    return Invalid(
                        "FMU_UNSUPPORTED_VERSION",
                        $"Only FMI 3.0 packages are accepted, this one declares fmiVersion '{fmiVersion}'. This is intentional: the v3 model differs from v2 in a way that makes a silent fallback misleading.");
                }

                // A missing CoSimulation element yields a null entryPoint, so one error covers
                // both the absent element and an empty modelIdentifier.
                var coSimulation = root.Element("CoSimulation");
                var entryPoint = (string)coSimulation?.Attribute("modelIdentifier");
                if (string.IsNullOrWhiteSpace(entryPoint))
                {
                    return Invalid("FMU_NO_CO_SIMULATION", "The FMU has no CoSimulation element.");
                }
                // Accepts "binaries/<id>.dll" directly under binaries, matched case-insensitively
                // through the set, or any path under "binaries/" ending in "/<id>.dll", ".so" or
                // ".dylib", matched ordinally. For example "binaries/x86_64-linux/Model.so"
                // satisfies modelIdentifier "Model". Which platform the binary targets is not
                // checked.
                if (!seenNames.Contains("binaries/" + entryPoint + ".dll") && !seenNames.Any(n => n.StartsWith("binaries/", StringComparison.Ordinal)
                        && (n.EndsWith("/" + entryPoint + ".dll", StringComparison.Ordinal) || n.EndsWith("/" + entryPoint + ".so", StringComparison.Ordinal) || n.EndsWith("/" + entryPoint + ".dylib", StringComparison.Ordinal))))
                {
                    return Invalid("FMU_NO_BINARY", $"The FMU declares entry point '{entryPoint}' but ships no binary for this platform.");
                }

                // Stored as the meta's Guid; SetTrustedAsync copies it into the trust entry.
                var guid = (string)root.Attribute("instantiationToken") ?? "";
                if (string.IsNullOrWhiteSpace(guid))
                {
                    return Invalid("FMU_INVALID_MODEL_DESCRIPTION", "modelDescription.xml has no instantiationToken.");
                }

                // ExtractedDirectory is left null, meaning the base "extracted" name, and the
                // version is current so GetMeta will not upgrade it.
                var meta = new FmuMeta(
                    sha,
                    (string)root.Attribute("modelName") ?? "",
                    guid,
                    fmiVersion,
                    entryPoint,
                    (string)root.Attribute("generationTool"),
                    (string)root.Attribute("generationDateAndTime"),
                    byteLength,
                    ParseVariables(root),
                    null,
                    MetaVersion: CurrentMetaVersion);
                return new FmuImportResult(FmuImportStatus.Created, meta, null, null, byteLength);
            }
        }

        /// <summary>
        /// Handles both the FMI 3.0 layout and the FMI 2.0 ScalarVariable layout. It returns an
        /// empty list when there is no ModelVariables element, and skips variables that lack a name
        /// or a valueReference that parses as uint.
        /// </summary>
        internal static List<FmuVariable> ParseVariables(XElement root)
        {
            var variables = new List<FmuVariable>();
            var model = root.Element("ModelVariables");
            if (model == null)
            {
                return variables;
            }

            // Declared interpretations (TypeDefinitions). References are resolved
            // once here so per-variable lookup is a map hit.
            var declaredTypes = new Dictionary<string, XElement>(StringComparer.Ordinal);
            // TryAdd keeps the first declaration when a type name appears more than once.
            foreach (var el in root.Element("TypeDefinitions")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var typeName = (string)el.Attribute("name");
                // FMI 3.0: <EnumerationType name=..>; FMI 2.0: <SimpleType name=..><Enumeration>.
                var first = el.Name.LocalName == "SimpleType" ? el.Elements().FirstOrDefault() : el;
                if (!string.IsNullOrEmpty(typeName) && first != null)
                {
                    declaredTypes.TryAdd(typeName, first);
                }
            }

            // FMI 3.0 declares each variable as its type element (<Float64 .../>); the FMI 2.0 layout wraps it in <ScalarVariable>.
            foreach (var element in model.Elements())
            {
                var name = (string)element.Attribute("name");
                uint vr;
                if (string.IsNullOrEmpty(name) || !uint.TryParse((string)element.Attribute("valueReference"), NumberStyles.Integer, CultureInfo.InvariantCulture, out vr))
                {
                    continue;
                }
                // <Float64 name="x" valueReference="3"/> selects the element itself. In
                // <ScalarVariable><Real/></ScalarVariable> no child has a listed name, so
                // typeElement stays null.
                var typeElement = (element.Name.LocalName == "ScalarVariable" ? element.Elements() : new[] { element }).FirstOrDefault(e =>
                {
                    var t = e.Name.LocalName;
                    return t == "Float32" || t == "Float64" || t == "Int32" || t == "Int64" || t == "Boolean" || t == "String" || t == "Enumeration";
                });
                // FMI 3.0 elements with other names, such as UInt8 or Binary, are dropped. A
                // ScalarVariable without a matching child is kept and falls back to Float32 below.
                if (typeElement == null && element.Name.LocalName != "ScalarVariable")
                {
                    continue;
                }
                var typeName = typeElement?.Name.LocalName ?? "Float32";
                var declaredName = (string)typeElement?.Attribute("declaredType");
                XElement declared = declaredName != null && declaredTypes.TryGetValue(declaredName, out var found) ? found : null;
                // The inline child element (if any) carries per-variable range and
                // unit overrides; the attribute wins over the declaration.
                string Attr(string attribute) =>
                    ((string)typeElement?.Attribute(attribute)) ?? (string)declared?.Attribute(attribute);

                List<FmuEnumItem> items = null;
                // Items are collected only when the variable is an Enumeration whose declaredType
                // resolves to an Enumeration or EnumerationType declaration; otherwise items stays
                // null.
                if (typeName == "Enumeration" && declared != null && declared.Name?.LocalName is "Enumeration" or "EnumerationType")
                {
                    items = new List<FmuEnumItem>();
                    foreach (var item in declared.Elements("Item"))
                    {
                        var itemName = (string)item.Attribute("name");
                        int itemValue;
                        // Items lacking a name or an integer value are skipped instead of failing
                        // the whole variable.
                        if (!string.IsNullOrEmpty(itemName) && int.TryParse((string)item.Attribute("value"), NumberStyles.Integer, CultureInfo.InvariantCulture, out itemValue))
                        {
                            items.Add(new FmuEnumItem(itemName, itemValue));
                        }
                    }
                }
                // Causality defaults to "local" and variability to "continuous". The data type
                // comes from FmiVariableMap.CanonicalDataType, or falls back to the upper-cased
                // element name such as "FLOAT64". The start value comes from the attribute (FMI
                // 3.0) or a Start child's value. Unit, min and max prefer the variable's own
                // attribute over the declared type's, and nullDouble turns unparseable bounds into
                // null.
                variables.Add(new FmuVariable(
                    name,
                    vr,
                    (string)element.Attribute("causality") ?? "local",
                    (string)element.Attribute("variability") ?? "continuous",
                    FmiVariableMap.CanonicalDataType(typeName) ?? typeName.ToUpperInvariant(),
                    (string)typeElement?.Attribute("start") ?? (string)typeElement?.Element("Start")?.Attribute("value"),
                    Attr("unit"),
                    (string)element.Attribute("description"),
                    (string)element.Attribute("initial"),
                    nullDouble(Attr("min")),
                    nullDouble(Attr("max")),
                    declaredName,
                    items));
            }
            return variables;
        }

        /// <summary>
        /// Rejects entry names that could escape the extraction directory or otherwise confuse
        /// a downstream consumer.
        /// </summary>
        internal static bool TryNormalizeEntryName(string raw, out string name)
        {
            name = raw.Replace('\\', '/');
            if (name.Length == 0 || name.Contains('\0'))
            {
                return false;
            }
            if (name.StartsWith('/') || (name.Length >= 2 && name[1] == ':'))
            {
                return false;
            }
            foreach (var segment in name.Split('/'))
            {
                if (segment == "..")
                {
                    return false;
                }
            }
            // A final check by the running platform's own rules, for rooted forms the earlier
            // string tests miss.
            return !Path.IsPathRooted(name);
        }

        /// <summary>
        /// Moves a fully extracted package into place. The package directory only
        /// becomes visible once everything inside it is complete, so a crash
        /// mid-publish leaves no half entry. If a previous entry for the same sha is
        /// locked, the fresh contents are placed beside it in their own generation directory.
        /// </summary>
        private FmuImportResult Publish(string tempFile, FmuMeta meta)
        {
            var finalDir = Path.Combine(Root, meta.Sha256);
            // Staging lives under Root so that Directory.Move stays within the same volume.
            var stagingDir = Path.Combine(Root, ".staging-" + Guid.NewGuid().ToString("N"));
            var stagingExtracted = Path.Combine(stagingDir, ExtractedDirectoryName);
            try
            {
                Directory.CreateDirectory(stagingExtracted);
                FmuImportResult failure;
                try
                {
                    // ExtractWithLimits returns null on success or an Invalid result; a corrupt
                    // stream surfaces as InvalidDataException.
                    failure = ExtractWithLimits(tempFile, stagingExtracted);
                }
                catch (InvalidDataException ex)
                {
                    return new FmuImportResult(FmuImportStatus.Invalid, null, "INVALID_ZIP", "The package could not be extracted: " + ex.Message);
                }
                if (failure != null)
                {
                    return failure;
                }
                File.Copy(tempFile, Path.Combine(stagingDir, PackageFileName));
                File.WriteAllText(Path.Combine(stagingDir, MetaFileName), JsonSerializer.Serialize(meta, JsonOptions));

                // A finalDir that exists here had no usable extraction, otherwise ImportAsync
                // would have reported a cache hit. TryDeleteDirectory returns true once the
                // directory is gone.
                if (Directory.Exists(finalDir) && !TryDeleteDirectory(finalDir))
                {
                    // A locked, still existing cache entry survived the extraction
                    // sweep (typically an IDE that opened a file inside it). Fresh
                    // contents take their own generation directory so this upload is
                    // not lost; the stale one is swept later, once the lock is gone.
                    var fresh = FreshExtractedDirectoryName(finalDir);
                    // The extraction moves in first and the package copy follows; the meta is
                    // written to ".tmp" and renamed last, so it points at the fresh generation
                    // only once that generation is complete.
                    Directory.Move(stagingExtracted, Path.Combine(finalDir, fresh));
                    File.Copy(Path.Combine(stagingDir, PackageFileName), Path.Combine(finalDir, PackageFileName), overwrite: true);
                    var updated = meta with { ExtractedDirectory = fresh };
                    var finalMetaPath = Path.Combine(finalDir, MetaFileName);
                    File.WriteAllText(finalMetaPath + ".tmp", JsonSerializer.Serialize(updated, JsonOptions));
                    File.Move(finalMetaPath + ".tmp", finalMetaPath, overwrite: true);
                    // Older generations are removed best effort; locked ones stay until a later
                    // SweepStale.
                    DeleteOtherExtractions(finalDir, keep: fresh);
                    _logger.LogInformation("FMU '{Model}' {Sha} cached alongside a locked previous extraction as {Fresh}", meta.ModelName, meta.Sha256, fresh);
                    return new FmuImportResult(FmuImportStatus.Created, updated, null, null, meta.ByteLength);
                }
                // One rename makes meta.json and the contents appear together under the sha.
                Directory.Move(stagingDir, finalDir);
                _logger.LogInformation("FMU '{Model}' {Sha} cached ({Bytes} bytes, {Variables} variables)", meta.ModelName, meta.Sha256, meta.ByteLength, meta.Variables.Count);
                return new FmuImportResult(FmuImportStatus.Created, meta, null, null, meta.ByteLength);
            }
            finally
            {
                // Removes staging after failures, and on the fallback path where only the
                // extracted directory was moved out of it.
                if (Directory.Exists(stagingDir))
                {
                    TryDeleteDirectory(stagingDir);
                }
            }
        }

        /// <summary>The next free extraction-generation directory name for a package.</summary>
        private static string FreshExtractedDirectoryName(string packageDirectory)
        {
            // Tries "extracted~1", "extracted~2" and so on, returning the first name not taken by
            // either a directory or a file.
            for (var generation = 1; ; generation++)
            {
                var candidate = ExtractedDirectoryName + "~" + generation.ToString(CultureInfo.InvariantCulture);
                if (!Directory.Exists(Path.Combine(packageDirectory, candidate))
                    && !File.Exists(Path.Combine(packageDirectory, candidate)))
                {
                    return candidate;
                }
            }
        }

        /// <summary>Removes every extraction generation directory except <paramref name="keep"/>.</summary>
        private static void DeleteOtherExtractions(string packageDirectory, string keep)
        {
            // Best effort: a directory that cannot be deleted is left for a later sweep.
            foreach (var dir in Directory.EnumerateDirectories(packageDirectory))
            {
                var name = Path.GetFileName(dir);
                if (IsExtractedDirectoryName(name) && name != keep)
                {
                    TryDeleteDirectory(dir);
                }
            }
        }

        /// <summary>
        /// Removes extracted generations and staging leftovers that are no longer
        /// referenced and stopped holding locks (typically an IDE that opened a file
        /// inside a package at the time of an earlier import).
        /// </summary>
        private void SweepStale()
        {
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(Root))
                {
                    var name = Path.GetFileName(dir);
                    if (name.StartsWith(".staging-", StringComparison.Ordinal))
                    {
                        TryDeleteDirectory(dir);
                        continue;
                    }
                    // Skips names that are not already a normalised sha, such as ".uploads" or an
                    // upper-case variant.
                    if (NormalizeSha(name) != name)
                    {
                        continue;
                    }
                    if (!File.Exists(Path.Combine(dir, MetaFileName)))
                    {
                        // No commit marker: an interrupted publish (or a crash
                        // between two renames). Nothing points here; reclaim it,
                        // or its sha could never be re-imported.
                        TryDeleteDirectory(dir);
                        continue;
                    }
                    // GetMeta may also upgrade an outdated meta.json during the sweep.
                    var meta = GetMeta(name);
                    if (meta != null)
                    {
                        DeleteOtherExtractions(dir, keep: meta.ExtractedDirectory ?? ExtractedDirectoryName);
                    }
                }
                // Nothing in this instance can be uploading yet during construction, so every file
                // here is a leftover.
                var uploadsDir = Path.Combine(Root, ".uploads");
                if (Directory.Exists(uploadsDir))
                {
                    foreach (var file in Directory.EnumerateFiles(uploadsDir))
                    {
                        TryDeleteFile(file);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Sweeping stale FMU store entries failed in '{Root}'", Root);
            }
        }

        /// <summary>
        /// Re-validates each entry name, then resolves the full target path and requires it to
        /// start with the destination plus a separator. The trailing separator stops
        /// "/x/extracted2" from matching "/x/extracted". Returns null on success; on failure the
        /// partial files stay in staging for Publish to remove.
        /// </summary>
        private FmuImportResult ExtractWithLimits(string packagePath, string destination)
        {
            var destinationRoot = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
            long extracted = 0;
            using var archive = ZipFile.OpenRead(packagePath);
            foreach (var entry in archive.Entries)
            {
                if (!TryNormalizeEntryName(entry.FullName, out var name))
                {
                    return new FmuImportResult(FmuImportStatus.Invalid, null, "FMU_UNSAFE_PATH", $"Entry '{entry.FullName}' would escape the package directory.");
                }
                var target = Path.GetFullPath(Path.Combine(destination, name));
                // The prefix comparison ignores case.
                if (!target.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return new FmuImportResult(FmuImportStatus.Invalid, null, "FMU_UNSAFE_PATH", $"Entry '{entry.FullName}' would escape the package directory.");
                }
                // Entries whose names end in '/' are directory markers and produce no file.
                if (name.EndsWith('/'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Count actual decompressed bytes, not the header-declared size: a
                // crafted entry header may understate its length to slip under the cap.
                using var input = entry.Open();
                using var output = File.Create(target);
                var buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    extracted += read;
                    if (extracted > Options.MaxExtractedBytes)
                    {
                        return new FmuImportResult(FmuImportStatus.Invalid, null, "FMU_TOO_LARGE", $"The extracted content exceeds the limit of {Options.MaxExtractedBytes} bytes.");
                    }
                    output.Write(buffer, 0, read);
                }
            }
            return null;
        }

        /// <summary>Removes a cached package.</summary>
        public async Task<bool> DeleteAsync(string sha, CancellationToken ct = default)
        {
            var normalized = NormalizeSha(sha);
            if (normalized == null)
            {
                return false;
            }
            await _mutation.WaitAsync(ct);
            try
            {
                var dir = Path.Combine(Root, normalized);
                var metaPath = Path.Combine(dir, MetaFileName);
                if (!File.Exists(metaPath))
                {
                    return false;
                }
                // Delete the commit marker first: if the directory then cannot
                // be removed (IDE lock), nothing points at meta.json any more
                // and the orphan sweep reclaims it, so the sha can be
                // re-imported instead of dead-ending as a stale cache hit.
                TryDeleteFile(metaPath);
                if (!TryDeleteDirectory(dir))
                {
                    // Still locked; SweepStale retries on the next startup.
                    _logger.LogInformation("FMU {Sha} directory is still locked and stays for a later sweep", normalized);
                }
            }
            finally
            {
                _mutation.Release();
            }

            // Trust has its own lock, so revocation does not need the mutation semaphore.
            await RevokeTrustAsync(normalized);
            return true;
        }

        /// <summary>
        /// Marks a cached package as authorized for adapter bindings. The
        /// caller is responsible for having verified identity; the store only
        /// persists the decision. Returns false if the package is unknown.
        /// </summary>
        public Task<bool> SetTrustedAsync(string sha, string origin)
        {
            var normalized = NormalizeSha(sha);
            var meta = normalized == null ? null : GetMeta(normalized);
            if (meta == null)
            {
                return Task.FromResult(false);
            }
            lock (_trustLock)
            {
                // Ordinal comparison matches the lower-case keys that NormalizeSha produces.
                var updated = new Dictionary<string, FmuTrustEntry>(_trusted, StringComparer.Ordinal)
                {
                    [meta.Sha256] = new FmuTrustEntry(DateTimeOffset.UtcNow, meta.ModelName, meta.Guid, origin)
                };
                SaveTrust(updated);
                _trusted = updated;
            }
            _logger.LogWarning(
                "FMU '{Model}' {Sha} authorized for adapter bindings (origin: {Origin}). Its variables can now be driven through the binding paths.",
                meta.ModelName, meta.Sha256, origin ?? "unknown");
            TrustChanged?.Invoke(meta.Sha256);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Returns whether the sha was in the set; when it was not, nothing is written and no event
        /// fires.
        /// </summary>
        public Task<bool> RevokeTrustAsync(string sha)
        {
            var normalized = NormalizeSha(sha);
            if (normalized == null)
            {
                return Task.FromResult(false);
            }
            bool existed;
            lock (_trustLock)
            {
                existed = _trusted.ContainsKey(normalized);
                if (existed)
                {
                    var updated = new Dictionary<string, FmuTrustEntry>(_trusted, StringComparer.Ordinal);
                    updated.Remove(normalized);
                    SaveTrust(updated);
                    _trusted = updated;
                }
            }
            if (existed)
            {
                _logger.LogInformation("FMU {Sha} removed from the adapter trust set", normalized);
                TrustChanged?.Invoke(normalized);
            }
            return Task.FromResult(existed);
        }

        /// <summary>
        /// Normalises keys and drops invalid ones; keys that differ only in case collapse, and the
        /// later one wins. A missing or unreadable file yields an empty set.
        /// </summary>
        private Dictionary<string, FmuTrustEntry> LoadTrust()
        {
            var path = Path.Combine(Root, TrustFileName);
            if (!File.Exists(path))
            {
                return new Dictionary<string, FmuTrustEntry>(StringComparer.Ordinal);
            }
            try
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, FmuTrustEntry>>(File.ReadAllText(path), JsonOptions);
                var result = new Dictionary<string, FmuTrustEntry>(StringComparer.Ordinal);
                // A file containing JSON null is treated as an empty set.
                foreach (var (key, value) in loaded ?? new Dictionary<string, FmuTrustEntry>())
                {
                    var normalized = NormalizeSha(key);
                    if (normalized != null)
                    {
                        result[normalized] = value;
                    }
                }
                return result;
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                _logger.LogWarning(ex, "Adapter trust file '{File}' is unreadable; starting with no trusted packages", TrustFileName);
                return new Dictionary<string, FmuTrustEntry>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Exceptions propagate, and the callers then skip swapping _trusted.
        /// </summary>
        private void SaveTrust(Dictionary<string, FmuTrustEntry> trusted)
        {
            // Written via a temp file and an atomic rename so a crash cannot leave
            // a truncated trust file that fails open (missing file = nothing trusted).
            var path = Path.Combine(Root, TrustFileName);
            // A fixed temp name is enough because every caller holds _trustLock.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(trusted, JsonOptions));
            File.Move(temp, path, overwrite: true);
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best effort: a leftover file only wastes disk until the next sweep.
            }
        }

        /// <summary>
        /// Returns true when the directory is gone or never existed, and false on I/O or access
        /// errors; a failed recursive delete may already have removed part of the tree.
        /// </summary>
        private static bool TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses with the invariant culture and returns null for null, unparseable, NaN or
        /// infinite input. "-1.5" gives -1.5 and "1e3" gives 1000, while "1,5" and "Infinity" give
        /// null.
        /// </summary>
        internal static double? nullDouble(string raw)
        {
            double v;
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v)
                ? v
                : (double?)null;
        }

        /// <summary>
        /// Read-only stream wrapper that fails once more than a set number of bytes were read.
        /// </summary>
        private sealed class LimitedReadStream : Stream
        {
            private readonly Stream _inner;
            private readonly long _limit;
            private long _read;

            public LimitedReadStream(Stream inner, long limit)
            {
                _inner = inner;
                _limit = limit;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            /// <summary>
            /// Reports the number of bytes read so far; setting it is not supported.
            /// </summary>
            public override long Position { get => _read; set => throw new NotSupportedException(); }
            public override void Flush() { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                var n = _inner.Read(buffer, offset, count);
                _read += n;
                if (_read > _limit)
                {
                    throw new InvalidDataException("modelDescription.xml exceeds the size limit.");
                }
                return n;
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _inner.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
