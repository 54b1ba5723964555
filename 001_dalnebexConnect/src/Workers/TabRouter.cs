/*
 * Stop outcomes for tabs, and the string codes reported when a tab target cannot be used: not
 * found, gone, not callable or catalog changed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;

namespace dalnebex.Connect.Workers;

public enum StopOutcomeKind
{
    AllStopped,
    Failed,
    TimedOut,
}

internal static class TabTargetErrors
{
    internal const string NotFound = "TAB_NOT_FOUND";
    internal const string Gone = "TAB_GONE";
    internal const string NotCallable = "TAB_NOT_CALLABLE";
    internal const string CatalogChanged = "TAB_CATALOG_CHANGED";
}
