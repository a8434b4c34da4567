using EvveVex.Services;

namespace EvveVex.Tests;

/// <summary>
/// Job 12: with no licence this machine is on the free tier, and the activation and
/// deactivation paths that need no server refuse. No test sends a key to the licence server.
/// </summary>
public class LicenseTests
{
    [Fact]
    public void WithoutALicenceOnlyTheFreeFeaturesAreOpen()
    {
        Assert.Equal(LicenseStatus.Free, LicenseManager.GetLicenseInfo().Status);
        Assert.True(LicenseManager.IsFree());
        Assert.Equal(250, LicenseManager.GetMessageLimit());
        Assert.All(new[] { "csv_export", "view_messages", "contact_integration", "edit_messages" }, f => Assert.True(LicenseManager.IsFeatureAvailable(f)));
        Assert.All(new[] { "pdf_export", "create_backup", "" }, f => Assert.False(LicenseManager.IsFeatureAvailable(f)));
    }

    [Fact]
    public async Task AnEmptyKeyOrNoLicenceIsRefusedBeforeAnyRequest()
    {
        Assert.Equal((false, "Please enter a license key"), await LicenseManager.ActivateLicenseAsync("  "));
        Assert.Equal((false, "No active license to deactivate"), await LicenseManager.DeactivateLicenseAsync());
    }
}
