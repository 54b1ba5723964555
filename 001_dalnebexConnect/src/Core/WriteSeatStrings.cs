namespace dalnebex.Connect.Core
{
    /// <summary>Write-seat reasons and holder kinds.</summary>
    public static partial class Strings
    {
        public const string SeatUnavailableFailClosed = "write-seat-unavailable";
        public const string SeatUnavailableShuttingDown = "write-seat-shutting-down";
        public const string TakeoverHeld = "write-seat-held";
        public const string SeatKindRest = "rest";
    }

    /// <summary>Reasons the active-document lease reports.</summary>
    public static class ErrorMessages
    {
        public const string Licensing = "license-required";
        public const string SessionReplaced = "session-replaced";
        /// <summary>
        /// Aliases Strings.TakeoverHeld, so both report the same reason text and changing one
        /// changes the other.
        /// </summary>
        public const string WriteSeatHeld = Strings.TakeoverHeld;
        public const string SeatRequestFailed = "write-seat-request-failed";
        public const string WriteSeatRestoreFailed = "write-seat-restore-failed";
        public const string DocumentReleaseFailed = "document-release-failed";
        public const string DocumentTransferCancelled = "document-transfer-cancelled";
        public const string SwitchFailed = "document-switch-failed";
        public const string UnityUnknownAfterDocumentSwitch = "viewer-state-unknown-after-document-switch";
        public const string ServiceReservation = "service-reservation";
        public const string MessageQueueDoesNotExist = "lease-not-found";
        public const string ServiceWriteSeatHolder = "service:";
        /// <summary>
        /// Used as a Guid format string, "N" gives 32 hex digits with no hyphens.
        /// </summary>
        public const string LeaseIdFormat = "N";
    }
}
