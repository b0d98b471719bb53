/*
 * Checks that the licence service, with no licence server to reach, reports failure for every
 * activation, validation and refresh call, and checks how a feature's value text is read as on or
 * off.
 */
using CytaVex.Apps.MVVM.Activation;
using Xunit;

namespace Platform.UI.Tests;

public class LicensingTests
{
    [Fact]
    public void Without_a_licence_server_nothing_is_activated_genuine_or_enabled()
    {
        ICryptlexService licensing = new CryptlexService();
        Assert.NotEqual(Cryptlex.LexStatusCodes.LA_OK, licensing.ActivateLicense("ANY-KEY"));
        Assert.NotEqual(Cryptlex.LexStatusCodes.LA_OK, licensing.ActivateTrial());
        Assert.False(licensing.IsLicenseGenuine());
        Assert.False(licensing.IsTrialGenuine());
        Assert.False(licensing.HasFeature("Ai"));
        Assert.False(licensing.RefreshFromServer());
    }

    /// <summary>
    /// As these cases show, "false", "0" and "Disabled" switch a feature off regardless of case and
    /// surrounding spaces, while blank text and "off" leave it on.
    /// </summary>
    [Theory]
    [InlineData("true", true)]
    [InlineData(" ", true)]
    [InlineData("off", true)]
    [InlineData(" FALSE ", false)]
    [InlineData("0", false)]
    [InlineData("Disabled", false)]
    public void A_feature_value_reads_as_a_switch(string value, bool enabled)
        => Assert.Equal(enabled, CryptlexService.FeatureValueEnables(value));
}
