/// <summary>
/// Exposes a license key string as a public compile-time constant.
/// </summary>
public static class SwDocMgrLicKey
{
    public const string LicenseKey = "YOUR_DOCUMENT_MANAGER_LICENSE_KEY";
}
