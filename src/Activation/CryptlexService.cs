using System;
using Cryptlex;
using CytaVex.Apps.MVVM.Services.Logging;

namespace CytaVex.Apps.MVVM.Activation;

/// <summary>Real licensing backed by the Cryptlex LexActivator .NET SDK.</summary>
public class CryptlexService : ICryptlexService
{
    private const string ProductData = "YOUR_CRYPTLEX_PRODUCT_DATA";

    private const string ProductId = "YOUR_CRYPTLEX_PRODUCT_ID";

    private const int FeatureEntitlementNotFound = 108;

    private static bool _initialized;

    private static string AppVersion => CytaVex.Apps.Services.AppVersion.Numeric;

    public void Initialize()
    {
        // The flag is static, so SDK setup runs once per process no matter how many instances call
        // it.
        if (_initialized) return;
        LexActivator.SetProductData(ProductData);
        LexActivator.SetProductId(ProductId, LexActivator.PermissionFlags.LA_USER);
        LexActivator.SetAppVersion(AppVersion);
        _initialized = true;
    }

    /// <summary>Set when a licensing call reports a clock mismatch; reset once a later call
    /// succeeds.</summary>
    public bool IsSystemClockOutOfSync { get; private set; }

    public int ActivateLicense(string licenseKey)
    {
        Initialize();
        LexActivator.SetLicenseKey(licenseKey);
        // The key has to be set before ActivateLicense, which activates whatever key is currently
        // set.
        var status = GuardedStatus(LexActivator.ActivateLicense, "activation");
        if (status != LexStatusCodes.LA_OK)
            AppLog.Warning("Licensing: activation returned status {Status}", status);
        return status;
    }

    public int ActivateTrial()
    {
        Initialize();
        var status = GuardedStatus(LexActivator.ActivateTrial, "trial activation");
        if (status != LexStatusCodes.LA_OK)
            AppLog.Warning("Licensing: trial activation returned status {Status}", status);
        return status;
    }

    public uint GetTrialExpiryDate()
    {
        Initialize();
        try
        {
            return LexActivator.GetTrialExpiryDate();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Licensing: reading trial expiry threw");
            // Zero means no date could be read; callers cannot tell it apart from an unset expiry.
            return 0;
        }
    }

    public bool IsLicenseGenuine()
    {
        Initialize();
        // LA_OK is success; everything else reads false.
        return GuardedStatusEquals(LexActivator.IsLicenseGenuine, LexStatusCodes.LA_OK, "license genuineness");
    }

    public bool IsTrialGenuine()
    {
        Initialize();
        return GuardedStatusEquals(LexActivator.IsTrialGenuine, LexStatusCodes.LA_OK, "trial genuineness");
    }

    public bool IsTrialExpired()
    {
        Initialize();
        return GuardedStatusEquals(LexActivator.IsTrialGenuine, LexStatusCodes.LA_TRIAL_EXPIRED, "trial expiry");
    }

    public bool HasFeature(string name)
    {
        Initialize();
        // A feature only means something against a license that itself checks out.
        if (!IsLicenseGenuine()) return false;

        // The entitlement is consulted first; license metadata is the fallback.
        try
        {
            // A null entitlement, or the not-found code swallowed below, falls through to the
            // metadata lookup; any other failure is logged and also falls through.
            var entitlement = LexActivator.GetFeatureEntitlement(name);
            if (entitlement is not null)
                return EntitlementEnables(entitlement);
        }
        catch (LexActivatorException ex) when (ex.Code == FeatureEntitlementNotFound)
        {
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Licensing: reading feature entitlement {Feature} threw", name);
        }

        try
        {
            // Only metadata equal to "true", ignoring case, enables the feature; a missing key or
            // any exception reads as off.
            return LexActivator.GetLicenseMetadata(name).Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether an entitlement row means the customer has the feature. The row carries its own
    /// expiry as an epoch; a lapsed one reads off regardless of what its value says.
    /// </summary>
    private static bool EntitlementEnables(FeatureEntitlement entitlement)
    {
        // An ExpiresAt of zero means the row never lapses; a positive epoch such as 1700000000
        // turns the feature off once that instant is at or before the current UTC time.
        if (entitlement.ExpiresAt > 0
            && DateTimeOffset.FromUnixTimeSeconds(entitlement.ExpiresAt) <= DateTimeOffset.UtcNow)
        {
            return false;
        }

        return FeatureValueEnables(entitlement.Value);
    }

    /// <summary>
    /// What a single-valued feature is worth as an on/off switch: "false"/"0"/"disabled" read as
    /// off, any other value as on.
    /// </summary>
    public static bool FeatureValueEnables(string value)
    {
        // A row that exists but has a null, empty or blank value counts as enabled.
        if (string.IsNullOrWhiteSpace(value)) return true; // present but valueless ⇒ enabled

        // Matching happens on the trimmed value, so " 0 " and "FALSE" read as off, while "no" or
        // "off" read as on.
        return !value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)
            && value.Trim() != "0"
            && !value.Trim().Equals("disabled", StringComparison.OrdinalIgnoreCase);
    }

    public bool IsExpiredLicense()
    {
        Initialize();
        return GuardedStatusEquals(LexActivator.IsLicenseGenuine, LexStatusCodes.LA_EXPIRED, "license expiry");
    }

    public bool RefreshFromServer()
    {
        Initialize();

        string key;
        try
        {
            key = LexActivator.GetLicenseKey();
        }
        catch (Exception)
        {
            return false;
        }

        // Without a stored key there is nothing to re-activate, so no server call is made.
        if (string.IsNullOrWhiteSpace(key)) return false;

        try
        {
            LexActivator.SetLicenseKey(key);
            // Re-activates the stored key; a success also clears the clock-skew flag through
            // Noted.
            var status = GuardedStatus(LexActivator.ActivateLicense, "refresh");
            if (status == LexStatusCodes.LA_OK)
            {
                AppLog.Information("Licensing: license refreshed from server");
                return true;
            }

            AppLog.Information("Licensing: refresh returned status {Status}", status);
            return false;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Licensing: refresh from server threw");
            return false;
        }
    }

    /// <summary>
    /// Runs a status check and compares it with the expected status, never letting an exception
    /// reach the caller. Statuses that are neither OK nor the expected one are logged.
    /// </summary>
    private bool GuardedStatusEquals(Func<int> check, int expectedStatus, string checkName)
    {
        var status = GuardedStatus(check, checkName);
        // OK and the expected status are not logged, so a normal "no" answer such as a genuine
        // licence asked about expiry stays quiet.
        if (status != LexStatusCodes.LA_OK && status != expectedStatus)
            AppLog.Information("Licensing: {Check} returned status {Status}", checkName, status);
        return status == expectedStatus;
    }

    /// <summary>Runs an SDK call that returns a status code, shielding the caller from exceptions.</summary>
    private int GuardedStatus(Func<int> call, string callName)
    {
        try
        {
            return Noted(call());
        }
        catch (LexActivatorException ex)
        {
            AppLog.Error(ex, "Licensing: {Call} threw", callName);
            // The exception's code is passed through Noted, so a time error raised as an exception
            // still sets the clock flag.
            return Noted(ex.Code);
        }
        catch (Exception ex)
        {
            // No status accompanies other exceptions; surface it as a generic failure.
            AppLog.Error(ex, "Licensing: {Call} threw", callName);
            // LA_FAIL is neither the time error nor OK, so the clock flag keeps its previous
            // value.
            return LexStatusCodes.LA_FAIL;
        }
    }

    /// <summary>Records the result: a clock-skew verdict stays flagged until a later call
    /// succeeds.</summary>
    private int Noted(int status)
    {
        // Any other status leaves the flag unchanged, so an unrelated failure does not clear a
        // skew that was seen earlier.
        if (status == LexStatusCodes.LA_E_TIME)
            IsSystemClockOutOfSync = true;
        else if (status == LexStatusCodes.LA_OK)
            IsSystemClockOutOfSync = false;
        return status;
    }
}
