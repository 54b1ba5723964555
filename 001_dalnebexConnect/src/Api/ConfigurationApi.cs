/*
 * Holds the configuration document API paths as PathString values for matching against request
 * paths, which PathString compares case-insensitively.
 */
namespace dalnebex.Connect.Api;

/// <summary>Paths of the configuration document API whose writes need the active document lease.</summary>
public static class ConfigurationApi
{
    /// <summary>
    /// Every other path here starts with this one, so a segment-prefix match against it also covers
    /// all of them.
    /// </summary>
    public static readonly PathString DocumentPath = "/api/configuration";
    public static readonly PathString MigratePath = "/api/configuration/migrate";
    public static readonly PathString ComponentsPath = "/api/configuration/components";
    /// <summary>
    /// The json variants sit under an extra /json segment parallel to the plain paths.
    /// </summary>
    public static readonly PathString JsonComponentsPath = "/api/configuration/json/components";
    public static readonly PathString UIPath = "/api/configuration/ui";
    public static readonly PathString UISignalsPath = "/api/configuration/ui/signals";
    public static readonly PathString JsonUISignalsPath = "/api/configuration/json/ui/signals";
    public static readonly PathString UIViewsPath = "/api/configuration/ui/views";
    public static readonly PathString JsonUIViewsPath = "/api/configuration/json/ui/views";
    public static readonly PathString UITabsPath = "/api/configuration/ui/tabs";
    public static readonly PathString JsonUITabsPath = "/api/configuration/json/ui/tabs";
    public static readonly PathString FacetPath = "/api/configuration/facets";
}
