/*
 * Tests for two things. AllSettings finds settings by name, parses text values into their types
 * and refuses bad ones, and DbCleanupMan lists the database's tables. Each test runs against a
 * fresh TestDatabase that has the core schema scripts applied. Values written through AllSettings
 * reach BuildMasterConfig only after BuildMasterConfig.InvalidateCache is called.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Artifacts;
using Xunit;

namespace BuildMaster.Core.Tests;

/// <summary>The settings the advanced settings page lists and changes by name, and the tables the database pages list.</summary>
[Collection("Database")]
public sealed class AllSettingsTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test gets its own database.
    /// </summary>
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyCoreScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public void SettingsChangedByNameAreStoredAsTheirType()
    {
        // The lookup ignores case, since "proxy.port" here and "Proxy.Port" below reach the same
        // setting. The text "disabled" still parses to ArtifactStorageMode.Disabled.
        AllSettings.GetSetting("proxy.port").Value = "8080";
        AllSettings.GetSetting("Artifacts.Mode").Value = "disabled";
        // BuildMasterConfig serves cached values, so without this call the asserts below would
        // still read the old port and mode.
        BuildMasterConfig.InvalidateCache();

        Assert.Equal(8080, BuildMasterConfig.Proxy.Port);
        Assert.Equal(ArtifactStorageMode.Disabled, BuildMasterConfig.Artifacts.Mode);
    }

    [Fact]
    public void InvalidValuesAndReadOnlySettingsAreRefusedAndHiddenUnlessAllAreShown()
    {
        // Each refused assignment throws before anything is stored.
        Assert.Throws<FormatException>(() => AllSettings.GetSetting("Proxy.Port").Value = "eighty");
        Assert.Throws<FormatException>(() => AllSettings.GetSetting("Artifacts.Mode").Value = "Nowhere");
        Assert.Throws<InvalidOperationException>(() => AllSettings.GetSetting("Licensing.Key").Value = "x");
        // The port is still 80, the value a freshly scripted database holds, which shows the
        // refused writes left it unchanged.
        Assert.Equal(80, BuildMasterConfig.Proxy.Port);

        // With false, read-only settings such as Licensing.Key are left out of the list. With
        // true, they are included.
        Assert.DoesNotContain(AllSettings.GetAllSettings(false), s => s.Name == "Licensing.Key");
        Assert.Contains(AllSettings.GetAllSettings(true), s => s.Name == "Licensing.Key");
        Assert.Null(AllSettings.GetSetting("No.Such"));
    }

    [Fact]
    public async Task TablesTheSchemaScriptsNoLongerCreateAreListedAsLegacy()
    {
        // The schema scripts do not create this table, so it should be reported as legacy, while
        // Configuration, which they do create, should not.
        await this.db.ExecuteAsync("CREATE TABLE \"OldStuff\" (\"Id\" INT)");
        using var man = Privobex.BuildMaster.Data.DbCleanupMan.Create();

        var tables = await man.GetAllTableRowsAsync();

        Assert.True(tables.Single(t => t.Name == "OldStuff").Legacy);
        Assert.False(tables.Single(t => t.Name == "Configuration").Legacy);
    }
}
