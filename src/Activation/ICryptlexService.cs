namespace CytaVex.Apps.MVVM.Activation;

/// <summary>The licensing checks the application runs; <see cref="CryptlexService"/> is the real one.</summary>
public interface ICryptlexService
{
    bool IsSystemClockOutOfSync { get; }

    void Initialize();

    int ActivateLicense(string licenseKey);

    int ActivateTrial();

    uint GetTrialExpiryDate();

    bool IsLicenseGenuine();

    bool IsTrialGenuine();

    bool IsTrialExpired();

    bool HasFeature(string name);

    bool IsExpiredLicense();

    bool RefreshFromServer();
}
