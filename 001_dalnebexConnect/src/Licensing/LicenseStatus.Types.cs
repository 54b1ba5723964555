namespace dalnebex.Connect.Licensing;

public sealed partial record LicenseStatus
{
    /// <summary>Licence type reported for a personal persistent key.</summary>
    public const string PersonalPersistentLicense = "personal-persistent";
}
