namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>States a SolidCraft/CAD Live session reports to the browser (<c>status</c> of a property update).</summary>
internal static class SolidCraftStates
{
    /// <summary>
    /// These strings are sent as is in the status field, so renaming one changes what the browser
    /// receives.
    /// </summary>
    public const string AwaitingBrowser = "awaiting-browser";
    public const string BrowserTooOld = "browser-too-old";
    public const string BrowserPaused = "browser-paused";
    public const string Offline = "offline";
    public const string Launching = "launching";
    public const string OpenInSolidCraft = "open-in-solidcraft";
    public const string Connected = "connected";
    public const string DesignCanceled = "design-canceled";
    /// <summary>
    /// Aliases the sync session's own constant, so the status sent here and the value the session
    /// uses cannot drift apart.
    /// </summary>
    public const string DesignMovedCandidate = SolidCraftSyncSession.MovedCandidateState;
}

/// <summary>Status texts of a session (shown as <c>statusDetail</c>).</summary>
internal static class SolidCraftMessages
{
    /// <summary>
    /// The texts are German user-facing strings and are passed through unchanged as statusDetail.
    /// </summary>
    public const string BrowserTooOld =
        "Diese Seite kennt den CAD-Live-Transport nicht; bitte die Seite neu laden oder aktualisieren.";
    public const string DesignSwitched = "In der CAD-Anwendung wurde ein anderes Dokument geöffnet.";
    public const string Connected = "Verbunden";
    public const string AnotherOpenStarting =
        "SolidCraft läuft bereits ohne Steuerport; bitte in SolidCraft die Steuerung aktivieren oder SolidCraft neu starten.";
    /// <summary>{0}, {1}: the expected control port.</summary>
    public const string NoControlPortTemplate =
        "SolidCraft hört nicht auf Port {0}. Bitte SolidCraft auf diesem Rechner öffnen und den Steuerport {1} aktivieren.";
    public const string ExeNotFound = "SolidCraft ist auf diesem Rechner nicht installiert.";
    /// <summary>Followed by the configured path and a closing parenthesis.</summary>
    public const string ExeConfiguredTemplate = "(konfigurierter Pfad: ";
    /// <summary>Followed by the searched installation paths, one per line.</summary>
    public const string InstallPathsTemplate = "Gesucht in:\r\n";
    public const string LaunchNotStarted = "Bitte SolidCraft von Hand starten.";
}

/// <summary>How the session found its control port.</summary>
internal static class SolidCraftPortSources
{
    public const string Default = "default";
    public const string Discovered = "discovered";
}

/// <summary>Source names of a CAD observation source.</summary>
internal static class SolidCraftSources
{
    /// <summary>SolidCraft's own command path (the request/answer property update, no cadLive transport).</summary>
    public const string Rest = SolidCraftProtocol.Source;
}

/// <summary>Keys and values of the property update a session sends to the browser.</summary>
internal static class SolidCraftWire
{
    /// <summary>
    /// The property id travels under the key designId.
    /// </summary>
    public const string PropertyId = "designId";
    public const string Version = "version";
    /// <summary>
    /// Sent under the Version key; unlike the other members this is an integer.
    /// </summary>
    public const int ProtocolVersion = 1;
    public const string Status = "status";
    public const string StatusDetail = "statusDetail";
    public const string Port = "port";
    public const string PortSource = "portSource";
    public const string MovedCandidate = "movedCandidate";
    public const string Continuity = "continuity";
    /// <summary>
    /// The three Continuity values below are the possible values of the Continuity key.
    /// </summary>
    public const string ContinuityReplaced = "replaced";
    public const string ContinuityAuthoritative = "authoritative";
    public const string ContinuityGuarded = "guarded";
    public const string Source = "source";
    public const string SessionId = "sessionId";
    public const string DocGen = "docGen";
    public const string Revision = "revision";
    public const string BaseRevision = "baseRevision";

    /// <summary>The argument carrying the update; an old page that lacks it names it in its error.</summary>
    public const string PropertyUpdate = "property_update";
    /// <summary>Browser tool taking a SolidCraft property update.</summary>
    public const string PropertyRequestId = "rv_solidcraft_" + PropertyUpdate;
    /// <summary>Browser tool taking a property update over the cadLive transport.</summary>
    public const string PropertyAsyncRequestId = "rv_cadlive_" + PropertyUpdate;

    // the browser's three-way answer
    public const string AppliedRevision = "appliedRevision";
    /// <summary>
    /// Deferred and Busy are the other two answers besides appliedRevision.
    /// </summary>
    public const string Deferred = "deferred";
    public const string Busy = "busy";
}
