/*
 * Starts from a fresh database with no key, stores a key through
 * BuildMasterConfig.Licensing.SetKey, and checks what LicensingInformation.Current reports for it.
 * The raw key is kept but the parsed LicenseKey stays null, so every validity flag is false and
 * the edition checks report the free-or-invalid case. Setting an activation code for that key
 * throws, and no code is stored.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Licensing;
using Privobex.Licensing;
using Xunit;

namespace BuildMaster.Core.Tests.Licensing;

/// <summary>The licence check stays in force: a stored key that is not verified leaves the product unlicensed.</summary>
[Collection("Database")]
public sealed class LicensingInformationTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public void AnUnverifiedKeyLeavesTheProductUnlicensed()
    {
        // Before any key is stored, Current reports invalid along with its fixed status text.
        Assert.False(LicensingInformation.Current.IsValid);
        Assert.Equal("No license key is set.", LicensingInformation.Current.LicenseKeyStatusDescription);

        BuildMasterConfig.Licensing.SetKey("ABCD-1234");
        // Current is read again after SetKey, so it reflects the stored key.
        var info = LicensingInformation.Current;
        Assert.Equal("ABCD-1234", info.RawLicenseKey);
        Assert.Null(info.LicenseKey);
        Assert.False(info.IsValid || info.IsActivationCodeValid || info.InActivationGracePeriod);
        Assert.True(LicensingInformation.IsFreeEditionOrInvalid);
        Assert.False(LicensingInformation.IsEnterpriseEdition || LicensingInformation.IsSamlInclused);

        Assert.Throws<ActivationException>(() => LicensingInformation.SetActivationCode("anything"));
        // The failed activation leaves ActivationCode null rather than keeping the code it was
        // given.
        Assert.Null(BuildMasterConfig.Licensing.ActivationCode);
    }
}
