namespace dalnebex.Connect.Api
{
    /// <summary>The `result` value of a config write answer.</summary>
    internal static class CResult
    {
        /// <summary>
        /// Sent beside an `error` code in the mismatch and busy answers; success answers carry
        /// `status` instead.
        /// </summary>
        public const string Failed = "failed";
    }

    /// <summary>`error` codes of the config write path's HTTP-level refusals (dotted, as the other config codes).</summary>
    internal static class CHttpErrors
    {
        /// <summary>
        /// Dotted like the config domain codes, so a client can read every write-path refusal the
        /// same way.
        /// </summary>
        public const string BadRequest = "bad.request";
        public const string UnsupportedMediaType = "unsupported.media.type";
    }

    /// <summary>`error`/`code` domains of the config write path.</summary>
    internal static class CErrorDomains
    {
        /// <summary>The config store lock could not be taken in time; the write may be retried.</summary>
        public const string Busy = "config.busy";
    }
}
