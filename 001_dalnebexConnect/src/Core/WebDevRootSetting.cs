/*
 * Reads and rewrites the Web section of a JSON settings file that records which HMI developer
 * project is selected, its dev port, and a list of recently used projects. Apply and ClearProject
 * change the file through WebProjectRootSetting.Mutate and return what it returns; the readers
 * parse the file themselves and fall back to null or an empty list on any failure. A selection is
 * stored under exactly one of two properties, chosen by the pick's setting key, and Apply removes
 * the other one. The recent list is written back as an array of objects and is capped at eight
 * entries when read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Core;

/// <summary>
/// File-based HMI developer projects, stored in the shared Web section of the settings file.
/// </summary>
public static class WebDevRootSetting
{
    public const string Section = "Web";
    public const string RecentProperty = "RecentDevRoots";
    public const string DevPortProperty = "DevPort";
    public const string DevRootProperty = "DevRoot";

    public static string Apply(string path, WebDevRootPick pick, int devPort) =>
        WebProjectRootSetting.Mutate(path, root =>
        {
            var section = SectionOf(root, create: true)!;
            // Removes whichever of the two project properties the pick does not use. Without this,
            // an older value under the other property could stay in the file next to the new one.
            var superseded = pick.SettingKey == WebProjectRootSetting.Key
                ? DevRootProperty
                : WebProjectRootSetting.Property;
            section.Remove(superseded);
            section[PropertyOf(pick.SettingKey)] = pick.SettingValue;
            section[DevPortProperty] = devPort;
            // Reads the current list, lets WebDevRootPicker.Remember merge the new entry into it,
            // and writes the result back. Because the list passes through Deserialize, the list
            // given to Remember holds at most eight entries.
            section[RecentProperty] = Serialize(WebDevRootPicker.Remember(
                Deserialize(section[RecentProperty]),
                new WebDevRootEntry(pick.WebRoot, pick.SettingKey, pick.SettingValue, devPort)));
        });

    public static string ClearProject(string path) =>
        WebProjectRootSetting.Mutate(path, root =>
        {
            // Passing create: false means clearing a file with no Web section adds nothing to it.
            var section = SectionOf(root, create: false);
            if (section is null) return;
            section.Remove(WebProjectRootSetting.Property);
            section.Remove(DevRootProperty);
        });

    public static string? ReadDevRoot(string path) => ReadString(path, DevRootProperty);

    /// <summary>
    /// True when either the project-root setting or the DevRoot property holds a non-blank value.
    /// </summary>
    public static bool HasStoredProject(string path) =>
        WebProjectRootSetting.Read(path) is not null || ReadDevRoot(path) is not null;

    public static IReadOnlyList<WebDevRootEntry> ReadRecent(string path)
    {
        try
        {
            if (!File.Exists(path)) return Array.Empty<WebDevRootEntry>();
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            return Deserialize((root?[Section] as JsonObject)?[RecentProperty]);
        }
        catch { return Array.Empty<WebDevRootEntry>(); }
    }

    private static string? ReadString(string path, string property)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            // A missing Section, a missing property or a non-string value all give null here, or
            // end in the catch below. Blank strings are also reported as null.
            var value = (root?[Section] as JsonObject)?[property]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch { return null; }
    }

    private static JsonObject? SectionOf(JsonObject root, bool create)
    {
        if (root[Section] is JsonObject section) return section;
        if (!create) return null;
        var created = new JsonObject();
        root[Section] = created;
        return created;
    }

    /// <summary>
    /// Maps the pick's setting key to the property that stores it. WebProjectRootSetting.Key goes
    /// to WebProjectRootSetting.Property, and any other key goes to DevRoot.
    /// </summary>
    private static string PropertyOf(string settingKey) =>
        settingKey == WebProjectRootSetting.Key ? WebProjectRootSetting.Property : DevRootProperty;

    private static JsonArray Serialize(IReadOnlyList<WebDevRootEntry> entries)
    {
        var array = new JsonArray();
        foreach (var entry in entries)
        {
            // Each entry stores its port under the same "DevPort" name that the section uses for
            // the current port.
            array.Add(new JsonObject
            {
                ["web_root"] = entry.WebRoot,
                ["setting_key"] = entry.SettingKey,
                ["setting_value"] = entry.SettingValue,
                [DevPortProperty] = entry.DevPort
            });
        }
        return array;
    }

    private static IReadOnlyList<WebDevRootEntry> Deserialize(JsonNode? node)
    {
        if (node is not JsonArray array) return Array.Empty<WebDevRootEntry>();
        var entries = new List<WebDevRootEntry>();
        foreach (var item in array)
        {
            // Items that are not objects, or that lack any of the three string fields, are skipped
            // rather than failing the whole list.
            if (item is not JsonObject entry) continue;
            var webRoot = Value(entry, "web_root");
            var settingKey = Value(entry, "setting_key");
            var settingValue = Value(entry, "setting_value");
            if (webRoot is null || settingKey is null || settingValue is null) continue;

            var devPort = WebHostModeResolver.DefaultDevPort;
            // A missing or non-integer port falls back to 5173 instead of dropping the entry.
            try { if (entry[DevPortProperty] is { } port) devPort = port.GetValue<int>(); }
            catch { }

            entries.Add(new WebDevRootEntry(webRoot, settingKey, settingValue, devPort));
            // Stops after eight valid entries, so later items in a longer stored array are
            // ignored.
            if (entries.Count == 8) break;
        }
        return entries;
    }

    private static string? Value(JsonObject item, string property)
    {
        try
        {
            var value = item[property]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch { return null; }
    }
}
