/*
 * Maps request paths to the handler types that serve them, for a web application built on
 * PageFreeHandler2. GetSimpleHandlers builds a table from exact path strings to factories. Most
 * entries name a page or handler type, and a few forward one path to another. GetConditionalUrls
 * lists seven factories that are tied to a handler type only, with no path written in this file.
 * Both methods build new objects on every call and share no state, so nothing here depends on the
 * order in which they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Handlers;
using Privobex.BuildMaster.Web.WebApplication.Handlers;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AgentListener;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Events;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Retention;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.External;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.WebServer;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Builds.Promotions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Databases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Deploy;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Calendars;
using Privobex.BuildMaster.Web.WebApplication.Pages.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Azure;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Docker;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.BuildMaster.Web.WebApplication.Pages.Docker;
using Privobex.BuildMaster.Web.WebApplication.Pages.Error;
using Privobex.BuildMaster.Web.WebApplication.Pages.EventListeners;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.ImageBasedServices;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;
using Privobex.BuildMaster.Web.WebApplication.Pages.Issues;
using Privobex.BuildMaster.Web.WebApplication.Pages.Notifications;
using Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines.Gates;
using Privobex.BuildMaster.Web.WebApplication.Pages.ProGet;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Reference;
using Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Functions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Operations;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.BuildMaster.Web.WebApplication.Pages.Users;
using Privobex.BuildMaster.Web.WebApplication.Pages.Variables;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Applications;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.CIBadge;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Infrastructure;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Variables;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Debug;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Saml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication
{
    /// <summary>
    /// Sealed and internal, so the routing table can only be changed by editing this class. Its
    /// only behaviour is the two overrides below, which supply data to PageFreeHandler2. Many page
    /// type names exist in more than one imported namespace. Examples are DeleteServerPage, under
    /// both Infrastructure.Servers and Infrastructure.Servers.Editing, and DeployBuildPage, under
    /// both Builds and Builds.Deploy. Those entries therefore spell out a qualified or global::
    /// name. Using the short name there would be ambiguous and would stop the file compiling.
    /// </summary>
    internal sealed class PageRouteHandler : PageFreeHandler2
    {
        /// <summary>
        /// Returns a new dictionary on every call, and every HandlerFactory inside it is new as
        /// well. Entries are written with indexer syntax, not Add. A key that appears twice
        /// therefore replaces the earlier entry without any error. When adding a path, search for
        /// it first so that an existing route is not replaced without notice. Several types are
        /// deliberately reachable through more than one key. For example, both
        /// "/reference/functions" and "/reference/functions.zip" resolve to FunctionsListingPage.
        /// Both "/handlers/download-raft" and "/api/rafts/download" resolve to
        /// ListRaftsPage.DownloadRaftHandler.
        /// </summary>
        protected override Dictionary<string, HandlerFactory> GetSimpleHandlers()
        {
            // StringComparer.OrdinalIgnoreCase makes keys differ only by character value, with
            // case ignored. "/Builds" and "/builds" are the same key, but "/builds/" with a
            // trailing slash is a different one. A dictionary lookup is an exact match, so the
            // position of an entry in this list does not affect which entry is found. "/builds"
            // and "/builds/edit" are unrelated keys, with no prefix relationship. The two
            // AlternateHandlerFactory entries in the Redirects region name a target path instead
            // of a type. Both targets, "/administration/logs" and
            // "/administration/environments/environment-servers", are themselves keys here. If
            // either key is renamed, the matching alternate entry must be renamed too, or it will
            // point at a path with no entry.
            return new Dictionary<string, PageFreeHandler2.HandlerFactory>(StringComparer.OrdinalIgnoreCase)
            {

                ["/change-scripts/download-all"] = new HandlerFactory<DownloadChangeScriptsHandler>()
            ,
                ["/log-off"] = new HandlerFactory<LogOffPage>()
            ,
                ["/administration"] = new HandlerFactory<AdministrationOverviewPage>()
            ,
                ["/administration/agent-listener"] = new HandlerFactory<AgentListenerDashboard>()
            ,
                ["/administration/agent-listener/config"] = new HandlerFactory<ConfigureAgentListenerPage>()
            ,
                ["/administration/all-settings"] = new HandlerFactory<AllSettingsPage>()
            ,
                ["/administration/api-keys/access-logs/details"] = new HandlerFactory<ApiKeyLogDetailsPage>()
            ,
                ["/administration/api-keys/access-logs"] = new HandlerFactory<ApiKeyLogsPage>()
            ,
                ["/administration/api-keys"] = new HandlerFactory<ApiKeysOverviewPage>()
            ,
                ["/administration/api-keys/delete"] = new HandlerFactory<DeleteApiKeyPage>()
            ,
                ["/administration/api-keys/edit"] = new HandlerFactory<EditApiKeyPage>()
            ,
                ["/administration/cluster/add-node"] = new HandlerFactory<AddManualNode>()
            ,
                ["/administration/high-availability/configure"] = new HandlerFactory<ChangeAvailabilityPage>()
            ,
                ["/administration/cluster"] = new HandlerFactory<ClusterManagementPage>()
            ,
                ["/administration/cluster/configure-failover"] = new HandlerFactory<ConfigureFailOver>()
            ,
                ["/administration/announcement-banner"] = new HandlerFactory<ConfigureAnnouncementBannerPage>()
            ,
                ["/administration/database/logging"] = new HandlerFactory<ConfigureDatabaseLoggingPage>()
            ,
                ["/administration/database"] = new HandlerFactory<DatabaseOverviewPage>()
            ,
                ["/administration/database/tables"] = new HandlerFactory<DatabaseTablesPage>()
            ,
                ["/administration/database-uninclused"] = new HandlerFactory<DatabaseUninclusedPage>()
            ,
                ["/administration/database/export"] = new HandlerFactory<ExportDatabasePage>()
            ,
                ["/administration/database/import"] = new HandlerFactory<ImportDatabasePage>()
            ,
                ["/administration/database/initialize-embedded"] = new HandlerFactory<InitializeEmbeddedDatabasePage>()
            ,
                ["/administration/database/update-statistics"] = new HandlerFactory<UpdateStatisticsPage>()
            ,
                ["/administration/database/vacuum"] = new HandlerFactory<VacuumDatabasePage>()
            ,
                ["/administration/database/vacuum-freeze"] = new HandlerFactory<VacuumFreezeDatabasePage>()
            ,
                ["/administration/log-collection"] = new HandlerFactory<ConfigureLogCollectionPage>()
            ,
                ["/administration/logs"] = new HandlerFactory<global::Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs.DiagnosticCenterPage>()
            ,
                ["/administration/fake-error"] = new HandlerFactory<global::Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs.DiagnosticCenterPage.FakeErrorPage>()
            ,
                ["/administration/error-log/entry"] = new HandlerFactory<global::Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs.ViewLogMessagePage>()
            ,
                ["/administration/events/event"] = new HandlerFactory<EventDetailsPage>()
            ,
                ["/administration/events"] = new HandlerFactory<EventsOverviewPage>()
            ,
                ["/administration/extensions/change-settings"] = new HandlerFactory<ChangeExtensionSettingsPage>()
            ,
                ["/administration/extensions/delete"] = new HandlerFactory<DeleteExtensionPage>()
            ,
                ["/administration/extensions/extension/variables/edit"] = new HandlerFactory<EditExtensionConfigurationVariablePage>()
            ,
                ["/administration/extensions/extension/variables"] = new HandlerFactory<ExtensionConfigurationVariablesPage>()
            ,
                ["/administration/extensions/extension"] = new HandlerFactory<ExtensionDetailsPage>()
            ,
                ["/administration/extensions"] = new HandlerFactory<ExtensionsOverviewPage>()
            ,
                ["/administration/extensions/install"] = new HandlerFactory<InstallExtensionsPage>()
            ,
                ["/administration/extensions/install/status"] = new HandlerFactory<InstallExtensionsStatusPage>()
            ,
                ["/administration/extensions/install/version"] = new HandlerFactory<InstallExtensionVersionPage>()
            ,
                ["/administration/extensions/restore"] = new HandlerFactory<RestoreOldVersionsPage>()
            ,
                ["/administration/security/extensions/upload"] = new HandlerFactory<UploadExtensionPage>()
            ,
                ["/administration/licensing/activate"] = new HandlerFactory<AutoActivatePage>()
            ,
                ["/administration/licensing/change-license-key"] = new HandlerFactory<ChangeLicenseKeyPage>()
            ,
                ["/administration/licensing"] = new HandlerFactory<LicensingOverviewPage>()
            ,
                ["/administration/licensing/manual-activation"] = new HandlerFactory<ManualActivationPage>()
            ,
                ["/administration/licensing/request-license-key"] = new HandlerFactory<RequestLicenseKeyPage>()
            ,
                ["/administration/prepare-shutdown"] = new HandlerFactory<PrepareForShutdownPage>()
            ,
                ["/administration/proxy-configuration"] = new HandlerFactory<ProxyConfigurationPage>()
            ,
                ["/administration/retention/edit"] = new HandlerFactory<CreateOrEditRetentionPolicyPage>()
            ,
                ["/administration/retention/overview"] = new HandlerFactory<RetentionPoliciesOverviewPage>()
            ,
                ["/administration/retention/run-now"] = new HandlerFactory<RunRetentionNowPage>()
            ,
                ["/administration/security/privileges/add"] = new HandlerFactory<AddPrivilegePage>()
            ,
                ["/administration/security/users"] = new HandlerFactory<BuiltInUsersAndGroupsPage>()
            ,
                ["/administration/security/built-in/change-password"] = new HandlerFactory<WebApplication.Pages.Administration.Security.BuiltIn.ChangePasswordPage>()
            ,
                ["/administration/security/built-in/edit-group"] = new HandlerFactory<WebApplication.Pages.Administration.Security.BuiltIn.CreateOrEditGroupPage>()
            ,
                ["/administration/security/built-in/create-user"] = new HandlerFactory<WebApplication.Pages.Administration.Security.BuiltIn.CreateOrEditUserPage>()
            ,
                ["/administration/security/disable-builtin-users"] = new HandlerFactory<WebApplication.Pages.Administration.Security.BuiltIn.DisableBuiltInUsersPage>()
            ,
                ["/administration/security/privileges/roles/edit"] = new HandlerFactory<CreateOrEditTaskPage>()
            ,
                ["/administration/security/customize-tasks"] = new HandlerFactory<CustomizeTasksPage>()
            ,
                ["/administration/security/privileges/view-effective"] = new HandlerFactory<EffectivePrivilegesPage>()
            ,
                ["/administration/security/external/configure-saml-authentication"] = new HandlerFactory<ConfigureSamlAuthenticationPage>()
            ,
                ["/administration/security/external/configure-saml-azure-ad"] = new HandlerFactory<ConfigureSamlAzureAdAuthenticationPage>()
            ,
                ["/administration/security/external/configure-saml-ping-id"] = new HandlerFactory<ConfigureSamlPingIdAuthenticationPage>()
            ,
                ["/administration/security/select-saml-provider"] = new HandlerFactory<SelectSamlProviderPage>()
            ,
                ["/administration/security/toggle-saml-authentication"] = new HandlerFactory<ToggleSamlAuthenticationPage>()
            ,
                ["/administration/security/roles/delete"] = new HandlerFactory<DeleteRolePage>()
            ,
                ["/administration/security/privileges/export"] = new HandlerFactory<ExportPrivilegesPage>()
            ,
                ["/administration/security/privileges/import"] = new HandlerFactory<ImportPrivilegesPage>()
            ,
                ["/administration/security/tasks"] = new HandlerFactory<TasksPage>()
            ,
                ["/administration/security/directories/edit"] = new HandlerFactory<WebApplication.Pages.Administration.Security.UserDirectories.CreateOrEditUserDirectoryPage>()
            ,
                ["/administration/security/manage-directories"] = new HandlerFactory<ManageUserDirectoriesPage>()
            ,
                ["/administration/security/create-new-directory"] = new HandlerFactory<SelectNewUserDirectoryTypePage>()
            ,
                ["/administration/security/test-user-directories"] = new HandlerFactory<TestUserDirectoriesPage>()
            ,
                ["/administration/security/toggle-integrated-authentication"] = new HandlerFactory<WebApplication.Pages.Administration.Security.UserDirectories.ToggleIntegratedAuthenticationPage>()
            ,
                ["/administration/security/toggle-username-password-authentication"] = new HandlerFactory<ToggleUserNamePasswordAuthenticationPage>()
            ,
                ["/administration/security/users/delete-group"] = new HandlerFactory<WebApplication.Pages.Administration.Security.Users.DeleteGroupPage>()
            ,
                ["/administration/security/users/delete-user"] = new HandlerFactory<WebApplication.Pages.Administration.Security.Users.DeleteUserPage>()
            ,
                ["/administration/security/users/export"] = new HandlerFactory<WebApplication.Pages.Administration.Security.Users.ExportUsersAndGroupsPage>()
            ,
                ["/administration/security/users/import"] = new HandlerFactory<WebApplication.Pages.Administration.Security.Users.ImportUsersAndGroupsPage>()
            ,
                ["/administration/service-status"] = new HandlerFactory<ServiceMonitorPage>()
            ,
                ["/administration/smtp"] = new HandlerFactory<SmtpConfigurationPage>()
            ,
                ["/administration/updates"] = new HandlerFactory<UpdatesPage>()
            ,
                ["/administration/web-server/change-certificate"] = new HandlerFactory<ChangeCertificatePage>()
            ,
                ["/administration/web-server/edit-bindings/confirm"] = new HandlerFactory<ConfirmHttpBindingsPage>()
            ,
                ["/administration/web-server/edit-bindings"] = new HandlerFactory<EditHttpBindingsPage>()
            ,
                ["/administration/web-server/http-settings"] = new HandlerFactory<WebApplication.Pages.Administration.WebServer.HttpSettingsPage>()
            ,
                ["/administration/web-server/http-settings/configure"] = new HandlerFactory<WebApplication.Pages.Administration.WebServer.HttpSettingsPage.ConfigureWebServerPage>()
            ,
                ["/all-applications/environments"] = new HandlerFactory<AllApplicationsByEnvironmentsPage>()
            ,
                ["/all-applications/inactive"] = new HandlerFactory<AllApplicationsByInactivePage>()
            ,
                ["/all-applications"] = new HandlerFactory<AllApplicationsPage>()
            ,
                ["/overview"] = new HandlerFactory<ApplicationOverviewPage>()
            ,
                ["/backup-all-applications"] = new HandlerFactory<BackupAllApplicationsPage>()
            ,
                ["/backup-application"] = new HandlerFactory<BackupApplicationsPage>()
            ,
                ["/administration/applications/clone"] = new HandlerFactory<WebApplication.Pages.Applications.CloneApplicationPage>()
            ,
                ["/administration/applications/new/nuget-package"] = new HandlerFactory<ConfigureNuGetPackagePattern>()
            ,
                ["/administration/applications/new/from-sample"] = new HandlerFactory<CreateApplicationFromSamplePage>()
            ,
                ["/administration/applications/create/from-template"] = new HandlerFactory<CreateApplicationFromSamplePage.CreateFromSampleTemplatePage>()
            ,
                ["/administration/applications/create-blank"] = new HandlerFactory<CreateApplicationPage.CreateBlankApplicationPage>()
            ,
                ["/administration/applications/new/select-source"] = new HandlerFactory<CreateApplicationPage>()
            ,
                ["/administration/applications/groups/edit"] = new HandlerFactory<WebApplication.Pages.Administration.Applications.EditGroupPage>()
            ,
                ["/export-sample-template"] = new HandlerFactory<ExportTemplatePage>()
            ,
                ["/administration/applications/groups"] = new HandlerFactory<WebApplication.Pages.Administration.Applications.GroupsOverviewPage>()
            ,
                ["/test-results"] = new HandlerFactory<ListTestResultsPage>()
            ,
                ["/administration/applications/new/docker"] = new HandlerFactory<NameNewApplicationPage.CreateDockerRepositoryPage>()
            ,
                ["/administration/applications/new/name"] = new HandlerFactory<NameNewApplicationPage>()
            ,
                ["/administration/applications/new/deploy"] = new HandlerFactory<NameNewApplicationPage.SelectDeployTargetPage>()
            ,
                ["/administration/applications/new/docker-usage"] = new HandlerFactory<NameNewApplicationPage.SelectDeployToDockerPage>()
            ,
                ["/administration/applications/new/platform"] = new HandlerFactory<NameNewApplicationPage.SelectNewApplicationDevPlatformPage>()
            ,
                ["/purge-application"] = new HandlerFactory<WebApplication.Pages.Administration.Applications.PurgeApplicationPage>()
            ,
                ["/purge-application-status"] = new HandlerFactory<WebApplication.Pages.Administration.Applications.PurgeApplicationPage.PurgeApplicationStatusPage>()
            ,
                ["/restore-application"] = new HandlerFactory<RestoreApplicationPage>()
            ,
                ["/privileges/add"] = new HandlerFactory<ApplicationAddPrivilegePage>()
            ,
                ["/settings"] = new HandlerFactory<ApplicationAllSettingsPage>()
            ,
                ["/privileges"] = new HandlerFactory<ApplicationTasksPage>()
            ,
                ["/administration/settings/application-group"] = new HandlerFactory<EditApplicationDetailsPage>()
            ,
                ["/administration/settings/application-features"] = new HandlerFactory<WebApplication.Pages.Applications.Settings.EditApplicationFeaturesPage>()
            ,
                ["/settings/git-library"] = new HandlerFactory<GitSettingsPage>()
            ,
                ["/settings/git-library/system"] = new HandlerFactory<GitSettingsPage.SystemGitSettingsPage>()
            ,
                ["/settings/descriptions"] = new HandlerFactory<LegacySettingsPage>()
            ,
                ["/variables/prompt-info"] = new HandlerFactory<PromptedVariableInfoPage>()
            ,
                ["/administration/settings/application-rename"] = new HandlerFactory<WebApplication.Pages.Applications.Settings.RenameApplicationPage>()
            ,
                ["/administration/artifacts/application-configuration"] = new HandlerFactory<WebApplication.Pages.Administration.Applications.ConfigureApplicationArtifactSettingsPage>()
            ,
                ["/administration/artifacts/configuration"] = new HandlerFactory<WebApplication.Pages.Administration.Applications.ConfigureArtifactSettingsPage>()
            ,
                ["/administration/artifacts/overview"] = new HandlerFactory<WebApplication.Pages.Administration.Applications.ListArtifactsPage>()
            ,
                ["/"] = new HandlerFactory<BuildMasterOverviewPage>()
            ,
                ["/builds/add-container"] = new HandlerFactory<global::Privobex.BuildMaster.WebApplication.Pages.Builds.AddContainerPage>()
            ,
                ["/builds/add-package"] = new HandlerFactory<global::Privobex.BuildMaster.WebApplication.Pages.Builds.AddPackagePage>()
            ,
                ["/projects/builds/import"] = new HandlerFactory<WebApplication.Pages.Builds.CI.ImportCiBuildPage>()
            ,
                ["/builds/ci/import/select-type"] = new HandlerFactory<WebApplication.Pages.Builds.CI.SelectCIImportTypePage>()
            ,
                ["/builds/ci/import/select-project"] = new HandlerFactory<WebApplication.Pages.Builds.CI.SelectCIProjectPage>()
            ,
                ["/builds/create"] = new HandlerFactory<CreateBuildPage>()
            ,
                ["/builds/release-build"] = new HandlerFactory<WebApplication.Pages.Builds.DeployBuildPage>()
            ,
                ["/projects/builds/deploy"] = new HandlerFactory<WebApplication.Pages.Builds.Deploy.DeployBuildPage>()
            ,
                ["/deploys"] = new HandlerFactory<ListDeploysPage>()
            ,
                ["/builds/edit"] = new HandlerFactory<EditBuildPage>()
            ,
                ["/builds/edit-status"] = new HandlerFactory<EditBuildStatusPage>()
            ,
                ["/projects/builds/create"] = new HandlerFactory<WebApplication.Pages.Builds.Git.CreateGitBuildPage>()
            ,
                ["/builds/git/create/select-repository"] = new HandlerFactory<WebApplication.Pages.Builds.Git.SelectGitBuildRepositoryPage>()
            ,
                ["/builds/git/create/select-type"] = new HandlerFactory<WebApplication.Pages.Builds.Git.SelectGitBuildTypePage>()
            ,
                ["/builds"] = new HandlerFactory<ListBuildsPage>()
            ,
                ["/builds/promote/force"] = new HandlerFactory<WebApplication.Pages.Builds.Promotions.ForceBuildPage>()
            ,
                ["/builds/promote/override"] = new HandlerFactory<WebApplication.Pages.Builds.Promotions.OverrideStatusPage>()
            ,
                ["/builds/promote"] = new HandlerFactory<WebApplication.Pages.Builds.Promotions.PromoteBuildPage>()
            ,
                ["/builds/promotion"] = new HandlerFactory<WebApplication.Pages.Applications.Builds.Promotions.PromotionDetailsPage>()
            ,
                ["/builds/execution/schedule"] = new HandlerFactory<WebApplication.Pages.Builds.Promotions.ScheduleExecutionPage>()
            ,
                ["/builds/promote/schedule"] = new HandlerFactory<WebApplication.Pages.Builds.Promotions.SchedulePromotionPage>()
            ,
                ["/builds/purge-artifact"] = new HandlerFactory<WebApplication.Pages.Builds.PurgeArtifactPage>()
            ,
                ["/builds/purge"] = new HandlerFactory<WebApplication.Pages.Builds.PurgeBuildPage>()
            ,
                ["/builds/reject-build"] = new HandlerFactory<WebApplication.Pages.Builds.RejectBuildPage>()
            ,
                ["/builds/select-artifact"] = new HandlerFactory<WebApplication.Pages.Builds.SelectArtifactPage>()
            ,
                ["/builds/code/select"] = new HandlerFactory<WebApplication.Pages.Builds.SelectBuildComparisonPage>()
            ,
                ["/builds/upload-build-artifact"] = new HandlerFactory<WebApplication.Pages.Applications.Builds.UploadArtifactPage>()
            ,
                ["/variables/edit-build-variable"] = new HandlerFactory<WebApplication.Pages.Builds.Variables.CreateOrEditBuildVariablePage>()
            ,
                ["/builds/variables/edit-by-template"] = new HandlerFactory<WebApplication.Pages.Builds.Variables.EditBuildVariablesFromTemplatePage>()
            ,
                ["/variables/edit-build-json"] = new HandlerFactory<WebApplication.Pages.Builds.Variables.EditJsonBuildVariablesPage>()
            ,
                ["/calendars26/edit"] = new HandlerFactory<WebApplication.Pages.Calendars26.Admin.CreateOrEditCalendarPage>()
            ,
                ["/calendars26/list"] = new HandlerFactory<WebApplication.Pages.Calendars26.Admin.ListCalendarsPage>()
            ,
                ["/calendar26"] = new HandlerFactory<WebApplication.Pages.Calendars26.CalendarOverview26Page>()
            ,
                ["/calendars/delete"] = new HandlerFactory<WebApplication.Pages.Administration.Calendars.DeleteCalendarPage>()
            ,
                ["/administration/calendars"] = new HandlerFactory<WebApplication.Pages.Administration.Calendars.ManageCalendarsPage>()
            ,
                ["/calendars/views"] = new HandlerFactory<WebApplication.Pages.Calendars.CalendarViewsPage>()
            ,
                ["/calendars/views/delete"] = new HandlerFactory<WebApplication.Pages.Calendars.DeleteCalendarViewPage>()
            ,
                ["/calendars/edit"] = new HandlerFactory<WebApplication.Pages.Calendars.EditCalendarPage>()
            ,
                ["/calendars/views/edit"] = new HandlerFactory<WebApplication.Pages.Calendars.EditCalendarViewPage>()
            ,
                ["/calendars"] = new HandlerFactory<WebApplication.Pages.Calendars.ViewCalendarPage>()
            ,
                ["/ci/builds"] = new HandlerFactory<ListCIServerBuildsPage>()
            ,
                ["/ci/builds/detail"] = new HandlerFactory<ViewCIServerBuildPage>()
            ,
                ["/configuration-files/all-versions"] = new HandlerFactory<WebApplication.Pages.ConfigFiles.AllConfigurationFileVersionsPage>()
            ,
                ["/applications/configuration-files/compare"] = new HandlerFactory<WebApplication.Pages.ConfigFiles.CompareConfigurationFileVersionsPage>()
            ,
                ["/configuration-files/deployment-history"] = new HandlerFactory<WebApplication.Pages.ConfigFiles.ConfigurationFileDeploymentHistoryPage>()
            ,
                ["/configuration-files"] = new HandlerFactory<WebApplication.Pages.ConfigFiles.ConfigurationFileOverviewPage>()
            ,
                ["/applications/configuration-files/create"] = new HandlerFactory<CreateConfigurationFilePage>()
            ,
                ["/applications/docker-compose/create"] = new HandlerFactory<CreateDockerComposeFilePage>()
            ,
                ["/applications/docker-run-configuration/create"] = new HandlerFactory<CreateDockerRunConfigurationPage>()
            ,
                ["/applications/configuration-files/edit-instance"] = new HandlerFactory<CreateOrEditConfigurationFileInstancePage>()
            ,
                ["/applications/configuration-files/create-classic"] = new HandlerFactory<CreateOrEditConfigurationFilePage>()
            ,
                ["/configuration-files/deploy"] = new HandlerFactory<DeployConfigurationFilePage>()
            ,
                ["/applications/configuration-files/edit/compare-deploy"] = new HandlerFactory<DeployDiffsPage>()
            ,
                ["/applications/configuration-files/edit"] = new HandlerFactory<EditConfigurationFilePage>()
            ,
                ["/docker-compose"] = new HandlerFactory<ListDockerComposeFilesPage>()
            ,
                ["/docker-run-configuration"] = new HandlerFactory<ListDockerRunConfigurations>()
            ,
                ["/applications/configuration-files/edit/compare-pending"] = new HandlerFactory<PendingDiffsPage>()
            ,
                ["/applications/configuration-files/purge-instance"] = new HandlerFactory<PurgeConfigurationFileInstancePage>()
            ,
                ["/applications/configuration-files/purge-file"] = new HandlerFactory<PurgeConfigurationFilePage>()
            ,
                ["/applications/configuration-files/restore-file"] = new HandlerFactory<RestoreConfigurationFilePage>()
            ,
                ["/applications/configuration-files/edit/save"] = new HandlerFactory<WebApplication.Pages.ConfigFiles.SaveConfigurationFilePage>()
            ,
                ["/applications/configuration-files/view"] = new HandlerFactory<WebApplication.Pages.ConfigFiles.ViewConfigurationFilePage>()
            ,
                ["/secure-credentials/create-azure-service-credentials"] = new HandlerFactory<WebApplication.Pages.Connections.Azure.CreateNewAzureConnectionPage>()
            ,
                ["/connections/ci/project"] = new HandlerFactory<WebApplication.Pages.Connections.CI.CIProjectDetailsPage>()
            ,
                ["/connections/ci/new-project"] = new HandlerFactory<CreateCIProjectPage>()
            ,
                ["/connections/ci/delete-project"] = new HandlerFactory<DeleteCIProjectPage>()
            ,
                ["/connections/ci/edit-credentials"] = new HandlerFactory<EditCICredentialsPage>()
            ,
                ["/connections/ci/select-connection"] = new HandlerFactory<WebApplication.Pages.Connections.CI.SelectCIConnectionPage>()
            ,
                ["/connections/issues/delete-project"] = new HandlerFactory<DeleteConnectionPage>()
            ,
                ["/connections/docker/new-repository"] = new HandlerFactory<CreateDockerRepositoryPage>()
            ,
                ["/connections/docker/repository"] = new HandlerFactory<WebApplication.Pages.Connections.Docker.DockerRepositoryInfoPage>()
            ,
                ["/connections/git/clone/status"] = new HandlerFactory<CloneGitRepositoryStatusPage>()
            ,
                ["/connections/git/new-generic-repository"] = new HandlerFactory<CreateGenericGitRepositoryPage>()
            ,
                ["/connections/git/new-repository"] = new HandlerFactory<CreateGitRepositoryPage>()
            ,
                ["/connections/git/delete-repository"] = new HandlerFactory<WebApplication.Pages.Connections.Git.DeleteGitRepositoryPage>()
            ,
                ["/connections/git/edit-credentials"] = new HandlerFactory<EditGitCredentialsPage>()
            ,
                ["/connections/git/repository"] = new HandlerFactory<GitRepositoryDetailsPage>()
            ,
                ["/connections/git/select-connection"] = new HandlerFactory<SelectGitConnectionPage>()
            ,
                ["/connections/issues/edit-credentials"] = new HandlerFactory<WebApplication.Pages.Connections.IssueTracker.NewIssueTrackerConnectionPage.EditIssueTrackerCredentialsPage>()
            ,
                ["/connections/issues/edit-project"] = new HandlerFactory<EditIssueTrackerProjectPage>()
            ,
                ["/connections/issues/configure-mapping"] = new HandlerFactory<NewIssueTrackerConnectionPage.ConfigureReleaseMappingPage>()
            ,
                ["/connections/issues/new-project"] = new HandlerFactory<NewIssueTrackerConnectionPage.CreateIssueTrackerProjectPage>(),
                ["/connections/issues/query-milestones"] = new HandlerFactory<NewIssueTrackerConnectionPage.QueryMilestonesStatusPage>(),
                ["/connections/issues/select-field"] = new HandlerFactory<NewIssueTrackerConnectionPage.SelectVersionFieldPage>(),
                ["/connections/issues/select-connection"] = new HandlerFactory<WebApplication.Pages.Connections.IssueTracker.NewIssueTrackerConnectionPage>()
            ,
                ["/connections/issues/sync"] = new HandlerFactory<WebApplication.Pages.Connections.IssueTracker.PullIssuesPage>()
            ,
                ["/administration/issue-sources/test"] = new HandlerFactory<TroubleshootIssueTrackerPage>()
            ,
                ["/connections/select"] = new HandlerFactory<SelectConnectionTypePage>()
            ,
                ["/secure-credentials/create-private-key"] = new HandlerFactory<CreatePrivateKeyPage>()
            ,
                ["/secure-credentials/edit"] = new HandlerFactory<EditSecureCredentialsPage>()
            ,
                ["/secure-credentials"] = new HandlerFactory<ListSecureCredentialsPage>()
            ,
                ["/secure-credentials/select-account-type"] = new HandlerFactory<SelectServiceAccountTypePage>()
            ,
                ["/secure-credentials/select-type"] = new HandlerFactory<SelectSecureCredentialsTypePage>()
            ,
                ["/secure-credentials/verify"] = new HandlerFactory<VerifySecureCredentialsPage>()
            ,
                ["/change-scripts/script"] = new HandlerFactory<WebApplication.Pages.Applications.ChangeScripts.ChangeScriptPage>()
            ,
                ["/change-scripts"] = new HandlerFactory<ChangeScriptsOverviewPage>()
            ,
                ["/change-scripts/edit"] = new HandlerFactory<CreateOrUpdateChangeScriptPage>()
            ,
                ["/change-scripts/download-deployment-tool"] = new HandlerFactory<DownloadChangeScriptPackagePage>()
            ,
                ["/change-scripts/execute"] = new HandlerFactory<WebApplication.Pages.Applications.ChangeScripts.ExecuteChangeScriptPage>()
            ,
                ["/databases"] = new HandlerFactory<WebApplication.Pages.Databases.DatabasesOverviewPage>()
            ,
                ["/databases/delete-provider"] = new HandlerFactory<WebApplication.Pages.Applications.Databases.DeleteDatabaseProviderPage>()
            ,
                ["/databases/edit-provider"] = new HandlerFactory<WebApplication.Pages.Databases.EditDatabaseProviderPage>()
            ,
                ["/docker-tags"] = new HandlerFactory<ViewDockerTagsPage>()
            ,
                ["/error"] = new HandlerFactory<ErrorPage>()
            ,
                ["/errors/user-not-found"] = new HandlerFactory<UserNotFoundErrorPage>()
            ,
                ["/errors/directory"] = new HandlerFactory<UserDirectoryErrorPage>()
            ,
                ["/event/listeners"] = new HandlerFactory<AllEventListenersPage>()
            ,
                ["/event/listeners/edit"] = new HandlerFactory<CreateOrEditEventListenerPage>()
            ,
                ["/event/listeners/new"] = new HandlerFactory<SelectNewEventListenerPage>()
            ,
                ["/executions/edit-status"] = new HandlerFactory<WebApplication.Pages.Applications.Executions.EditExecutionStatusPage>()
            ,
                ["/executions/execution-details"] = new HandlerFactory<ExecutionDetailsPage>()
            ,
                ["/executions/execution-in-progress"] = new HandlerFactory<ExecutionInProgressPage>()
            ,
                ["/executions"] = new HandlerFactory<WebApplication.Pages.Administration.Executions.ListExecutionsPage>()
            ,
                ["/executions/test-history"] = new HandlerFactory<WebApplication.Pages.Applications.Executions.TestHistoryPage>()
            ,
                ["/executions/test-results"] = new HandlerFactory<WebApplication.Pages.Applications.Executions.TestResultsPage>()
            ,
                ["/executions/view-test-log"] = new HandlerFactory<WebApplication.Pages.Applications.Executions.ViewTestLogPage>()
            ,
                ["/git/branch"] = new HandlerFactory<BranchDetailsPage>()
            ,
                ["/git/commits"] = new HandlerFactory<BrowseCommitsPage>()
            ,
                ["/git/browse"] = new HandlerFactory<BrowseFilesPage>()
            ,
                ["/git/commit"] = new HandlerFactory<CommitDetailsPage>()
            ,
                ["/git/item/compare"] = new HandlerFactory<CompareItemVersionsPage>()
            ,
                ["/git/repository"] = new HandlerFactory<ListBranchesPage>()
            ,
                ["/git/item"] = new HandlerFactory<ViewFilePage>()
            ,
                ["/administration/ibs/edit"] = new HandlerFactory<CreateOrEditImageBasedServicePage>()
            ,
                ["/administration/ibs/delete"] = new HandlerFactory<DeleteImageBasedServicePage>()
            ,
                ["/administration/ibs"] = new HandlerFactory<ManageImageBasedServicesPage>()
            ,
                ["/administration/environments/edit"] = new HandlerFactory<CreateOrEditEnvironmentPage>()
            ,
                ["/administration/environments/delete-environment"] = new HandlerFactory<DeleteEnvironmentPage>()
            ,
                ["/administration/environments/environment"] = new HandlerFactory<WebApplication.Pages.Infrastructure.Environments.EnvironmentPage>()
            ,
                ["/administration/environments"] = new HandlerFactory<ListEnvironmentsPage>()
            ,
                ["/administration/environments/resequence"] = new HandlerFactory<ResequenceEnvironmentsPage>()
            ,
                ["/administration/infrastructure/export"] = new HandlerFactory<WebApplication.Pages.Administration.Infrastructure.ExportInfrastructurePage>()
            ,
                ["/administration/infrastructure/import"] = new HandlerFactory<WebApplication.Pages.Administration.Infrastructure.ImportInfrastructurePage>()
            ,
                ["/administration/infrastructure/sync-settings"] = new HandlerFactory<WebApplication.Pages.Administration.Infrastructure.InfrastructureSyncSettingsPage>()
            ,
                ["/administration/server-roles/delete"] = new HandlerFactory<WebApplication.Pages.Administration.ServerRoles.DeleteServerRolePage>()
            ,
                ["/administration/server-roles/edit"] = new HandlerFactory<WebApplication.Pages.Administration.ServerRoles.EditServerRolePage>()
            ,
                ["/administration/server-roles"] = new HandlerFactory<WebApplication.Pages.Administration.ServerRoles.ListServerRolesPage>()
            ,
                ["/administration/server-roles/details"] = new HandlerFactory<WebApplication.Pages.Administration.ServerRoles.ServerRoleDetailsPage>()
            ,
                ["/administration/environments/servers/assign-roles"] = new HandlerFactory<AssignServerRolesPage>()
            ,
                ["/administration/environments/servers/delete"] = new HandlerFactory<WebApplication.Pages.Infrastructure.Servers.DeleteServerPage>()
            ,
                ["/servers/delete"] = new HandlerFactory<WebApplication.Pages.Infrastructure.Servers.Editing.DeleteServerPage>()
            ,
                ["/servers/edit/privobex-pull"] = new HandlerFactory<EditPrivobexPullAgentPage>()
            ,
                ["/servers/edit/privobex-push"] = new HandlerFactory<EditPrivobexPushAgentPage>()
            ,
                ["/servers/edit/local"] = new HandlerFactory<EditLocalAgentPage>()
            ,
                ["/servers/edit/powershell"] = new HandlerFactory<EditPowerShellAgentPage>()
            ,
                ["/servers/edit/ssh"] = new HandlerFactory<EditSshAgentPage>()
            ,
                ["/servers/select-agent"] = new HandlerFactory<WebApplication.Pages.Infrastructure.Servers.Editing.SelectAgentTypePage>()
            ,
                ["/administration/environments/environment-servers"] = new HandlerFactory<EnvironmentServersPage>()
            ,
                ["/administration/environments/servers/install-docker"] = new HandlerFactory<InstallDockerPage>()
            ,
                ["/administration/environments/servers/install-docker-windows"] = new HandlerFactory<InstallDockerPage.InstallDockerForWindowsPage>()
            ,
                ["/administration/environments/servers/install-docker-wsl"] = new HandlerFactory<InstallDockerPage.InstallDockerOnWslPage>()
            ,
                ["/administration/environments/servers"] = new HandlerFactory<ListServersPage>()
            ,
                ["/administration/environments/servers/bulk-edit"] = new HandlerFactory<ListServersPage.BulkEditServerPage>()
            ,
                ["/administration/environments/servers/bulk-delete"] = new HandlerFactory<ListServersPage.BulkDeleteServerPage>()
            ,
                ["/administration/environments/servers/server"] = new HandlerFactory<ServerDetailsPage>()
            ,
                ["/administration/environments/servers/docker-host"] = new HandlerFactory<ViewDockerHostPage>()
            ,
                ["/issues/edit"] = new HandlerFactory<CreateOrEditIssuePage>()
            ,
                ["/issues"] = new HandlerFactory<ListIssuesPage>()
            ,
                ["/issues/view"] = new HandlerFactory<ViewIssuePage>()
            ,
                ["/log-in"] = new HandlerFactory<LogInPage>()
            ,
                ["/notifications"] = new HandlerFactory<NotificationsOverviewPage>()
            ,
                ["/notifications/view"] = new HandlerFactory<ViewNotificationPage>()
            ,
                ["/osve/auto-complete"] = new HandlerFactory<WebApplication.Pages.OtterScriptEditor.VisualPlanEditor2Page.AutoCompleteHandler>()
            ,
                ["/osve/find-statements"] = new HandlerFactory<WebApplication.Pages.OtterScriptEditor.VisualPlanEditor2Page.FindStatementsHandler>()
            ,
                ["/osve/load-script"] = new HandlerFactory<WebApplication.Pages.OtterScriptEditor.VisualPlanEditor2Page.LoadScriptHandler>()
            ,
                ["/osve/save-script"] = new HandlerFactory<WebApplication.Pages.OtterScriptEditor.VisualPlanEditor2Page.SaveScriptHandler>()
            ,
                ["/osve/get-statement-editor"] = new HandlerFactory<WebApplication.Pages.OtterScriptEditor.VisualPlanEditor2Page.StatementEditorHandler>()
            ,
                ["/osve/rebuild-statement"] = new HandlerFactory<WebApplication.Pages.OtterScriptEditor.VisualPlanEditor2Page.ValidateStatementHandler>()
            ,
                ["/osve"] = new HandlerFactory<VisualPlanEditor2Page>()
            ,
                ["/pipelines/edit-release-prompt-date"] = new HandlerFactory<AddPromptDatePage>()
            ,
                ["/pipelines/create/copy"] = new HandlerFactory<CopyPipelinePage>()
            ,
                ["/pipelines/create"] = new HandlerFactory<CreatePipelinePage>()
            ,
                ["/pipelines/delete"] = new HandlerFactory<DeletePipelinePage>()
            ,
                ["/pipelines/delete-stage"] = new HandlerFactory<DeleteStagePage>()
            ,
                ["/pipelines/deployment-window"] = new HandlerFactory<EditDeploymentWindowPage>()
            ,
                ["/pipelines/edit-details"] = new HandlerFactory<EditPipelineDetailsPage>()
            ,
                ["/pipelines/event-listener/new"] = new HandlerFactory<WebApplication.Pages.Pipelines.EditPipelineEventListenerPage.CreateNew>()
            ,
                ["/pipelines/event-listener/edit"] = new HandlerFactory<WebApplication.Pages.Pipelines.EditPipelineEventListenerPage>()
            ,
                ["/pipelines/edit-stage-execution-mode"] = new HandlerFactory<EditPipelineStageExecutionModePage>()
            ,
                ["/pipelines/edit/template-variable"] = new HandlerFactory<WebApplication.Pages.Pipelines.EditPipelineTemplateVariablePage>()
            ,
                ["/pipelines/edit/variable/constant"] = new HandlerFactory<WebApplication.Pages.Pipelines.EditPipelineTemplateVariablePage.ConstantPage>()
            ,
                ["/pipelines/edit/variable/prompt"] = new HandlerFactory<WebApplication.Pages.Pipelines.EditPipelineTemplateVariablePage.PromptPage>()
            ,
                ["/pipelines/edit/variable/prompt/source"] = new HandlerFactory<WebApplication.Pages.Pipelines.EditPipelineTemplateVariablePage.PromptSourcePage>()
            ,
                ["/pipelines/stage-event"] = new HandlerFactory<EditPrePostDeploymentEventPage>()
            ,
                ["/pipelines/edit-release-date-prompts"] = new HandlerFactory<WebApplication.Pages.Pipelines.EditReleaseDatePrompts>()
            ,
                ["/pipelines/edit-stage"] = new HandlerFactory<EditStagePage>()
            ,
                ["/pipelines/add-target"] = new HandlerFactory<EditTargetPage>()
            ,
                ["/pipelines/edit-automated-checks/issues"] = new HandlerFactory<WebApplication.Pages.Pipelines.Gates.EditAutomatedChecksIssuesPage>()
            ,
                ["/pipelines/edit-automated-checks/packages"] = new HandlerFactory<WebApplication.Pages.Pipelines.Gates.EditAutomatedChecksPackagesPage>()
            ,
                ["/pipelines/edit-automated-checks/tests"] = new HandlerFactory<WebApplication.Pages.Pipelines.Gates.EditAutomatedChecksTestsPage>()
            ,
                ["/pipelines/edit-automated-checks/variables"] = new HandlerFactory<WebApplication.Pages.Pipelines.Gates.EditAutomatedChecksVariablesPage>()
            ,
                ["/pipelines/edit-automated-checks/manual-approval"] = new HandlerFactory<EditManualApprovalPage>()
            ,
                ["/pipelines/edit-automated-checks/requirement"] = new HandlerFactory<EditPromotionRequirementPage>()
            ,
                ["/pipelines/select-automated-check"] = new HandlerFactory<SelectStageRequirementPage>()
            ,
                ["/pipelines/pipeline/variables/list"] = new HandlerFactory<ListAllPipelineVariablesPage>()
            ,
                ["/pipelines"] = new HandlerFactory<ListPipelinesPage>()
            ,
                ["/pipelines/edit-json"] = new HandlerFactory<PipelineJsonPage>()
            ,
                ["/pipelines/pipeline"] = new HandlerFactory<PipelineOverviewPage>()
            ,
                ["/pipelines/rename"] = new HandlerFactory<RenamePipelinePage>()
            ,
                ["/pipelines/save"] = new HandlerFactory<SavePipelinePage>()
            ,
                ["/proget/edit-connection"] = new HandlerFactory<WebApplication.Pages.ProGet.EditProGetConnectionPage>()
            ,
                ["/proget/delete-connection"] = new HandlerFactory<WebApplication.Pages.ProGet.EditProGetConnectionPage.DeleteProGetConnectionPage>()
            ,
                ["/proget/info"] = new HandlerFactory<ProGetInfoPage>()
            ,
                ["/proget"] = new HandlerFactory<ProGetConnectionsOverviewPage>()
            ,
                ["/rafts/items/compare"] = new HandlerFactory<CompareRaftItemVersionsPage>()
            ,
                ["/administration/rafts/delete"] = new HandlerFactory<WebApplication.Pages.Rafts.DeleteRaftPage>()
            ,
                ["/rafts/items/edit"] = new HandlerFactory<WebApplication.Pages.Rafts.EditRaftItemPage>()
            ,
                ["/administration/rafts/edit"] = new HandlerFactory<EditRaftPage>()
            ,
                ["/rafts/import"] = new HandlerFactory<ImportRaftPage>()
            ,
                ["/rafts/items"] = new HandlerFactory<ListRaftItemsPage>()
            ,
                ["/rafts/item/versions"] = new HandlerFactory<ListRaftItemVersionsPage>()
            ,
                ["/rafts"] = new HandlerFactory<ListRaftsPage>()
            ,
                ["/handlers/download-raft"] = new HandlerFactory<ListRaftsPage.DownloadRaftHandler>()
            ,
                ["/administration/rafts/new"] = new HandlerFactory<SelectRaftTypePage>()
            ,
                ["/rafts/items/view"] = new HandlerFactory<ViewRaftItemPage>()
            ,
                ["/reference/api"] = new HandlerFactory<ApiReferencePage>()
            ,
                ["/reference/functions"] = new HandlerFactory<FunctionsListingPage>()
            ,
                ["/reference/operations"] = new HandlerFactory<OperationsListingPage>()
            ,
                ["/releases/cancel-release"] = new HandlerFactory<CancelReleasePage>()
            ,
                ["/releases/create"] = new HandlerFactory<CreateReleasePage>()
            ,
                ["/releases/delete-note"] = new HandlerFactory<DeleteReleaseNotePage>()
            ,
                ["/releases/edit-note"] = new HandlerFactory<EditReleaseNotePage>()
            ,
                ["/releases/edit"] = new HandlerFactory<EditReleasePage>()
            ,
                ["/releases/edit-target-date"] = new HandlerFactory<EditReleaseTargetDatePage>()
            ,
                ["/releases"] = new HandlerFactory<WebApplication.Pages.Applications.Releases.ListReleasesPage>()
            ,
                ["/releases/purge"] = new HandlerFactory<WebApplication.Pages.Releases.PurgeReleasePage>()
            ,
                ["/releases/release"] = new HandlerFactory<ReleaseOverviewPage>()
            ,
                ["/releases/resequence"] = new HandlerFactory<WebApplication.Pages.Applications.Releases.ResequenceReleasesPage>()
            ,
                ["/releases/restore-release"] = new HandlerFactory<RestoreReleasePage>()
            ,
                ["/releases/set-configuration-file-version"] = new HandlerFactory<SetReleaseConfigurationFileVersion>()
            ,
                ["/variables/edit-release-variable"] = new HandlerFactory<WebApplication.Pages.Releases.Variables.CreateOrEditReleaseVariablePage>()
            ,
                ["/variables/edit-release-json"] = new HandlerFactory<WebApplication.Pages.Releases.Variables.EditJsonReleaseVariablesPage>()
            ,
                ["/release/variables/template"] = new HandlerFactory<WebApplication.Pages.Releases.Variables.EditReleaseVariablesFromTemplatePage>()
            ,
                ["/repository-monitors/create/git"] = new HandlerFactory<CreateGitRepositoryMonitorPage>()
            ,
                ["/administration/resource-monitors/delete"] = new HandlerFactory<WebApplication.Pages.ResourceMonitors.DeleteResourceMonitorPage>()
            ,
                ["/repository-monitors/edit"] = new HandlerFactory<EditResourceMonitorPage>()
            ,
                ["/repository-monitors/edit-scheduled-job"] = new HandlerFactory<EditScheduledJobPage>()
            ,
                ["/resource-monitors"] = new HandlerFactory<ListResourceMonitorsPage>()
            ,
                ["/resource-monitors/states"] = new HandlerFactory<ListResourceMonitorStatesPage>()
            ,
                ["/resource-monitor/create/type"] = new HandlerFactory<SelectResourceMonitorTypePage>()
            ,
                ["/resource-monitor/create/type2"] = new HandlerFactory<WebApplication.Pages.ResourceMonitors.SelectResourceMonitorTypePage.SelectAppAndResourcePage>()
            ,
                ["/saml-login"] = new HandlerFactory<SamlLoginPage>()
            ,
                ["/scripts/add"] = new HandlerFactory<AddScriptPage>()
            ,
                ["/scripts/commit"] = new HandlerFactory<CommitScriptPage>()
            ,
                ["/scripts/edit-as-otterscript"] = new HandlerFactory<ConvertScriptTemplatePage>()
            ,
                ["/scripts/create"] = new HandlerFactory<CreateScriptPage>()
            ,
                ["/scripts/delete"] = new HandlerFactory<DeleteScriptPage>()
            ,
                ["/scripts/edit"] = new HandlerFactory<EditScriptPage2>()
            ,
                ["/scripts/edit-template"] = new HandlerFactory<EditScriptTemplatePage>()
            ,
                ["/dockerfiles"] = new HandlerFactory<ListDockerfilesPage>()
            ,
                ["/scripts/all"] = new HandlerFactory<ListScriptsPage>()
            ,
                ["/scripts/rename"] = new HandlerFactory<RenameScriptPage>()
            ,
                ["/scripts/edit-script"] = new HandlerFactory<ScriptEditorHandler>()
            ,
                ["/scripts/select-template"] = new HandlerFactory<SelectScriptTemplatePage>()
            ,
                ["/scripts/upload-scripts"] = new HandlerFactory<UploadScriptsPage>()
            ,
                ["/secure-resources/edit"] = new HandlerFactory<EditSecureResourcePage>()
            ,
                ["/secure-resources"] = new HandlerFactory<ListSecureResourcesPage>()
            ,
                ["/secure-resources/select-type"] = new HandlerFactory<SelectSecureResourceTypePage>()
            ,
                ["/users/open-approvals"] = new HandlerFactory<OpenApprovalsPage>()
            ,
                ["/users/open-tasks"] = new HandlerFactory<OpenTasksPage>()
            ,
                ["/users/preferences"] = new HandlerFactory<UserPreferencesPage>()
            ,
                ["/variables/edit"] = new HandlerFactory<WebApplication.Pages.Variables.CreateOrEditVariablePage>()
            ,
                ["/variables/edit-json"] = new HandlerFactory<WebApplication.Pages.Variables.EditJsonVariablesPage>()
            ,
                ["/administration/variables"] = new HandlerFactory<WebApplication.Pages.Administration.Variables.SystemVariablesOverviewPage>()
            ,
                ["/executions/logs"] = new HandlerFactory<ExecutionLogHandler>()
            ,
                ["/health"] = new HandlerFactory<HealthHandler>()
            ,
                ["/artifacts/download"] = new HandlerFactory<ArtifactDownloadHandler>()
            ,
                ["/_h/artifact-file-tree"] = new HandlerFactory<ArtifactFileTreeHandler>()
            ,
                ["/debug/integrated-auth"] = new HandlerFactory<IntegratedAuthHandler>()
            ,
                ["/change-scripts/export"] = new HandlerFactory<ExportChangeScriptsHandler>()
            ,
                ["/_h/file-browser"] = new HandlerFactory<FileBrowserHandler>()
            ,
                ["/_h/file-browser/servers"] = new HandlerFactory<FileBrowserHandler.ServerListHandler>()
            ,
                ["/handlers/fine-uploader"] = new HandlerFactory<FineUploadHandler>()
            ,
                ["/robots.txt"] = new HandlerFactory<RobotsHandler>()
            ,
                ["/saml-acs-callback-debug"] = new HandlerFactory<SamlAcsCallbackDebugHandler>()
            ,
                ["/saml-acs-callback"] = new HandlerFactory<SamlAcsCallbackHandler>()
            ,
                ["/handlers/script-icon"] = new HandlerFactory<ScriptIconHandler>()
#region Redirects
                            ,["/administration/error-log"] = new AlternateHandlerFactory("/administration/logs", RedirectType.Permanent, true)
                            ,["/variables/edit-package-json"] = new HandlerFactory<WebApplication.Pages.Builds.Variables.EditJsonBuildVariablesPage>()
                            ,["/administration/environments/rename-environment"] = new HandlerFactory<CreateOrEditEnvironmentPage>()
                            ,["/administration/environments/environmentservers"] = new AlternateHandlerFactory("/administration/environments/environment-servers", RedirectType.Permanent, true)
                            ,["/api/rafts/download"] = new HandlerFactory<ListRaftsPage.DownloadRaftHandler>()
                            ,["/reference/functions.zip"] = new HandlerFactory<FunctionsListingPage>()
                            ,["/reference/operations.zip"] = new HandlerFactory<OperationsListingPage>()
#endregion
                };
        }

        /// <summary>
        /// Returns a new array on every call, holding exactly seven CanonicalRegexHandlerFactory
        /// entries. Unlike the dictionary above, none of these entries has a path string in this
        /// file. Each entry is identified only by its handler type argument, so whatever URLs a
        /// factory covers are set outside this class. The array keeps the order in which the
        /// entries are written. This file does not rely on that order, so any effect of reordering
        /// depends on how PageFreeHandler2 uses the array.
        /// </summary>
        protected override HandlerFactory[] GetConditionalUrls()
        {
            // Each element is a closed generic over one handler type, and no type repeats, so
            // every listed handler gets exactly one factory. To route a new handler this way, add
            // another element of the same form here. An entry in GetSimpleHandlers alone would
            // only match its single exact path.
            return new HandlerFactory[]
            {
                new CanonicalRegexHandlerFactory<BuildReportHandler>(),
                new CanonicalRegexHandlerFactory<ApplicationManagementApiHandler>(),
                new CanonicalRegexHandlerFactory<CIBadgeApiHandler>(),
                new CanonicalRegexHandlerFactory<InfrastructureApiHandler>(),
                new CanonicalRegexHandlerFactory<JsonApiHandler>(),
                new CanonicalRegexHandlerFactory<ReleaseApiHandler>(),
                new CanonicalRegexHandlerFactory<VariablesApiHandler>()
            };
        }
    }
}
