namespace dalnebex.Connect.Licensing
{
    public sealed partial record LicenseValidationResult
    {
        /// <summary>The cross-process licence mutation lock was not obtained in time.</summary>
        public const string MutationTimeoutError = LicenseConstants.StoreBusy;
    }
}
