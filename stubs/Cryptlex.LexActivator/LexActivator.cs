// Stand-in for the Cryptlex.LexActivator licence-server SDK, which the registry does not serve.
// It always refuses: no activation, no trial, nothing genuine, no feature. No key, setting or date
// makes it pass.
namespace Cryptlex;

public static class LexActivator
{
    public enum PermissionFlags
    {
        LA_USER = 1,
    }

    private static string _licenseKey = string.Empty;

    public static void SetProductData(string productData) { }

    public static void SetProductId(string productId, PermissionFlags flags) { }

    public static void SetAppVersion(string appVersion) { }

    public static void SetLicenseKey(string licenseKey) => _licenseKey = licenseKey ?? string.Empty;

    public static string GetLicenseKey() => _licenseKey;

    public static int ActivateLicense() => LexStatusCodes.LA_FAIL;

    public static int ActivateTrial() => LexStatusCodes.LA_FAIL;

    public static uint GetTrialExpiryDate() => 0;

    public static int IsLicenseGenuine() => LexStatusCodes.LA_FAIL;

    public static int IsTrialGenuine() => LexStatusCodes.LA_FAIL;

    public static FeatureEntitlement GetFeatureEntitlement(string featureName) => null;

    public static string GetLicenseMetadata(string key) => throw new LexActivatorException(LexStatusCodes.LA_FAIL);
}

public static class LexStatusCodes
{
    public const int LA_OK = 0;
    public const int LA_FAIL = 1;
    public const int LA_EXPIRED = 2;
    public const int LA_TRIAL_EXPIRED = 3;
    public const int LA_E_TIME = 4;
}

public class LexActivatorException(int code) : Exception($"Licensing call failed with status {code}.")
{
    public int Code { get; } = code;
}

public class FeatureEntitlement
{
    public string Value { get; set; }

    public long ExpiresAt { get; set; }
}
