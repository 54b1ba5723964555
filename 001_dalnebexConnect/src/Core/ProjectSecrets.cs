using System.Reflection;
using System.Text.RegularExpressions;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Core;

/// <summary>
/// Keeps credentials out of the configuration. Inside the application they are replaced by a
/// <see cref="SecretSentinel" />; before anything reaches disk, <see cref="Blank" /> writes them to
/// the secrets sidecar and puts the sentinel into the document. <see cref="Resolve" /> turns
/// sidecar and environment sentinels back into the secrets at load time.
/// </summary>
public static partial class ProjectSecrets
{
    public const string SecretRefProperty = "$secretRef";

    /// <summary>
    /// The key is everything up to the closing '&gt;'. For example,
    /// "&lt;dalnebex.connect.secret:cell-1.password&gt;" yields the key "cell-1.password".
    /// </summary>
    private static readonly Regex SecretSentinel = new(@"^<dalnebex\.connect\.secret:([^>]+)>$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A variable must look like an identifier, so "&lt;$env.ROBOT_PW&gt;" yields ROBOT_PW. Any
    /// other text is treated as a literal value.
    /// </summary>
    private static readonly Regex EnvSentinel = new(@"^<\$env\.([A-Za-z_][A-Za-z0-9_]*)>$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly HashSet<string> CredentialNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Password",
        "WebPassword",
        "LicenseNumber",
        "Password",
        "Password",
        "Password",
        "Password",
    };

    /// <summary>
    /// Login names that travel with their password. They are treated as credentials on
    /// <see cref="StaubliSettings" /> and wherever the caller asks for them.
    /// </summary>
    private static readonly HashSet<string> LoginNames = new(StringComparer.OrdinalIgnoreCase) { "Username", "WebUsername" };

    /// <summary>
    /// Objects nested deeper than this are not searched. The limit also bounds the walk when the
    /// object graph contains cycles.
    /// </summary>
    private const int MaxWalkDepth = 8;

    public static bool IsCredentialName(string name) => CredentialNames.Contains(name);

    public static string SidecarSentinel(string key) => "<dalnebex.connect.secret:" + key + ">";

    public static string EnvironmentSentinel(string variable) => "<$env." + variable + ">";

    public static bool IsReference(string? value) => value is not null && (SecretSentinel.IsMatch(value) || EnvSentinel.IsMatch(value));

    /// <summary>
    /// Undoes <see cref="Blank" />: every sentinel becomes the concrete secret again.
    ///
    /// <para>
    /// Returns what this call resolved. <see cref="SecretResolution.Shadow" /> maps each
    /// <b>resolved</b> value to the reference it stands for, so <see cref="Blank" /> can carry an
    /// unchanged secret forward. A reference that cannot be resolved is recorded as a failure and
    /// the field is set to null.
    /// </para>
    /// </summary>
    public static SecretResolution Resolve(
        IEnumerable<object?> roots,
        IReadOnlyDictionary<string, string> sidecar,
        Func<string, string?>? environment = null)
    {
        // Without an injected lookup, real process environment variables are read.
        environment ??= Environment.GetEnvironmentVariable;
        Dictionary<string, string> shadow = new(StringComparer.Ordinal);
        List<SecretResolutionFailure> failures = [];

        foreach ((object? owner, PropertyInfo property, string path, string? interfaceId) in EnumerateCredentialFields(roots))
        {
            if (property.GetValue(owner) is not string value || !IsReference(value))
            {
                continue;
            }

            string? secret = null;
            Match secretRef = SecretSentinel.Match(value);
            if (secretRef.Success)
            {
                string key = secretRef.Groups[1].Value;
                // An empty sidecar value is treated the same as an absent key.
                secret = sidecar.TryGetValue(key, out string? fromSidecar) ? fromSidecar : null;
                if (string.IsNullOrEmpty(secret))
                {
                    failures.Add(new SecretResolutionFailure(interfaceId, path, value, "no value is recorded under \"" + key + "\" in secrets.json beside the project file - run `connect credentials rebind` on the machine that owns that file"));
                    // The marker is not a password; null is what "never had one" means.
                    property.SetValue(owner, null);
                    continue;
                }
            }
            else
            {
                string variable = EnvSentinel.Match(value).Groups[1].Value;
                secret = environment(variable);
                if (string.IsNullOrEmpty(secret))
                {
                    failures.Add(new SecretResolutionFailure(interfaceId, path, value, "environment variable \"" + variable + "\" is not set"));
                    property.SetValue(owner, null);
                    continue;
                }
            }
            // If two fields resolve to the same secret, the later field's reference wins in the
            // shadow.
            shadow[secret] = value;
            // What a consumer reads is the secret, exactly as a literal would have been.
            property.SetValue(owner, secret);
        }

        return new SecretResolution(shadow, failures);
    }

    /// <summary>
    /// Moves literal credentials into the sidecar and returns <b>true if anything must therefore
    /// be written</b>. <paramref name="sidecar" /> is mutated; it is the caller's responsibility
    /// to persist it. The document never contains a secret after this returns.
    ///
    /// <para>
    /// A field holding a value that <see cref="Resolve" /> produced gets its original reference
    /// back instead of a second sidecar key.
    /// </para>
    /// </summary>
    public static bool Blank(IEnumerable<object?> roots, SecretResolution resolution, IDictionary<string, string> sidecar, Func<string, string, string>? keyFactory = null)
    {
        keyFactory ??= DefaultKeyFactory;
        bool changed = false;
        // The fields are materialized so both passes see the same fields. The first pass reserves
        // every key that is already referenced, so new keys never collide with them.
        List<CredentialField> fields = [.. EnumerateCredentialFields(roots)];
        HashSet<string> taken = new(StringComparer.Ordinal);
        foreach (CredentialField field in fields)
        {
            if (field.Property.GetValue(field.Owner) is string held && held.Length > 0)
            {
                // A literal that Resolve produced reserves the key of its original reference.
                string? heldReference = IsReference(held) ? held : resolution.Shadow.TryGetValue(held, out string? known) ? known : null;
                if (heldReference is not null)
                {
                    taken.Add(ReferenceNameOf(heldReference));
                }
            }
        }

        foreach ((object? owner, PropertyInfo property, string path, string? interfaceId) in fields)
        {
            // Only non-empty literals are moved. Empty values and existing references are left as
            // they are.
            if (property.GetValue(owner) is not string value || value.Length == 0 || IsReference(value))
            {
                continue;
            }

            // An unchanged resolved secret gets its original reference back. No new sidecar key is
            // made, and it does not set changed.
            if (resolution.Shadow.TryGetValue(value, out string? reference))
            {
                property.SetValue(owner, reference);
                continue;
            }

            // With the default factory, interface "Cell 1" and property Password give
            // "Cell-1.password".
            string baseKey = keyFactory(interfaceId!, property.Name);
            string key = baseKey;
            // Collisions get a numeric suffix that starts at 2: "Cell-1.password", then
            // "Cell-1.password.2", then "Cell-1.password.3".
            for (int n = 2; !taken.Add(key); n++)
            {
                key = baseKey + "." + n;
            }
            sidecar[key] = value;
            string reference2 = SidecarSentinel(key);
            // Recording the pair lets Unblank restore this value, and lets a later Blank with the
            // same resolution reuse this key.
            resolution.Remember(value, reference2);
            property.SetValue(owner, reference2);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Combines a fresh resolution with a previous one: resolved values the configuration still
    /// holds keep their reference, and a previous failure is carried onto a field that is still
    /// empty.
    /// </summary>
    public static SecretResolution CarryForward(IEnumerable<object?> roots, SecretResolution previous, SecretResolution fresh)
    {
        // When there is nothing previous to combine, the fresh result is returned unchanged.
        if (previous.Shadow.Count == 0 && previous.Failures.Count == 0)
        {
            return fresh;
        }

        Dictionary<string, string> shadow = new(fresh.Shadow, StringComparer.Ordinal);
        List<SecretResolutionFailure> failures = [.. fresh.Failures];
        // Failures are matched by interface id and leaf path, so a failure still matches after its
        // interface moves within a list.
        HashSet<(string? InterfaceId, string Path)> pinned = failures.Select(f => (f.InterfaceId, LeafPath(f.FieldPath))).ToHashSet();
        Dictionary<(string? InterfaceId, string Path), SecretResolutionFailure> asWritten = [];
        foreach (SecretResolutionFailure failure in previous.Failures)
        {
            asWritten[(failure.InterfaceId, LeafPath(failure.FieldPath))] = failure;
        }

        foreach ((object? owner, PropertyInfo property, string path, string? interfaceId) in EnumerateCredentialFields(roots))
        {
            // A null field may be one that Resolve cleared. A previous failure is carried onto it
            // once per key, unless the fresh resolution already reports a failure there.
            if (property.GetValue(owner) is not string value)
            {
                (string? InterfaceId, string Path) key = (interfaceId, LeafPath(path));
                if (!pinned.Contains(key) && asWritten.TryGetValue(key, out SecretResolutionFailure? carried))
                {
                    // The carried failure is given the field's current path.
                    failures.Add(carried with { FieldPath = path });
                    pinned.Add(key);
                }
                continue;
            }
            // Only a literal that the fresh shadow lacks and the previous shadow knows gets its
            // old reference.
            if (IsReference(value) || shadow.ContainsKey(value) || !previous.Shadow.TryGetValue(value, out string? reference))
            {
                continue;
            }
            shadow[value] = reference;
        }

        return new SecretResolution(shadow, failures);
    }

    /// <summary>
    /// Puts the resolved secret back into every field that holds a reference known to
    /// <paramref name="resolution" />.
    /// </summary>
    public static void Unblank(IEnumerable<object?> roots, SecretResolution resolution)
    {
        foreach ((object? owner, PropertyInfo property, _, _) in EnumerateCredentialFields(roots))
        {
            // The lookup is by reference. A reference that no resolved value maps to stays in the
            // field.
            if (property.GetValue(owner) is not string value || !IsReference(value) || !resolution.TryGetValue(value, out string? secret))
            {
                continue;
            }
            property.SetValue(owner, secret);
        }
    }

    private static string DefaultKeyFactory(string interfaceId, string propertyName) => Slug(interfaceId ?? "interface") + "." + propertyName.ToLowerInvariant();

    private static string Slug(string value) => ProjectPaths.Slug(value, "interface", false);

    /// <summary>
    /// Describes every non-empty credential field, keyed by interface id, then by <b>leaf field
    /// name</b> (<see cref="LeafPath" />). A value found in <paramref name="shadow" /> is reported
    /// with the reference it stands for; each entry carries the bare reference name
    /// (<see cref="ReferenceNameOf" />).
    /// </summary>
    public static Dictionary<string, Dictionary<string, object?>> DescribeCredentials(IEnumerable<object?> roots, IReadOnlyDictionary<string, string>? shadow = null)
    {
        Dictionary<string, Dictionary<string, object?>> credentials = new(StringComparer.Ordinal);

        foreach ((object? owner, PropertyInfo property, string path, string? interfaceId) in EnumerateCredentialFields(roots))
        {
            if (property.GetValue(owner) is not string value || value.Length == 0)
            {
                continue;
            }
            // The shadow maps a RESOLVED value back to the reference it stands for (Resolve).
            string reference = shadow is not null && shadow.TryGetValue(value, out string? withheld)
                ? withheld
                : value;

            string interfaceKey = interfaceId ?? string.Empty;
            if (!credentials.TryGetValue(interfaceKey, out Dictionary<string, object?>? entry))
            {
                entry = credentials[interfaceKey] = new Dictionary<string, object?>(StringComparer.Ordinal);
            }
            // A later field with the same leaf path in the same interface overwrites an earlier
            // one. A literal that is not in the shadow is reported with an empty name, so the
            // value itself never appears.
            entry[LeafPath(path)] = new { secretRef = true, value = ReferenceNameOf(reference) };
        }

        return credentials;
    }

    /// <summary>
    /// Clears every non-empty credential field.
    /// </summary>
    public static void Redact(IEnumerable<object?> roots)
    {
        foreach ((object? owner, PropertyInfo property, _, _) in EnumerateCredentialFields(roots))
        {
            if (property.GetValue(owner) is string value && value.Length > 0)
            {
                property.SetValue(owner, null);
            }
        }
    }

    /// <summary>
    /// The bare name behind a reference: the key of a <see cref="SecretSentinel" />, or
    /// <c>$env.</c> plus the variable of an environment sentinel. Anything else yields an empty string.
    /// </summary>
    private static string ReferenceNameOf(string value)
    {
        Match secret = SecretSentinel.Match(value);
        if (secret.Success)
        {
            return secret.Groups[1].Value;
        }
        Match environment = EnvSentinel.Match(value);
        return environment.Success ? "$env." + environment.Groups[1].Value : string.Empty;
    }

    /// <summary>
    /// <b>Saving</b> keeps what is already stored for a credential the incoming document omits.
    /// Only null means "not provided"; any other value, including an empty one, is kept.
    ///
    /// Matched by interface id and leaf name rather than by full path.
    /// </summary>
    public static void PreserveOmittedCredentials(IReadOnlyList<InterfaceConfig> incoming, IReadOnlyList<InterfaceConfig> existing)
    {
        // If ids are duplicated, the first stored interface wins. Stored interfaces without an id
        // are never matched.
        Dictionary<string, InterfaceConfig> existingById = existing.Where(i => !string.IsNullOrEmpty(i.Id)).GroupBy(i => i.Id!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        foreach (InterfaceConfig interfaceConfig in incoming)
        {
            // An incoming interface without an id looks up the empty string, which was excluded
            // above, so it matches nothing.
            if (!existingById.TryGetValue(interfaceConfig.Id ?? string.Empty, out InterfaceConfig? current))
            {
                continue;
            }
            ConfigUrlCredentials.PreserveMasked(interfaceConfig, current);
            // Login names are included here, so an omitted user name is kept the same way as a
            // password.
            Dictionary<string, CredentialField> stored = EnumerateCredentialFields([current], includeLoginNames: true).ToDictionary(f => LeafPath(f.Path), f => f, StringComparer.Ordinal);

            foreach (CredentialField field in EnumerateCredentialFields([interfaceConfig], includeLoginNames: true))
            {
                if (field.Property.GetValue(field.Owner) is not null)
                {
                    continue;
                }
                if (!stored.TryGetValue(LeafPath(field.Path), out CredentialField previous))
                {
                    continue;
                }
                if (previous.Property.GetValue(previous.Owner) is string masked)
                {
                    field.Property.SetValue(field.Owner, masked);
                }
            }
        }
    }

    private static string LeafPath(string path)
    {
        int cut = path.IndexOf(']');
        // This drops everything up to and including the first "].". For example,
        // "Project.Interfaces[3].Robot.Password" becomes "Robot.Password". A path with no ']'
        // stays whole.
        return cut < 0 || cut + 2 > path.Length ? path : path[(cut + 2)..];
    }

    /// <summary>
    /// Every string field that may hold a credential, anywhere in the reachable graph.
    /// </summary>
    internal static IEnumerable<CredentialField> EnumerateCredentialFields(IEnumerable<object?> roots, bool includeLoginNames = false)
    {
        foreach (object? root in roots)
        {
            if (root is null)
            {
                continue;
            }
            foreach (CredentialField field in Walk(root, root.GetType().Name, null, 0, includeLoginNames))
            {
                yield return field;
            }
        }
    }

    private static IEnumerable<CredentialField> Walk(object owner, string path, string? interfaceId, int depth, bool includeLoginNames)
    {
        if (depth > MaxWalkDepth)
        {
            yield break;
        }

        // Fields below an InterfaceConfig are attributed to its id, and nested objects inherit
        // that id.
        if (owner is InterfaceConfig named)
        {
            interfaceId = named.Id;
        }

        foreach (PropertyInfo property in owner.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead)
            {
                continue;
            }
            Type type = property.PropertyType;
            if (type == typeof(string))
            {
                // Credential names everywhere; login names on StaubliSettings or when asked for.
                if (property.CanWrite && (IsCredentialName(property.Name)
                        || owner is StaubliSettings && LoginNames.Contains(property.Name)
                        || includeLoginNames && LoginNames.Contains(property.Name)))
                {
                    yield return new CredentialField(owner, property, path + "." + property.Name, interfaceId);
                }
                continue;
            }
            // Value types, including nullable ones, cannot hold a credential and are not walked.
            if (type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(DateTime) || Nullable.GetUnderlyingType(type)?.IsValueType == true)
            {
                continue;
            }
            object? value;
            try
            {
                // A property whose getter throws is skipped, and the walk continues with the next
                // property.
                value = property.GetValue(owner);
            }
            catch (TargetInvocationException)
            {
                continue;
            }
            if (value is null)
            {
                continue;
            }
            // Items of any collection are walked, whatever the collection's own type. The
            // IsConfigType check below applies only to single objects.
            if (value is System.Collections.IEnumerable enumerable and not string)
            {
                int index = 0;
                foreach (object? item in enumerable)
                {
                    // Null, primitive and string items are skipped but still counted, so the index
                    // matches each item's position.
                    if (item is null || item.GetType().IsPrimitive || item is string)
                    {
                        index++;
                        continue;
                    }
                    foreach (CredentialField nested in Walk(item, path + "." + property.Name + "[" + index + "]", interfaceId, depth + 1, includeLoginNames))
                    {
                        yield return nested;
                    }
                    index++;
                }
                continue;
            }
            if (IsConfigType(value.GetType()))
            {
                foreach (CredentialField nested in Walk(value, path + "." + property.Name, interfaceId, depth + 1, includeLoginNames))
                {
                    yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// Only the application's own types are walked into.
    /// </summary>
    private static bool IsConfigType(Type type) => type.Namespace?.StartsWith("dalnebex.Connect.", StringComparison.Ordinal) == true;

    /// <summary>
    /// One string field that the credential machinery may write back to.
    /// <see cref="Owner" /> is the object that actually holds the value.
    /// </summary>
    internal readonly record struct CredentialField(object Owner, PropertyInfo Property, string Path, string? InterfaceId);
}

public sealed class SecretResolution
{
    // Maps each resolved value to the reference it stands for.
    private readonly Dictionary<string, string> _shadow;

    internal SecretResolution(Dictionary<string, string> shadow, IReadOnlyList<SecretResolutionFailure> failures)
    {
        _shadow = shadow;
        Failures = failures;
    }

    /// <summary>
    /// "Nothing was resolved, and nothing is blocked".
    /// </summary>
    public static SecretResolution Empty => new(new(StringComparer.Ordinal), []);

    public IReadOnlyDictionary<string, string> Shadow => _shadow;

    public IReadOnlyList<SecretResolutionFailure> Failures { get; }

    /// <summary>
    /// A null interface id never blocks, even if failures were recorded without an id.
    /// </summary>
    public bool Blocks(string? interfaceId) => interfaceId is not null && Failures.Any(failure => string.Equals(failure.InterfaceId, interfaceId, StringComparison.Ordinal));

    public string? BlockReason(string? interfaceId) => interfaceId is null ? null : Failures.Where(failure => string.Equals(failure.InterfaceId, interfaceId, StringComparison.Ordinal)).Select(failure => "Secret is not available: " + failure.FieldPath + " is " + failure.Reference + ", but " + failure.Reason).FirstOrDefault();

    internal void Remember(string value, string reference)
    {
        // A reference stands for one value only; older values mapped to it are dropped.
        foreach (string stale in _shadow.Where(pair => string.Equals(pair.Value, reference, StringComparison.Ordinal) && !string.Equals(pair.Key, value, StringComparison.Ordinal)).Select(pair => pair.Key).ToList())
        {
            _shadow.Remove(stale);
        }
        _shadow[value] = reference;
    }

    internal bool TryGetValue(string reference, out string value)
    {
        // This is a reverse lookup by reference, done by scanning every pair. The first matching
        // value is returned.
        foreach (KeyValuePair<string, string> pair in _shadow)
        {
            if (string.Equals(pair.Value, reference, StringComparison.Ordinal))
            {
                value = pair.Key;
                return true;
            }
        }
        value = string.Empty;
        return false;
    }
}
