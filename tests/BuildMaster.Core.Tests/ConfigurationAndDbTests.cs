/*
 * Tests for two layers. BuildMasterConfig stores settings as text in the Configuration table and
 * keeps them cached until InvalidateCache is called. The DB routines and contexts run database
 * functions, and their transactions roll back cleanly. ExecuteAsync with ReaderSet turns each
 * refcursor a function returns into a set of rows, and Read<T> maps those rows onto T by column
 * name. Each test gets a freshly scripted database.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Xunit;

namespace BuildMaster.Core.Tests;

/// <summary>
/// The "Database" collection keeps these tests from running in parallel with the other database
/// tests, which share the static configuration cache and the DB routines.
/// </summary>
[Collection("Database")]
public sealed class ConfigurationAndDbTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyCoreScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public void SettingIsStoredInTheDatabaseAndCachedUntilInvalidated()
    {
        // These are the defaults of a freshly scripted database.
        Assert.True(BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled);
        Assert.Equal(ArtifactStorageMode.FileSystem, BuildMasterConfig.Artifacts.Mode);

        BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled = false;
        BuildMasterConfig.Artifacts.Mode = ArtifactStorageMode.ProGetAssetDirectory;
        BuildMasterConfig.Proxy.BypassUrls = ["a.local", "b.local"];
        BuildMasterConfig.Onboarding.Pre2022ApplicationId = -1;
        BuildMasterConfig.InvalidateCache();

        Assert.False(BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled);
        Assert.Equal(ArtifactStorageMode.ProGetAssetDirectory, BuildMasterConfig.Artifacts.Mode);
        Assert.Equal(["a.local", "b.local"], BuildMasterConfig.Proxy.BypassUrls);
        Assert.Equal(-1, BuildMasterConfig.Onboarding.Pre2022ApplicationId);
        // A boolean setting is stored as the text "False" in the row's Value_Text column.
        Assert.Equal("False", DB.Configuration_GetValue("Web.UsernamePasswordAuthenticationEnabled").Value_Text);

        // Another process changes the value: this one keeps its cached copy until told otherwise.
        DB.Configuration_SetValue("Web.UsernamePasswordAuthenticationEnabled", "True");
        // The database now says True, but the cached False stays until the cache is invalidated.
        Assert.False(BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled);
        BuildMasterConfig.InvalidateCache();
        Assert.True(BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled);
    }

    [Fact]
    public void RoutinesRunThroughDbAndARolledBackContextLeavesNoTrace()
    {
        // The database clock only has to be within three minutes of this machine's UTC time.
        Assert.InRange(DB.BuildMaster_GetCurrentDateTime().Value, DateTime.UtcNow.AddMinutes(-3), DateTime.UtcNow.AddMinutes(3));
        // A key that was never set gives no row at all, so the result is null.
        Assert.Null(DB.Configuration_GetValue("Test.Missing"));

        using (var context = new DB.Context())
        {
            context.BeginTransaction();
            context.Configuration_SetValue("Test.Key", "inside");
            Assert.Equal("inside", context.Configuration_GetValue("Test.Key").Value_Text);
            // After the rollback, the value seen inside the transaction is gone for every later
            // reader.
            context.RollbackTransaction();
        }
        Assert.Null(DB.Configuration_GetValue("Test.Key"));

        using (var context = new DB.Context())
        {
            context.BeginTransaction();
            context.Configuration_SetValue("Test.Key", null);
            context.CommitTransaction();
        }
        // Storing null keeps a row whose Value_Text is null. Compare a missing key, which gives a
        // null row.
        Assert.Null(DB.Configuration_GetValue("Test.Key").Value_Text);
    }

    /// <summary>
    /// A plain subclass of BuildMasterDatabaseContext, used below to run functions by name.
    /// </summary>
    private sealed class Context : BuildMasterDatabaseContext
    {
        public Context() : base(false)
        {
        }
    }

    /// <summary>
    /// The column "ID" fills Id because the mapping ignores case. The text 'Y' or 'N' fills
    /// Active_Indicator. The column "Unmapped" has no property here and is skipped.
    /// </summary>
    private sealed class Row
    {
        public int Id { get; set; }
        public bool Active_Indicator { get; set; }
        public string Name { get; init; }
    }

    [Fact]
    public async Task ResultSetsMapToRowsByColumnName()
    {
        // The function opens two cursors. Cursor a holds rows 1..Count, and cursor b holds a
        // single row. It returns both as one SETOF refcursor.
        await this.db.ExecuteAsync(
            """
            CREATE FUNCTION "Test_GetSets"("Count" INT) RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
            DECLARE a refcursor := 'a'; b refcursor := 'b';
            BEGIN
                OPEN a FOR SELECT g AS "ID", CASE WHEN g % 2 = 0 THEN 'Y' ELSE 'N' END AS "Active_Indicator", 'n' || g AS "Name", 0 AS "Unmapped" FROM generate_series(1, $1) g;
                RETURN NEXT a;
                OPEN b FOR SELECT 42 AS "Id";
                RETURN NEXT b;
            END $$;
            """);

        // With Count 3 the first set has ids 1, 2 and 3. Only 2 is even, so Active_Indicator reads
        // false, true, false, and the last Name is "n3".
        var sets = await new Context().ExecuteAsync("Test_GetSets", [new("Count", 3)], DatabaseCommandReturnType.ReaderSet);
        var first = sets.Read<Row>().ToList();
        Assert.Equal([1, 2, 3], first.Select(r => r.Id));
        Assert.Equal([false, true, false], first.Select(r => r.Active_Indicator));
        Assert.Equal("n3", first[2].Name);
        // Each Read call moves on to the next set. The second set's single row carries 42.
        Assert.Equal(42, sets.Read<Row>().Single().Id);
        // Reading after the last set gives an empty sequence, not an exception.
        Assert.Empty(sets.Read<Row>());

        // A function returning plain rows is one set, as the native API reads the routine list.
        var routines = new Context().Execute("__GetStoredProcInfo", [], DatabaseCommandReturnType.ReaderSet).Read<StoredProc>().ToList();
        // The routine list marks its own helper as internal and the ordinary
        // Configuration_SetValue as not.
        Assert.False(routines.Single(r => r.StoredProc_Name == "Configuration_SetValue").Internal_Indicator);
        Assert.True(routines.Single(r => r.StoredProc_Name == "__GetStoredProcInfo").Internal_Indicator);
    }

    /// <summary>
    /// Receives the two columns of the routine list that the asserts need.
    /// </summary>
    private sealed class StoredProc
    {
        public string StoredProc_Name { get; set; }
        public bool Internal_Indicator { get; set; }
    }
}
