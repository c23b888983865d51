/*
 * Shows and saves the advanced settings of one application. It loads the application record and
 * its stored configuration, using a default configuration when none can be read. It fills
 * checkboxes, select lists and a text input from those values and lays them out in the main
 * content. On save, the control values are copied back onto the same configuration object. That
 * object is serialized and written together with the build scheme and raft inside a database
 * transaction, then the caches are cleared and the page reloads. Restore and Deactivate each
 * change the application's active state and redirect back here, while other links open related
 * template, artifact, purge and backup pages.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.SetupTemplates;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.SetupTemplates;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [CanonicalUrl("/settings/advanced")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Settings)]
    [PageTitle("Advanced Application Settings")]
    internal sealed class AdvancedApplicationSettingsPage : BuildMasterSimplePage, IApplicationHandler
    {
        /// <summary>
        /// Identifies the application whose settings are read and written; every database call,
        /// cache lookup and URL on this page uses it.
        /// </summary>
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// The Restore and Deactivate handlers use this to redirect back to this same page after
        /// changing the application's state.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId) => BuildUrlBase<AdvancedApplicationSettingsPage>(applicationId);

        protected override void CreateChildControls()
        {
            // Clearing the cache before the lookup keeps the record below from being served from
            // entries cached before an earlier save or state change.
            ApplicationCache.Invalidate();
            var application = ApplicationCache.GetApplication(this.ApplicationId);
            // TryCreate can return null, so the fallback means appConfig always holds an object
            // and the rest of the page reads it without null checks.
            var appConfig = ApplicationConfiguration.TryCreate(application) ?? new ApplicationConfiguration();

            var chkAllowInternalIssues = new AhCheckboxInput { LabelText = "Allow issues to be created in the internal issue tracker", Checked = appConfig.AllowBuildMasterIssues };

            // The blank first item stands for "no template"; inserting at index 1 keeps it first.
            // Only active templates whose data TryCreate can parse are listed. Each is labelled by
            // its title, or by its name when the title is null, and is selected when its name
            // matches the stored template name ignoring case (stored "web" selects "Web").
            var ddlSetupTemplate = new SelectList(new SelectListItem(""));
            ddlSetupTemplate.Items.InsertRange(1, DB.SetupTemplates_GetSetupTemplates()
                .Where(data => (bool)data.Active_Indicator)
                .Select(data => new { data, temp = SetupTemplate.TryCreate(data) })
                .Where(a => a.temp != null)
                .Select(a => new SelectListItem(a.temp.Title ?? a.data.SetupTemplate_Name, a.data.SetupTemplate_Name, a.data.SetupTemplate_Name.Equals(appConfig.QuickSettingsTemplateName, StringComparison.OrdinalIgnoreCase)))
            );

            var btnSave = new PostBackButtonLink { InnerText = "Save Application Settings" };
            // After reactivating, RedirectAndCompleteRequest reloads this page so it is rebuilt
            // with the new active flag.
            var btnRestore = new PostBackButtonLink("Restore Application", () => { DB.Applications_ReactivateApplication(this.ApplicationId); this.Context.Response.RedirectAndCompleteRequest(BuildUrl(this.ApplicationId)); });
            // Shown only while the application is active; Restore sits in a warning box shown only
            // while it is inactive, so just one of the two buttons appears.
            var btnDeactivate = new PostBackButtonLink("Deactivate", () => { DB.Applications_DeactivateApplication(this.ApplicationId); this.Context.Response.RedirectAndCompleteRequest(BuildUrl(this.ApplicationId)); })
            {
                Class = "button orange",
                Visible = (bool)application.Active_Indicator
            };

            // Option values are the scheme names stored on the application record, and the current
            // scheme name preselects its option.
            var ctlBuildScheme = new Select(
                new Option("Sequential per release", "Sequential"),
                new Option("Sequential per application", "Unique"),
                new Option("Date-based", "DateTimeBased")
            )
            {
                SelectedValue = application.BuildNumber_Scheme_Name
            };

            var txtDefaultReleaseTemplateName = new AhTextInput { Placeholder = "Default", Value = appConfig.DefaultReleaseTemplateName };
            // Values come from the enum's ToString, so the Enum.Parse in the save handler turns
            // the submitted value back into the same member.
            var ddlReleaseSettings = new Select(
                new Option("Required (builds must be created in a release)", ReleaseUsageSettings.Required.ToString()),
                new Option("Optional (builds may be created without a release)", ReleaseUsageSettings.Optional.ToString()),
                new Option("Disabled (releases aren't used)", ReleaseUsageSettings.Disabled.ToString())
            )
            {
                SelectedValue = appConfig.ReleaseUsage.ToString()
            };

            var chkDisplayConfigurationFiles = new AhCheckboxInput { LabelText = @"Display ""Configuration"" tab and Configuration Files", Checked = appConfig.DisplayConfigurationFiles };
            var chkDisplayDatabases = new AhCheckboxInput { LabelText = @"Display ""Database"" tab and Change Scripts", Checked = appConfig.DisplayDatabases };
            var chkDisplayIssues = new AhCheckboxInput { LabelText = "Display \"Issues\" under Releases and on other pages", Checked = appConfig.DisplayIssues };
            var chkDisplayPipelines = new AhCheckboxInput { LabelText = "Display \"Pipelines\" tab", Checked = appConfig.DisplayPipelines };
            var chkDisplayScripts = new AhCheckboxInput { LabelText = "Display \"Scripts\" tab", Checked = appConfig.DisplayScripts };
            // The application's current raft is preselected; the Raft field further down is shown
            // only when there is more than one raft to choose from.
            var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Name))) { SelectedValue = application.Raft_Name };

            // Runs on postback and returns without writing anything when page validation fails.
            btnSave.ClickAsync = async () =>
            {
                if (!this.IsValid)
                    return;

                // The edit runs inside a transaction; if it throws, CommitTransaction is never
                // reached.
                using (var db = new DB.Context())
                {
                    db.BeginTransaction();

                    if (appConfig == null)
                        appConfig = new ApplicationConfiguration();

                    // The blank first option trims to an empty string, which NullIf turns into
                    // null so no template is stored.
                    appConfig.QuickSettingsTemplateName = ddlSetupTemplate.SelectedValue?.Trim().NullIf(string.Empty);
                    appConfig.DisplayConfigurationFiles = chkDisplayConfigurationFiles.Checked;
                    appConfig.DisplayDatabases = chkDisplayDatabases.Checked;
                    appConfig.DisplayIssues = chkDisplayIssues.Checked;
                    appConfig.DisplayPipelines = chkDisplayPipelines.Checked;
                    appConfig.DisplayScripts = chkDisplayScripts.Checked;
                    appConfig.AllowBuildMasterIssues = chkAllowInternalIssues.Checked;
                    // An empty box is stored as null rather than an empty name; the "Default"
                    // placeholder suggests what is used in that case.
                    appConfig.DefaultReleaseTemplateName = txtDefaultReleaseTemplateName.Value.NullIf(string.Empty);
                    // Enum.Parse throws for a value that is not a member name; the options offered
                    // are all built from the enum's members.
                    appConfig.ReleaseUsage = (ReleaseUsageSettings)Enum.Parse(typeof(ReleaseUsageSettings), ddlReleaseSettings.SelectedValue);

                    // Name, description and group are passed back unchanged from the loaded
                    // record, so only scheme, configuration XML and raft change; an empty raft
                    // selection becomes null.
                    await db.Applications_EditApplicationAsync(this.ApplicationId,
                        application.Application_Name,
                        application.Application_Description,
                        application.ApplicationGroup_Id,
                        null,
                        ctlBuildScheme.SelectedValue,
                        Persistence.SerializeToPersistedObjectXml(appConfig),
                        ddlRafts.SelectedValue.NullIf(string.Empty)
                    );

                    db.CommitTransaction();
                }

                // Clearing both caches after the commit lets the reload see the saved values, and
                // redirecting to the raw URL turns the postback into a fresh request.
                ApplicationCache.Invalidate();
                WebUserContext.InvalidateCache();
                this.Context.Response.Redirect(this.Context.Request.RawUrl);
            };

            // Artifact hosting shows the system-level mode when the configuration sets no storage
            // mode, otherwise the overriding mode and asset source. Of the two "Imported from"
            // lines, exactly one is visible, chosen by whether a package name is stored.
            this.MainContent.Add(
                new ApplicationNavigationBanner(
                    this.ApplicationId,
                    this.Title
                ),
                new ContentContainer(
                    new ApplicationSettingsTabs(ApplicationSettingsTabs.SelectedTab.Advanced, this.ApplicationId),
                    new InfoBox(InfoBoxType.Warning, new P(@"This application is currently inactive and preserved for historical purposes. It will not appear in any lists or reports throughout BuildMaster."), new ActionButtonContainer(btnRestore)) { Visible = !(bool)application.Active_Indicator },
                    new SlimFormField("Setup Template:", ddlSetupTemplate, new Div(new A(SetupTemplatesOverviewPage.BuildUrl(), "Edit Setup Templates..."))) { HelpText = "Defines and provides quick access to recommended settings ." },
                    new SlimFormField("Builds:", new Div(new Div("Build number scheme:"), ctlBuildScheme)),
                    new SlimFormField("Release:",
                        new Div(new Div("Release usage:"), new Div(ddlReleaseSettings)),
                        new Div(chkAllowInternalIssues),
                        new Div(new Div("Default release template name:"), new Div(txtDefaultReleaseTemplateName))
                    ),
                    new SlimFormField("Navigation/UI:",
                        new Div(chkDisplayIssues),
                        new Div(chkDisplayPipelines),
                        new Div(chkDisplayScripts),
                        new Div(chkDisplayConfigurationFiles),
                        new Div(chkDisplayDatabases),
                        new ModalHyperLink(LegacySettingsPage.BuildUrl(this.ApplicationId), "Edit Build Page Description")
                    ) { HelpText = "Customize which options you wish displayed to users of the application." },
                    new SlimFormField("Artifact hosting:",
                        (appConfig.ArtifactStorageMode == null) ? $"{BuildMasterConfig.Artifacts.Mode} (system-level configuration)" : $"{appConfig.ArtifactStorageMode} (overridden) {appConfig.ArtifactAssetSourceId}", " ", new A(ConfigureApplicationArtifactSettingsPage.BuildUrl(this.ApplicationId), "[change]").ToModalLink()
                    ),
                    new SlimFormField("Raft:", ddlRafts) { Visible = (ddlRafts.Items.Count > 1), HelpText = "Updating an application's raft will not move contents to the new raft; change with caution." },
                    new SlimFormField("Imported from:",
                        new Div($"{appConfig.ImportedPackageName} v{appConfig.ImportedPackageVersion}") { Visible = !string.IsNullOrEmpty(appConfig.ImportedPackageName) },
                        new Div("Not imported from an application template") { Visible = string.IsNullOrEmpty(appConfig.ImportedPackageName) },
                        new Div(new ModalHyperLink(ExportTemplatePage.BuildUrl(this.ApplicationId), "Export as Application Template...")),
                        new Div(new ModalHyperLink(ApplyTemplatePage.BuildUrl(this.ApplicationId), "Apply Template..."))
                    ),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            btnDeactivate,
                            new OpenModalButtonLink(PurgeApplicationPage.BuildUrl(this.ApplicationId, false), "Purge...") { Class = "button red", RedirectToOnClose = BuildMasterOverviewPage.BuildUrl() }
                        ),
                        new OpenModalButtonLink(BackupApplicationsPage.BuildUrl(this.ApplicationId), "Backup...") { Class = "button" },
                        btnSave
                    )
                )
            );
        }
    }
}
