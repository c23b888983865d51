/*
 * Runs the routines for applications, groups, deployables, releases, pipelines and promotions
 * against a database rebuilt from all scripts for each test. Results are checked through the same
 * DB routines, or through raw SQL on the test database where no routine is used. Rows that none of
 * these routines create, such as builds, configuration files and change scripts, are inserted
 * directly with SQL, sometimes with fixed ids so that later calls can name them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Xunit;

namespace BuildMaster.Core.Tests.Routines;

/// <summary>The routines of applications, groups, deployables, releases, pipelines and promotions, through DB.</summary>
[Collection("Database")]
public sealed class AppsTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>
    /// Every application gets the MajorMinor release scheme, the Sequential build scheme and the
    /// same configuration XML, so tests can check that these round-trip. It returns the new id.
    /// </summary>
    private static int CreateApp(string name, int? groupId = null) => new DB.Context().Applications_CreateApplication(name, "MajorMinor", "Sequential", groupId, taskConfigurationXml: "<cfg/>").Value;

    [Fact]
    public async Task ApplicationsAreCreatedFoundEditedAndDeactivated()
    {
        // Group names are matched case-insensitively, so "web" returns the id of "Web". A blank
        // name returns null instead of creating a group.
        int groupId = new DB.Context().ApplicationGroups_GetOrCreateApplicationGroup("Web").Value;
        Assert.Equal(groupId, new DB.Context().ApplicationGroups_GetOrCreateApplicationGroup("web"));
        Assert.Null(new DB.Context().ApplicationGroups_GetOrCreateApplicationGroup(" "));
        int appId = CreateApp("Shop", groupId);

        // Lookup by name ignores case as well.
        var app = await DB.Applications_GetApplicationAsync(applicationName: "SHOP");
        Assert.Equal((appId, "Web", "MajorMinor", "<cfg/>"), (app.Application_Id, app.ApplicationGroup_Name, app.ReleaseNumber_Scheme_Name, app.ApplicationConfiguration_Xml));

        // Name, description and group as given; the null scheme, configuration and raft stay.
        DB.Applications_EditApplication(appId, "Store", null, null, raftName: "Default");
        app = DB.Applications_GetApplication(appId);
        Assert.Equal(("Store", (int?)null, "Sequential", "<cfg/>", "Default"), (app.Application_Name, app.ApplicationGroup_Id, app.BuildNumber_Scheme_Name, app.ApplicationConfiguration_Xml, app.Raft_Name));
        // Looking up with the old name alongside the id finds nothing.
        Assert.Null(DB.Applications_GetApplication(appId, "Shop"));

        // The database enforces unique names and reports a clash as a unique-violation
        // PostgresException.
        var duplicate = Assert.Throws<PostgresException>(() => CreateApp("Store"));
        Assert.Equal(PostgresErrorCodes.UniqueViolation, duplicate.SqlState);

        CreateApp("Admin");
        // After deactivation, Store drops out of the active-only list but stays in the unfiltered
        // one. Both lists come back in name order, not creation order.
        DB.Applications_DeactivateApplication(appId);
        Assert.Equal(["Admin"], (await DB.Applications_GetApplicationsAsync(YNIndicator.Yes)).Select(a => a.Application_Name));
        Assert.Equal(["Admin", "Store"], (await DB.Applications_GetApplicationsAsync()).Select(a => a.Application_Name));
    }

    [Fact]
    public async Task GroupsFormATreeAndADeletedGroupHandsItsMembersToItsParent()
    {
        // This routine returns no id, so the new group's id is read back from the list.
        DB.ApplicationGroups_CreateOrUpdateApplicationGroup(null, "Top", null, null);
        int top = DB.ApplicationGroups_GetApplicationGroups().Single().ApplicationGroup_Id;
        DB.ApplicationGroups_CreateOrUpdateApplicationGroup(null, "Middle", "m", top);
        int middle = DB.ApplicationGroups_GetApplicationGroups().First(g => g.ApplicationGroup_Name == "Middle").ApplicationGroup_Id;
        int appId = CreateApp("App", middle);

        // Making Top a child of Middle, which is already Top's child, would form a loop, and the
        // database refuses it. A second group named Top is refused as a unique violation.
        Assert.Throws<PostgresException>(() => DB.ApplicationGroups_CreateOrUpdateApplicationGroup(top, "Top", null, middle));
        Assert.Equal(PostgresErrorCodes.UniqueViolation, Assert.Throws<PostgresException>(() => DB.ApplicationGroups_CreateOrUpdateApplicationGroup(null, "Top", null, null)).SqlState);
        // A group's lists take in the applications of the groups below it.
        await this.db.ExecuteAsync($"""INSERT INTO "Builds" ("Application_Id", "Build_Number", "Build_Sequence", "Pipeline_Name") VALUES ({appId}, '1', 1, 'Standard')""");
        // The build belongs to an application in Middle, yet Top's list includes it. A new empty
        // group lists nothing.
        Assert.Equal([appId], DB.Applications_GetLatestPipelineBuilds(top).Select(b => b.Application_Id));
        Assert.Empty(DB.Applications_GetLatestPipelineBuilds(new DB.Context().ApplicationGroups_GetOrCreateApplicationGroup("Empty")));

        // Deleting Middle moves its application up to Top and removes only Middle.
        DB.ApplicationGroups_DeleteApplicationGroup(middle);
        Assert.Equal(top, DB.Applications_GetApplication(appId).ApplicationGroup_Id);
        Assert.Equal(["Empty", "Top"], DB.ApplicationGroups_GetApplicationGroups().Select(g => g.ApplicationGroup_Name));
    }

    [Fact]
    public async Task DeployablesKeepDependenciesAndImportsAndPurgeWhatTheyAreAskedTo()
    {
        int appId = CreateApp("App"), otherId = CreateApp("Other");
        int web = DB.Applications_CreateOrUpdateDeployable(appId, "Web").Value;
        int db = DB.Applications_CreateOrUpdateDeployable(appId, "Db").Value;
        int lib = DB.Applications_CreateOrUpdateDeployable(otherId, "Lib").Value;
        // A second deployable with the same name in the same application is refused.
        Assert.Throws<PostgresException>(() => DB.Applications_CreateOrUpdateDeployable(appId, "Web"));

        // Dependencies are given as comma-separated ids. The reference from web to itself is
        // dropped, leaving only db, which then counts one dependant.
        DB.Applications_SetDeployableDependencies(web, $"{db}, {web}");
        Assert.Equal([db], DB.Applications_GetDeployableDependencies(appId, web).Select(d => d.DependsOn_Deployable_Id));
        Assert.Equal(1, DB.Applications_GetDeployable(db).Single().Dependants_Count);

        DB.Applications_AddImportedDeployable(lib, appId);
        // Importing the same deployable twice leaves one import.
        DB.Applications_AddImportedDeployable(lib, appId);
        Assert.Equal("Other", DB.Applications_GetImportedDeployables(appId).Single().ImportedFrom_Application_Name);

        await this.db.ExecuteAsync($"""
            INSERT INTO "DatabaseChangeScripts" ("Application_Id", "Script_Name", "Group_Name", "ModifiedOn_Date") VALUES ({appId}, 's1', 'Db', now());
            INSERT INTO "ConfigurationFiles" ("Application_Id", "Deployable_Id", "FilePath_Text") VALUES ({appId}, {db}, 'web.config');
            """);
        // The purge removes Db and its dependency and deletes the configuration file tied to it.
        // The change script survives, but its group is renamed to Kept.
        DB.Applications_PurgeDeployableData(db, false, true, true, "Kept");
        Assert.Equal(["Web"], DB.Applications_GetDeployables(appId).Select(d => d.Deployable_Name));
        Assert.Empty(DB.Applications_GetDeployableDependencies(appId));
        Assert.Equal("Kept", await this.db.ScalarAsync("SELECT \"Group_Name\" FROM \"DatabaseChangeScripts\""));
        Assert.Equal(0L, await this.db.ScalarAsync("SELECT count(*) FROM \"ConfigurationFiles\""));
    }

    [Fact]
    public async Task ReleasesAreListedLatestFirstAndCarryDatesNotesAndStatus()
    {
        int appId = CreateApp("App");
        foreach (var number in new[] { "1.0", "1.1", "2.0" })
            DB.Releases_CreateOrUpdateRelease(appId, number, "Standard", null);
        // Calling again with an existing number updates that release's pipeline and name rather
        // than adding a fourth release.
        DB.Releases_CreateOrUpdateRelease(appId, "2.0", "Hotfix", "Big one");

        // Releases are listed newest sequence first, and 2.0, created third, has sequence 3.
        Assert.Equal(["2.0", "1.1", "1.0"], DB.Releases_GetReleasesSlim(appId).Select(r => r.Release_Number));
        Assert.Equal(3, DB.Releases_GetReleaseSlim(appId, "2.0").Release_Sequence);
        Assert.Equal("Big one", (await DB.Releases_GetReleasesAsync(appId, "", "Hotfix", 5)).Single().Release_Name);
        // Only 1.1 qualifies as the newest active Standard release, because 2.0 now uses Hotfix.
        Assert.Equal(["1.1"], DB.Releases_GetReleases(appId, "Active", "Standard", maxCount: 1).Select(r => r.Release_Number));

        // Cancelling removes 1.1 from the active list and keeps the reason. Un-cancelling makes it
        // active again.
        DB.Releases_CancelRelease(appId, "1.1", "no longer needed");
        Assert.Equal(["2.0", "1.0"], DB.Releases_GetReleasesSlim(appId, "Active").Select(r => r.Release_Number));
        Assert.Equal("no longer needed", DB.Releases_GetReleases(appId, "Cancelled").Single().CancelledReason_Text);
        await DB.Releases_UnCancelReleaseAsync(appId, "1.1");
        Assert.Equal("Active", DB.Releases_GetReleaseSlim(appId, "1.1").ReleaseStatus_Name);

        // Moving 1.0 to sequence 3 puts it first and shifts the others down, giving 1.0, 2.0, 1.1.
        DB.Releases_ResequenceRelease(appId, "1.0", 3);
        Assert.Equal(["1.0", "2.0", "1.1"], DB.Releases_GetReleasesSlim(appId).Select(r => r.Release_Number));

        int releaseId = DB.Releases_GetReleaseSlim(appId, "1.0").Release_Id;
        var june = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        DB.Releases_CreateOrUpdateReleaseTargetDate(releaseId, "Go-live", june, null, null);
        // A second call with the same target name updates the date instead of adding one, and the
        // release's Target_Date follows the end date.
        DB.Releases_CreateOrUpdateReleaseTargetDate(releaseId, "Go-live", june, june.AddDays(2), null);
        var date = DB.Releases_GetReleaseTargetDates(releaseId).Single();
        Assert.Equal((june, june.AddDays(2)), (date.Start_Date, date.End_Date));
        Assert.Equal(june.AddDays(2), DB.Releases_GetReleaseById(releaseId).Target_Date);

        DB.Releases_CreateOrUpdateReleaseNote(releaseId, "first", null, null);
        DB.Releases_CreateOrUpdateReleaseNote(releaseId, "second", null, null);
        // Notes are numbered 1 and 2 in creation order. Passing 2 edits the second note, and
        // deleting note 1 leaves note 2 under its number.
        DB.Releases_CreateOrUpdateReleaseNote(releaseId, "second, edited", null, 2);
        Assert.Equal("second, edited", DB.Releases_GetReleaseNote(releaseId, 2).Notes_Text);
        DB.Releases_DeleteReleaseNote(releaseId, 1);
        Assert.Null(DB.Releases_GetReleaseNote(releaseId, 1));

        // The file gets the fixed id 7 so that the version call can name it.
        await this.db.ExecuteAsync($"""INSERT INTO "ConfigurationFiles" ("ConfigurationFile_Id", "Application_Id", "FilePath_Text") VALUES (7, {appId}, 'a.config')""");
        DB.Releases_SetConfigurationFileVersion(appId, "1.0", 7, 3);
        var release = DB.Releases_GetRelease(appId, "1.0");
        Assert.Equal(("1.0", 3), (release.Releases_Extended.Single().Release_Number, release.ReleaseConfigurationFiles.Single().Version_Number));
    }

    [Fact]
    public async Task PurgingAReleaseOrAnApplicationTakesWhatHangsOffIt()
    {
        int appId = CreateApp("App");
        DB.Releases_CreateOrUpdateRelease(appId, "1.0", "Standard", null);
        DB.Releases_CreateOrUpdateRelease(appId, "2.0", "Standard", null);
        int releaseId = DB.Releases_GetReleaseSlim(appId, "1.0").Release_Id;
        await this.db.ExecuteAsync($"""INSERT INTO "Builds" ("Application_Id", "Release_Id", "Build_Number", "Build_Sequence") VALUES ({appId}, {releaseId}, '1', 1)""");
        DB.Releases_CreateOrUpdateReleaseTargetDate(releaseId, "Go-live", DateTime.UtcNow, null, null);

        // Purging 1.0 also removes its build and its target date, while release 2.0 remains.
        await DB.Releases_PurgeReleaseDataAsync(appId, "1.0");
        Assert.Null(DB.Releases_GetReleaseSlim(appId, "1.0"));
        Assert.Equal(0L, await this.db.ScalarAsync("SELECT count(*) FROM \"Builds\""));
        Assert.Equal(0L, await this.db.ScalarAsync("SELECT count(*) FROM \"ReleaseTargetDates\""));

        DB.Applications_CreateOrUpdateDeployable(appId, "Web");
        // Purging the application removes its remaining release and its deployable.
        DB.Applications_PurgeApplicationData(appId);
        Assert.Null(DB.Applications_GetApplication(appId));
        Assert.Equal(0L, await this.db.ScalarAsync("SELECT (SELECT count(*) FROM \"Releases\") + (SELECT count(*) FROM \"Deployables\")"));
    }

    [Fact]
    public async Task PipelinesAreRenamedInTheReleasesAsked()
    {
        int appId = CreateApp("App");
        DB.Releases_CreateOrUpdateRelease(appId, "1.0", "Standard", null);
        DB.Releases_CreateOrUpdateRelease(appId, "2.0", "Standard", null);
        DB.Releases_CancelRelease(appId, "1.0", null);
        int releaseId = DB.Releases_GetReleaseSlim(appId, "2.0").Release_Id;
        await this.db.ExecuteAsync($"""INSERT INTO "Builds" ("Application_Id", "Release_Id", "Build_Number", "Build_Sequence", "Pipeline_Name") VALUES ({appId}, {releaseId}, '1', 1, 'Standard')""");

        // Afterwards, the cancelled 1.0 still uses Standard while the build of the active 2.0 uses
        // Fast, so both names are listed as in use.
        await new DB.Context().Pipelines_RenamePipelineAsync("Standard", "Fast", appId, true, false);

        Assert.Equal(["Fast", "Standard"], DB.Pipelines_GetPipelinesUsedByApplications().Select(p => p.Pipeline_Name));
        Assert.Equal("Standard", DB.Releases_GetReleaseSlim(appId, "1.0").Pipeline_Name);
        Assert.Equal("Fast", await this.db.ScalarAsync("SELECT \"Pipeline_Name\" FROM \"Builds\""));
    }

    [Fact]
    public async Task PromotionsAreScheduledClearedApprovedAndChecked()
    {
        int appId = CreateApp("App");
        DB.Releases_CreateOrUpdateRelease(appId, "1.0", "Standard", null);
        int releaseId = DB.Releases_GetReleaseSlim(appId, "1.0").Release_Id;
        int buildId = (int)await this.db.ScalarAsync($"""INSERT INTO "Builds" ("Application_Id", "Release_Id", "Build_Number", "Build_Sequence") VALUES ({appId}, {releaseId}, '3', 1) RETURNING "Build_Id" """);

        var now = DateTime.UtcNow;
        DB.Promotions_SchedulePromotion(buildId, "Testing", now.AddHours(1), "later", variables: "<vars/>");
        // Testing is due in an hour and Integration a minute ago. The call with no stage adds
        // nothing that comes due, so only Integration is due now and two are due two hours on.
        DB.Promotions_SchedulePromotion(buildId, "Integration", now.AddMinutes(-1), null);
        await new DB.Context().Promotions_SchedulePromotionAsync(buildId, null, now);
        var due = Assert.Single(await DB.Promotions_GetScheduledAsync(now));
        Assert.Equal(("Integration", "App", "1.0", "3"), (due.PipelineStage_Name, due.Application_Name, due.Release_Number, due.Build_Number));
        Assert.Equal(2, (await DB.Promotions_GetScheduledAsync(now.AddHours(2))).Count);
        // Scheduling Testing again with no date clears its schedule, leaving only Integration.
        DB.Promotions_SchedulePromotion(Build_Id: buildId, PipelineStage_Name: "Testing", PromoteOn_Date: null, PromoteAfter: null, Comments: null);
        Assert.Single(await DB.Promotions_GetScheduledAsync(now.AddHours(2)));

        // The approval is stored with its comment, then deleted by the id read back from the
        // table.
        DB.Promotions_AddApproval(buildId, "Testing", 0, "MW", "admin", "QA sign-off", "looks good");
        Assert.Equal("looks good", await this.db.ScalarAsync("SELECT \"Comments_Text\" FROM \"BuildPromotionApprovals\""));
        DB.Promotions_DeleteApproval((int)await this.db.ScalarAsync("SELECT \"Approval_Id\" FROM \"BuildPromotionApprovals\""));
        Assert.Equal(0L, await this.db.ScalarAsync("SELECT count(*) FROM \"BuildPromotionApprovals\""));

        await DB.Promotions_SetAutomaticRequirementStatusAsync(4, appId, "1.0", "3", "Testing", false, false, "waiting");
        // The second call for the same build and stage updates the single status row, so it reads
        // as met with the new text.
        await DB.Promotions_SetAutomaticRequirementStatusAsync(4, appId, "1.0", "3", "Testing", true, false, "met");
        Assert.Equal("Y:met", await this.db.ScalarAsync("SELECT \"Met_Indicator\" || ':' || \"Status_Text\" FROM \"BuildPromotionRequirementStatuses\""));
    }
}
