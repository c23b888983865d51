/*
 * Covers the database routines for configuration files, secure resources, credentials, rafts,
 * monitors, webhooks, issues, database change scripts, calendars and setup templates. Each test
 * gets a fresh schema seeded with two applications (only App is in an application group), one
 * environment and a release for each application. The tests call the DB routines directly, then
 * check the results through the same routines or through raw SQL. Most tests follow the same
 * order: create, read back, update by passing the returned id, then delete or purge and check that
 * dependent rows are gone too.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.TableTypes;
using Privobex.Data;
using Xunit;

namespace BuildMaster.Core.Tests.Routines;

/// <summary>The routines of configuration files, resources, credentials, rafts, monitors, webhooks, issues, calendars and templates, through DB.</summary>
[Collection("Database")]
public sealed class AssetsTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        await this.db.ExecuteAsync(
            """
            INSERT INTO "ApplicationGroups" ("ApplicationGroup_Id", "ApplicationGroup_Name") VALUES (1, 'Web');
            INSERT INTO "Applications" ("Application_Id", "Application_Name", "ApplicationGroup_Id") VALUES (1, 'App', 1), (2, 'Other', NULL);
            INSERT INTO "Environments" ("Environment_Id", "Environment_Name") VALUES (1, 'Test');
            INSERT INTO "Releases" ("Release_Id", "Application_Id", "Release_Number", "Release_Name", "Release_Sequence") VALUES (1, 1, '1.0', '1.0', 1), (2, 2, '2.0', '2.0', 1);
            """);
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>
    /// Stronger than a bare Assert.Throws&lt;PostgresException&gt;: the SqlState check shows the
    /// failure came from a unique constraint and not from some other database error.
    /// </summary>
    private static void AssertDuplicate(Action action) => Assert.Equal(PostgresErrorCodes.UniqueViolation, Assert.Throws<PostgresException>(action).SqlState);

    [Fact]
    public async Task ConfigurationFilesKeepInstancesVersionsAndReleases()
    {
        // The create routine returns a nullable id, and .Value throws if no id came back.
        int fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(1, "web.config", configType: "K", processingType: "V")).Value;
        await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Test", 1, restrictConfigToEnvironment: YNIndicator.Yes, fileContents: "a=1");
        await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Prod", null);
        // Each Version element names its instance, and File_Bytes carries the contents as base64.
        // The escaped ampersand comes back as "x & y" at the version read below. Of the listed
        // release numbers, only 1.0 is seeded.
        var xml = $"""<?xml version="1.0" encoding="utf-16"?><ConfigFiles><Version Instance_Name="Test" VersionNotes_Text="x &amp; y" File_Bytes="{Convert.ToBase64String("a=2"u8.ToArray())}"/><Version Instance_Name="Prod" File_Bytes="{Convert.ToBase64String("b"u8.ToArray())}"/></ConfigFiles>""";
        DB.ConfigurationFiles_CreateConfigurationFileVersions(fileId, xml, "1.0, 9.9");

        var info = DB.ConfigurationFiles_GetConfigurationFile(fileId, YNIndicator.Yes);
        Assert.Equal(("web.config", "web.config"), (info.ConfigurationFiles_Extended.Single().FilePath_Text, info.ConfigurationFiles_Extended.Single().ConfigurationFile_Name));
        // Instances come back ordered by name, so Prod comes before Test.
        Assert.Equal(["Prod", "Test"], info.ConfigurationFileInstances_Extended.Select(i => i.Instance_Name));
        // The latest bytes are from the batch ("a=2"), not the "a=1" the instance was created
        // with.
        Assert.Equal("a=2"u8.ToArray(), info.ConfigurationFileInstances_Extended.Single(i => i.Instance_Name == "Test").LatestVersion_File_Bytes);
        // Version 1 comes from the instance created with contents. The batch yields version 2 for
        // both instances, so one batch call raises the file's version once, not once per instance.
        Assert.Equal([1, 2], info.ConfigurationFileVersions_Combined.Select(v => v.Version_Number));
        Assert.Equal(2, info.ConfigurationFileVersions_ModifiedInstances.Count(m => m.Version_Number == 2));
        var version = DB.ConfigurationFiles_GetConfigurationFileVersion(fileId, "Test", 2).Single();
        // Environment 1 comes from the Test instance, which was created against environment 1.
        Assert.Equal(("x & y", 1), (version.VersionNotes_Text, version.Environment_Id));
        // Release 1.0 is tied to the version number the batch just produced.
        Assert.Equal(2, await this.db.ScalarAsync("""SELECT "Version_Number" FROM "ReleaseConfigurationFiles" WHERE "Release_Id" = 1"""));

        // an inactive file is left out on request; purging takes its versions along
        DB.ConfigurationFiles_UpdateConfigurationFile(fileId, YNIndicator.No, "web.config", "web.config", null, "K", "V");
        // With No as the filter, inactive files are left out. The default call below still lists
        // this one.
        Assert.Empty(DB.ConfigurationFiles_GetConfigurationFiles(1, YNIndicator.No).ConfigurationFiles_Extended);
        Assert.Single(DB.ConfigurationFiles_GetConfigurationFiles(1).ConfigurationFiles_Extended);
        DB.ConfigurationFiles_PurgeConfigurationFile(fileId);
        // Purging the file deletes every row in ConfigurationFileVersions.
        Assert.Equal(0L, await this.db.ScalarAsync("""SELECT count(*) FROM "ConfigurationFileVersions" """));
    }

    [Fact]
    public async Task ResourcesAndCredentialsAreScopedByApplicationAndUniqueInIt()
    {
        // A resource with no application is global; its id is kept to check the fallback below.
        int global = DB.SecureResources_CreateOrUpdateSecureResource("Repo", null, null, "R", "<g/>").Value;
        int own = DB.SecureResources_CreateOrUpdateSecureResource("Repo", "mine", 1, "R", "<a/>", "cred").Value;
        // Application 1 gets its own "Repo" ahead of the global one of the same name.
        Assert.Equal(own, DB.SecureResources_GetSecureResourceByName("Repo", 1, "R").SecureResource_Id);
        // Application 2 has no "Repo" of its own, so the lookup falls back to the global one.
        Assert.Equal(global, DB.SecureResources_GetSecureResourceByName("Repo", 2).SecureResource_Id);
        // A type filter that matches neither resource returns null rather than throwing.
        Assert.Null(DB.SecureResources_GetSecureResourceByName("Repo", 1, "C"));
        // Application 1 sees its own resource plus the global one; application 2 sees only the
        // global one.
        Assert.Equal(2, DB.SecureResources_GetSecureResources(1).Count);
        Assert.Single(DB.SecureResources_GetSecureResources(2));
        // A second "Repo" in application 1's scope breaks the unique constraint.
        AssertDuplicate(() => DB.SecureResources_CreateOrUpdateSecureResource("Repo", null, 1, "R", null));

        // the repository's branches and CI builds go with the resource
        DB.RemoteRepositories_UpdateRemoteRepository(own, [new RemoteRepositoryBranchData { GitBranch_Name = "main", GitCommit_Hash = [1, 2], OpenPullRequest_Indicator = YNIndicator.Yes }]);
        // Build 8 is dated an hour after build 7, which fixes the order checked below.
        await this.db.ExecuteAsync($"""INSERT INTO "CIServerBuilds" ("SecureResource_Id", "CIBuild_Id", "CIBuild_Date") VALUES ({own}, '7', now()), ({own}, '8', now() + interval '1 hour')""");
        var (repository, branches) = DB.RemoteRepositories_GetRemoteRepository(own);
        Assert.NotNull(repository);
        Assert.Equal("main", branches.Single().GitBranch_Name);
        Assert.Equal([1, 2], branches.Single().GitCommit_Hash);
        // With 1 as the second argument, only build 8, the later-dated one, comes back.
        Assert.Equal(["8"], DB.CIServerBuilds_GetBuilds(own, 1).Select(b => b.CIBuild_Id));
        Assert.Equal("7", DB.CIServerBuilds_GetBuild(own, "7").CIBuild_Id);
        // Deleting the resource takes its branches and CI builds with it, as the next two asserts
        // show.
        await DB.SecureResources_DeleteSecureResourceAsync(own);
        Assert.Empty(DB.RemoteRepositories_GetRemoteRepository(own).RemoteRepositories);
        Assert.Empty(await DB.CIServerBuilds_GetBuildsAsync(own, null));

        // The final true sets AllowFunctionAccess_Indicator, which the update below leaves
        // unchanged.
        int credId = DB.Credentials_CreateOrUpdateCredential("Key", 1, 1, null, "<c/>", true).Value;
        // Passing credId updates the same row: the comment and configuration change, and the null
        // access flag keeps the earlier true.
        await new DB.Context().Credentials_CreateOrUpdateCredentialAsync("Key", 1, 1, "note", "<c2/>", null, credId);
        // A global credential with the same name, used as the fallback for application 2.
        DB.Credentials_CreateOrUpdateCredential("Key", null, null, null, "<g/>");
        var cred = DB.Credentials_GetCredentialByName("Key", 1);
        // Application_Name and Environment_Name are joined in from the seeded App and Test rows.
        Assert.Equal((credId, "App", "Test", "note", "<c2/>", true), (cred.Credential_Id, cred.Application_Name, cred.Environment_Name, cred.Comments_Text, cred.Configuration_Xml, (bool)cred.AllowFunctionAccess_Indicator));
        // Application 2 has no "Key" of its own, so it gets the global one with a null
        // Application_Id.
        Assert.Null(DB.Credentials_GetCredentialByName("Key", 2).Application_Id);
        // Another "Key" in a scope that already holds one is rejected as a duplicate.
        AssertDuplicate(() => DB.Credentials_CreateOrUpdateCredential("Key", null, 1, null, null));
        DB.Credentials_DeleteCredential(credId);
        // Only the global credential is left after the delete.
        Assert.Single(DB.Credentials_GetCredentials());
    }

    [Fact]
    public async Task RaftsAreFoundByNameAndRecordDiscoveredItems()
    {
        int raftId = DB.Rafts_CreateOrUpdateRaft("Scripts").Value;
        // The lookup by "scripts" finds the raft named "Scripts", so name matching ignores case.
        Assert.Equal(raftId, DB.Rafts_GetRaft(null, "scripts").Raft_Id);
        // A "Default" raft already exists after setup, and rafts are listed by name.
        Assert.Equal(["Default", "Scripts"], (await DB.Rafts_GetRaftsAsync()).Select(r => r.Raft_Name));
        // Creating a raft under the taken name "Default" fails in the database.
        Assert.Throws<PostgresException>(() => DB.Rafts_CreateOrUpdateRaft("Default"));
        // The two items differ only in the case of their names, and just one row is stored.
        await DB.Rafts_RecordDiscoveredItemsAsync([new() { Raft_Id = raftId, RaftItemType_Code = 3, RaftItem_Name = "a" }, new() { Raft_Id = raftId, RaftItemType_Code = 3, RaftItem_Name = "A" }]);
        Assert.Equal(1L, await this.db.ScalarAsync("""SELECT count(*) FROM "DiscoveredRaftItems" """));
        // Every application now points at the raft, which checks that deleting it is not blocked
        // by those references.
        await this.db.ExecuteAsync($"""UPDATE "Applications" SET "Raft_Id" = {raftId}""");
        DB.Rafts_DeleteRaft(raftId);
        Assert.Null(DB.Rafts_GetRaft(raftId));
        // Deleting the raft removes its discovered items too.
        Assert.Equal(0L, await this.db.ScalarAsync("""SELECT count(*) FROM "DiscoveredRaftItems" """));
    }

    [Fact]
    public async Task MonitorsAndWebhooksKeepStatesAndFilterInactiveOnes()
    {
        await DB.RepositoryMonitors_CreateOrUpdateRepositoryMonitorAsync("Git", 1, null, "<m/>", "* * * * *", false, null, null, "main", true, null, null);
        // With null as the filter, this monitor is not listed; with true it is, which gives its
        // id.
        Assert.Empty(DB.RepositoryMonitors_GetRepositoryMonitors(null));
        int monitorId = DB.RepositoryMonitors_GetRepositoryMonitors(true).Single().RepositoryMonitor_Id;
        var context = new DB.Context();
        // States are kept per branch: the second call for main replaces <s1/>, and setting dev to
        // null removes dev's state, so only main is left.
        await context.RepositoryMonitors_SetStateAsync(monitorId, 1, "main", "<s1/>");
        await context.RepositoryMonitors_SetStateAsync(monitorId, 1, "main", "<s2/>");
        await context.RepositoryMonitors_SetStateAsync(monitorId, 1, "dev", "<s/>");
        await context.RepositoryMonitors_SetStateAsync(monitorId, 1, "dev", null);
        // The value comes back with the same clock time. DateTime equality compares ticks and
        // ignores Kind, so the Utc input matches the unspecified value asserted below.
        await context.RepositoryMonitors_SetLastRunDateAsync(monitorId, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        var (monitors, states) = await DB.RepositoryMonitors_GetRepositoryMonitorAsync(monitorId);
        Assert.Equal(("App", new DateTime(2026, 1, 2, 3, 4, 5)), (monitors.Single().Application_Name, monitors.Single().LastRun_Date));
        Assert.Equal(("main", "<s2/>"), (states.Single().Branch_Name, states.Single().RepositoryState_Configuration));
        await DB.RepositoryMonitors_DeleteRepositoryMonitorAsync(monitorId);
        // Deleting the monitor removes its branch states.
        Assert.Equal(0L, await this.db.ScalarAsync("""SELECT count(*) FROM "RepositoryMonitorStates" """));

        int resourceId = DB.SecureResources_CreateOrUpdateSecureResource("CI", null, 1, "C", "<r/>").Value;
        // Tied to application 1 and the resource; the next call adds one for application 2 with no
        // resource.
        int rmId = (await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync("<m/>", "<t/>", 1, resourceId, false, null)).Value;
        await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync("<m/>", "<t/>", 2, null, false, null);
        // The first update records an error message and a state for scope a.
        await DB.ResourceMonitors_UpdateStatesAsync(rmId, [new ResourceMonitorStateData { Scope_Name = "a", ResourceMonitorState_Configuration = "<a/>" }], "failed", "stack");
        // The second update replaces the whole state set with b and clears the error by passing
        // null, as the next asserts show.
        await DB.ResourceMonitors_UpdateStatesAsync(rmId, [new ResourceMonitorStateData { Scope_Name = "b", ResourceMonitorState_Configuration = "<b/>" }], null, null);
        var (resourceMonitors, resourceStates) = DB.ResourceMonitors_GetResourceMonitors(resourceId: resourceId);
        // SecureResource_Configuration is joined in from the linked resource, so it reads <r/>.
        Assert.Equal((rmId, "<m/>", "<r/>", null), (resourceMonitors.Single().ResourceMonitor_Id, resourceMonitors.Single().ResourceMonitor_Configuration, resourceMonitors.Single().SecureResource_Configuration, resourceMonitors.Single().LastRunErrorMessage_Text));
        Assert.NotNull(resourceMonitors.Single().LastRun_Date);
        Assert.Equal(["b"], resourceStates.Select(s => s.State_Name));
        // With no filter, both monitors are listed, including the one without a resource.
        Assert.Equal(2, DB.ResourceMonitors_GetResourceMonitors().ResourceMonitors_Extended.Count);
        DB.ResourceMonitors_DeleteResourceMonitor(rmId);
        Assert.Empty(DB.ResourceMonitors_GetResourceMonitors(1).ResourceMonitors_Extended);

        await DB.Webhooks_CreateOrUpdateWebhookAsync("Push", 1, "<w/>", true, "plan", false, null);
        // Found by "push" although it was created as "Push", so matching ignores case.
        var hook = await DB.Webhooks_GetWebhookAsync(null, "push");
        Assert.Equal(("App", "plan"), (hook.Application_Name, hook.Plan_Name));
        // "PUSH" in application 2 still clashes, so the name is unique regardless of case and of
        // application.
        await Assert.ThrowsAsync<PostgresException>(() => DB.Webhooks_CreateOrUpdateWebhookAsync("PUSH", 2, null, true, null, false, null));
        // Passing the hook's id updates it in place, with the active argument now false.
        await DB.Webhooks_CreateOrUpdateWebhookAsync("Push", 1, "<w/>", false, null, false, hook.Webhook_Id);
        // After the update, a null filter lists nothing and "Y" lists the hook.
        Assert.Empty(DB.Webhooks_GetWebhooks(null));
        Assert.Single(DB.Webhooks_GetWebhooks("Y"));
        await DB.Webhooks_DeleteWebhookAsync(hook.Webhook_Id);
        Assert.Null(DB.Webhooks_GetWebhook(hook.Webhook_Id));
    }

    [Fact]
    public async Task IssuesOpenCloseAndFollowTheirSources()
    {
        // "Old" is tied to release 1 and created closed. "New" has no release and is open.
        DB.Issues_CreateIssue(1, 1, "Bug", "Old", null, true);
        DB.Issues_CreateIssue(1, null, "Task", "New", "d", false);
        var issues = DB.Issues_GetIssues(1);
        // Issues are listed newest first, so index 0 is "New" and index 1 is "Old".
        Assert.Equal(["New", "Old"], issues.Select(i => i.Title_Text));
        Assert.NotNull(issues[1].ClosedOn_Date);
        // Filtering by release number 1.0 keeps only "Old", the issue tied to release 1.
        Assert.Equal(["Old"], (await DB.Issues_GetIssuesAsync(1, "1.0")).Select(i => i.Title_Text));
        int id = issues[0].Issue_Id;
        DB.Issues_CloseIssue(1, id);
        Assert.True(DB.Issues_GetIssue(1, id).Closed_Indicator);
        // Reopening clears ClosedOn_Date, and the update then attaches release 1 and changes the
        // type to Bug.
        DB.Issues_ReopenIssue(1, id);
        DB.Issues_UpdateIssue(1, id, 1, "Bug", "Renamed", null, false);
        Assert.Equal(("Renamed", "1.0", null), (DB.Issues_GetIssue(1, id).Title_Text, DB.Issues_GetIssue(1, id).Release_Number, DB.Issues_GetIssue(1, id).ClosedOn_Date));
        // An issue asked for under another application is not found.
        Assert.Null(DB.Issues_GetIssue(2, id));
        // "New" was a Task until the update made it a Bug, so Bug is now the only type in use.
        Assert.Equal(["Bug"], DB.Issues_GetIssueTypes().Select(t => t.Type_Text));
        DB.Issues_DeleteIssue(1, id);
        Assert.Single(DB.Issues_GetIssues(1));

        DB.IssueSources_CreateOrUpdateIssueSource("Group", null, 1, "<g/>", null);
        DB.IssueSources_CreateOrUpdateIssueSource("Global", null, null, null, null);
        DB.IssueSources_CreateOrUpdateIssueSource("Mine", 2, null, null, null);
        // App is in group 1, so it sees the group's source and the global one, sorted by name.
        // Application 2 sees its own source plus the global one.
        Assert.Equal(["Global", "Group"], DB.IssueSources_GetIssueSources(1).Select(s => s.IssueSource_Name));
        Assert.Equal(["Global", "Mine"], (await DB.IssueSources_GetIssueSourcesAsync(2)).Select(s => s.IssueSource_Name));
        int sourceId = DB.IssueSources_GetIssueSources().Single(s => s.IssueSource_Name == "Mine").IssueSource_Id;
        // An issue pulled from the "Mine" source, which the delete below must take along.
        await this.db.ExecuteAsync($"""INSERT INTO "Issues" ("Application_Id", "IssueSource_Id", "Title_Text", "CreatedOn_Date") VALUES (2, {sourceId}, 'Pulled', now())""");
        DB.IssueSources_DeleteIssueSource(sourceId);
        Assert.Null(await DB.IssueSources_GetIssueSourceAsync(sourceId));
        // Deleting the source deleted the issue it brought in.
        Assert.Empty(DB.Issues_GetIssues(2));
    }

    [Fact]
    public async Task ChangeScriptsRunAgainstConnections()
    {
        // Tied to application 1 and environment 1 and restricted to that environment. The other
        // two connections are shared and owned by application 2.
        int connectionId = DB.DatabaseConnections_CreateOrUpdateConnection("Main", null, "<c/>", null, 1, 1, true, null).Value;
        DB.DatabaseConnections_CreateOrUpdateConnection("Shared", null, null, null, null, null, false, null);
        DB.DatabaseConnections_CreateOrUpdateConnection("Elsewhere", null, null, null, 2, null, false, null);
        // Application 1 lists its own and shared connections, not application 2's "Elsewhere".
        Assert.Equal(["Main", "Shared"], DB.DatabaseConnections_GetConnections(1).Select(c => c.DatabaseConnection_Name));
        Assert.Equal(("App", "Test", true), (DB.DatabaseConnections_GetConnection(connectionId).Application_Name, DB.DatabaseConnections_GetConnection(connectionId).Environment_Name, (bool)DB.DatabaseConnections_GetConnection(connectionId).RestrictEnvironment_Indicator));

        DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(1, "1.0", "create", "CREATE", true, "g", null);
        DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(1, "", "fix", "FIX", true, null, null);
        var scripts = DB.DatabaseChangeScripts_GetChangeScripts(1);
        Assert.Equal(["create", "fix"], scripts.Select(s => s.Script_Name));
        // Only "fix" counts as out of band.
        Assert.Equal(["fix"], (await DB.DatabaseChangeScripts_GetChangeScriptsAsync(1, isOutOfBand: true)).Select(s => s.Script_Name));
        // Passing the script id updates "create" in place with false as its fifth argument.
        DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(1, "1.0", "create", "CREATE", false, "g", scripts[0].Script_Id);
        // Filtering on Yes now returns only "fix", so that fifth argument is the flag this filter
        // checks.
        Assert.Equal(["fix"], DB.DatabaseChangeScripts_GetChangeScripts(1, null, YNIndicator.Yes).Select(s => s.Script_Name));
        Assert.Equal("1.0", DB.DatabaseChangeScripts_GetChangeScript(scripts[0].Script_Id).Release_Number);

        // The script id is passed as text.
        int executionId = DB.DatabaseChangeScripts_CreateExecution(connectionId, $"{scripts[0].Script_Id}").Value;
        var execution = DB.DatabaseChangeScripts_GetExecution(executionId);
        Assert.Equal(("Main", "App"), (execution.DatabaseConnection_Name, execution.Application_Name));
        DB.DatabaseConnections_DeleteConnection(connectionId);
        // Deleting the connection removes the executions run against it.
        Assert.Null(DB.DatabaseChangeScripts_GetExecution(executionId));
        new DB.Context().DatabaseChangeScripts_DeleteChangeScript(scripts[1].Script_Id);
        Assert.Single(DB.DatabaseChangeScripts_GetChangeScripts(1));
    }

    [Fact]
    public async Task CalendarsShowTheirApplicationsAndTemplatesAreKept()
    {
        // The Ops configuration lists only application 2, whose release is release 2.
        DB.Calendars26_CreateOrUpdateCalendar("Ops", """<Calendar26Configuration Assembly="x"><ApplicationIds><Item>2</Item></ApplicationIds></Calendar26Configuration>""", null);
        DB.Calendars26_CreateOrUpdateCalendar("All", null, null);
        // A second "Ops" calendar breaks the unique name.
        Assert.Throws<PostgresException>(() => DB.Calendars26_CreateOrUpdateCalendar("Ops", null, null));
        var calendars = DB.Calendars26_GetCalendars();
        // Calendars come back by name, so index 0 is "All" and index 1 is "Ops".
        Assert.Equal(["All", "Ops"], calendars.Select(c => c.Calendar_Name));
        // Targets a and b fall inside the one-week window queried below, and c falls outside it.
        await this.db.ExecuteAsync("""INSERT INTO "ReleaseTargetDates" ("Release_Id", "Target_Name", "Start_Date", "End_Date") VALUES (1, 'a', '2026-03-02', '2026-03-03'), (2, 'b', '2026-03-04', '2026-03-04'), (2, 'c', '2026-05-01', '2026-05-01')""");
        var (march1, march7) = (new DateTime(2026, 3, 1), new DateTime(2026, 3, 7));
        // Ops shows only its application's target b.
        Assert.Equal(["b"], DB.Calendars26_GetReleaseTargetDates(calendars[1].Calendar_Id, march1, march7).Select(t => t.Target_Name));
        // "All" has no application list, so it shows targets from both releases.
        Assert.Equal(["a", "b"], DB.Calendars26_GetReleaseTargetDates(calendars[0].Calendar_Id, march1, march7).Select(t => t.Target_Name));
        Assert.Empty(DB.Calendars26_GetScheduledPromotions(calendars[0].Calendar_Id, march1, march7));
        Assert.Empty(DB.Calendars_GetDeployments("C", march1, march7, 1));
        DB.Calendars26_DeleteCalendar(calendars[0].Calendar_Id);
        Assert.Null(DB.Calendars26_GetCalendar(calendars[0].Calendar_Id));

        DB.Calendars_CreateOrUpdateCalendar("Mine", "U", "admin", null);
        // Only one row exists in Calendars, so the scalar picks its id.
        int calendarId = (int)await this.db.ScalarAsync("""SELECT "Calendar_Id" FROM "Calendars" """);
        DB.CalendarViews_CreateOrUpdateCalendarView(calendarId, "<v/>", null);
        DB.Calendars_DeleteCalendar(calendarId);
        // Deleting the calendar removed its view.
        Assert.Equal(0L, await this.db.ScalarAsync("""SELECT count(*) FROM "CalendarViews" """));

        var context = new DB.Context();
        context.SetupTemplates_CreateOrUpdateSetupTemplate("Basic", "<t/>", true, null);
        var template = DB.SetupTemplates_GetSetupTemplates().Single();
        // Passing the template's id updates it, setting the active flag to false.
        context.SetupTemplates_CreateOrUpdateSetupTemplate("Basic", "<t/>", false, template.SetupTemplate_Id);
        Assert.False(DB.SetupTemplates_GetSetupTemplates().Single().Active_Indicator);
        DB.SetupTemplates_DeleteSetupTemplate(template.SetupTemplate_Id);
        Assert.Empty(DB.SetupTemplates_GetSetupTemplates());
    }
}
