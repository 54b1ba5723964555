namespace dalnebex.Connect.Licensing
{
    /// <summary>
    /// Outcome of offline license validation.
    /// </summary>
    /// <param name="IsValid"><c>true</c> if the license is valid.</param>
    /// <param name="Claims">Decoded claims. <c>null</c> when created via <see cref="Invalid"/>.</param>
    /// <param name="Error">Short error code; <c>null</c> when created via <see cref="Valid"/>.</param>
    public sealed partial record LicenseValidationResult(
        bool IsValid,
        LicenseClaims? Claims,
        string? Error)
    {
        /// <summary>Construct a success result.</summary>
        public static LicenseValidationResult Valid(LicenseClaims claims) =>
            new(true, claims, null);

        /// <summary>Construct a failure result with the given error code.</summary>
        public static LicenseValidationResult Invalid(string error) =>
            new(false, null, error);
    }
}
