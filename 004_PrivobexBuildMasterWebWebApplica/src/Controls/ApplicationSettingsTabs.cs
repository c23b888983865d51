/*
 * Builds the tab strip shown across an application's settings pages. The constructor loads the
 * application's configuration, creates one linked tab per settings page, marks the tab the caller
 * asked for as selected and hides tabs that don't apply. WriteHtml then renders the strip with
 * writer formatting switched off.
 */
using System;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ApplicationSettingsTabs : SimplePageControl
    {
        /// <summary>
        /// NameAndVariables, LegacyTemplateVariables, DatabaseConnections and AutomaticBuilds have
        /// no matching tab below, so passing one of them renders the strip with no tab selected.
        /// </summary>
        public enum SelectedTab
        {
            NameAndVariables,
            Basic,
            Variables,
            LegacyTemplateVariables,
            Deployables,
            DatabaseConnections,
            AutomaticBuilds,
            Credentials,
            Resources,
            Permissions,
            Advanced,

            [Obsolete]
            SetUp
        }

        private SelectedTab selectedTab;
        private int applicationId;
        private ApplicationConfiguration config;

        public ApplicationSettingsTabs(SelectedTab selectedTab, ApplicationId applicationId)
        {
            this.selectedTab = selectedTab;
            // Only the numeric id is kept, and every tab URL below is built from it.
            this.applicationId = applicationId.Id;
            // When TryCreate returns null, this falls back to an empty configuration, so the setup
            // tab's visibility check still has an object to read.
            this.config = ApplicationConfiguration.TryCreate(ApplicationCache.GetApplication(applicationId)) ?? new ApplicationConfiguration();

#pragma warning disable CS0618 // Type or member is obsolete
            // The obsolete-member warning is suppressed around this call because SelectedTab.SetUp
            // is marked obsolete but is still compared here. The setup tab is visible only when
            // the configuration names a quick-settings template. The Deployables tab is visible
            // only when the legacy deployables setting is on. Hidden tabs are still created.
            this.Controls.Add(
                new SolidTabs(
                    new Tab(new A(ApplicationSetupPage.BuildUrl(this.applicationId), "Application Setup"), this.selectedTab == SelectedTab.SetUp) { Visible = !string.IsNullOrEmpty(config?.QuickSettingsTemplateName) },
                    new Tab(new A(Pages.Applications.ApplicationAllSettingsPage.BuildUrl(this.applicationId), "Basic Settings"), this.selectedTab == SelectedTab.Basic),
                    new Tab(new A(ApplicationVariablesPage.BuildUrl(this.applicationId), "Variables"), this.selectedTab == SelectedTab.Variables),
                    new Tab(new A(DeployablesOverviewPage.BuildUrl(this.applicationId), "Deployables"), this.selectedTab == SelectedTab.Deployables) { Visible = BuildMasterConfig.Legacy.Deployables },
                    new Tab(new A(ListSecureCredentialsPage.BuildUrl(this.applicationId), "Credentials"), this.selectedTab == SelectedTab.Credentials),
                    new Tab(new A(Pages.SecureResources.ListSecureResourcesPage.BuildUrl(this.applicationId), "Resources"), this.selectedTab == SelectedTab.Resources),
                    new Tab(new A(ApplicationTasksPage.BuildUrl(this.applicationId), "Permissions"), this.selectedTab == SelectedTab.Permissions),
                    new Tab(new A(Pages.Applications.AdvancedApplicationSettingsPage.BuildUrl(this.applicationId), "Advanced"), this.selectedTab == SelectedTab.Advanced)
                )
            );
#pragma warning restore CS0618 // Type or member is obsolete
        }

        /// <summary>
        /// Forces DisableFormatting on while the base class writes the tabs, then puts back the
        /// writer's earlier value so the setting doesn't carry over to markup written after this
        /// control.
        /// </summary>
        protected override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
        {
            bool previous = writer.DisableFormatting;
            writer.DisableFormatting = true;
            base.WriteHtml(writer);
            writer.DisableFormatting = previous;
        }
    }
}
