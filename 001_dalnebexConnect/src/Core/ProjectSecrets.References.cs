using Newtonsoft.Json.Linq;

namespace dalnebex.Connect.Core;

public static partial class ProjectSecrets
{
    /// <summary>
    /// On read: every <c>{"$secretRef": "key"}</c> object in a connect file becomes the sidecar
    /// sentinel string of that key, the form the application works with.
    /// </summary>
    public static void LiftReferences(JToken token)
    {
        switch (token)
        {
            case JObject obj:
                // The properties are copied before the loop, because values are replaced while
                // iterating.
                foreach (var property in obj.Properties().ToList())
                {
                    if (TryReferenceKey(property.Value, out var key)) property.Value = SidecarSentinel(key);
                    else LiftReferences(property.Value);
                }
                break;
            case JArray array:
                for (var i = 0; i < array.Count; i++)
                {
                    if (TryReferenceKey(array[i], out var key)) array[i] = SidecarSentinel(key);
                    else LiftReferences(array[i]);
                }
                break;
        }
    }

    /// <summary>
    /// On write: every sidecar sentinel string becomes a <c>{"$secretRef": "key"}</c> object, so
    /// the file on disk names the secret without holding it.
    /// </summary>
    public static void LowerReferences(JObject document) => Lower(document);

    private static void Lower(JToken token)
    {
        switch (token)
        {
            case JObject obj:
                foreach (var property in obj.Properties().ToList())
                {
                    // A sentinel string is replaced by the reference object. Any other value is
                    // walked, so sentinels at any nesting depth are found.
                    if (TrySentinelKey(property.Value, out var key)) property.Value = new JObject { [SecretRefProperty] = key };
                    else Lower(property.Value);
                }
                break;
            case JArray array:
                for (var i = 0; i < array.Count; i++)
                {
                    if (TrySentinelKey(array[i], out var key)) array[i] = new JObject { [SecretRefProperty] = key };
                    else Lower(array[i]);
                }
                break;
        }
    }

    private static bool TryReferenceKey(JToken token, out string key)
    {
        key = string.Empty;
        // Only an object whose single property is a string "$secretRef" counts. An object with
        // more properties is walked as ordinary data, and a blank key is not a reference.
        if (token is not JObject { Count: 1 } obj
            || obj.GetValue(SecretRefProperty) is not JValue { Type: JTokenType.String } value)
            return false;
        key = (string)value!;
        return !string.IsNullOrWhiteSpace(key);
    }

    private static bool TrySentinelKey(JToken token, out string key)
    {
        key = string.Empty;
        // Environment sentinels do not match SecretSentinel, so they stay as plain strings on
        // disk.
        if (token is not JValue { Type: JTokenType.String } value) return false;
        var match = SecretSentinel.Match((string)value!);
        if (!match.Success) return false;
        key = match.Groups[1].Value;
        return true;
    }
}
