/*
 * Shows an intro modal and then inspects release templates for the chosen scope with a dry run,
 * reports how many can be merged into pipelines, and lets the user queue a migration with force,
 * dry-run and delete options. A nested page picks the scope: all or specific applications, plus
 * global templates. It redirects back with HideInfo set, so the intro is skipped. The two pages
 * share state only through query-string arguments built by their BuildUrl methods. Users lacking
 * the system-wide configure privilege are sent to the picker when no applications are given, and
 * otherwise are validated per requested scope.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Data;
using Privobex.Serialization;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using SH = Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [ModalPage]
    [CanonicalUrl("/release-templates/migrate")]
    [PageTitle("Migrate Release Templates")]
    internal sealed class MigrateReleaseTemplatesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// When true, global release templates are included alongside the application-scoped ones.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool Global { get; set; }
        /// <summary>
        /// Null or empty means all applications; null is turned into an empty array before the
        /// inspection.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int[] ApplicationIds { get; set; }
        /// <summary>
        /// While false, the page renders only the intro; its "Use Migration Tool" button reloads
        /// the page with this set to true and the other arguments kept.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool HideInfo { get; set; }

        /// <summary>
        /// Carries no arguments, so callers always land on the intro first.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<MigrateReleaseTemplatesPage>();
        /// <summary>
        /// Used by the intro button and by the target picker to return here with the full scope and
        /// the intro suppressed.
        /// </summary>
        private static string BuildUrl(bool global, int[] applicationIds, bool hideInfo) => HttpArgumentProvider.BuildUrl<MigrateReleaseTemplatesPage>(Arg(nameof(Global), global), Arg(nameof(ApplicationIds), applicationIds), Arg(nameof(HideInfo), hideInfo));
        protected override void CreateChildControls()
        {
            if (!this.HideInfo)
            {
                // Clears the page title while the intro box shows its own H2 heading.
                this.Title = null;
                AhControls.Add(this.MainContent,
                    InfoBox.Info(
                        new SH.H2("Migrating from Release Templates to Pipelines"),
                        new SH.P("This migration is relatively low risk, and will move variable prompts you defined in release template to the pipelines, and then delete the release templates."),
                        new SH.P("To mitigate unexpected behavior, we recommend:"),
                        new SH.Ol(
                            new SH.Li("migrate only a portion of templates by changing the target"),
                            new SH.Li("do a \"dry run\" and inspect the logs"),
                            new SH.Li("export your raft (Admin > Raft Repositories) first"),
                            new SH.Li("test a handful of Create Build / Deploy Build pages that have important prompts to ensure work as expected")
                        )
                    ),
                    new ActionButtonContainer(
                        new ButtonLink(BuildUrl(this.Global, this.ApplicationIds, true), "Use Migration Tool »"),
                        new CloseModalButtonLink()
                    )
                );
                // Stops here so no inspection runs until the user moves past the intro.
                return;
            }

            // The check passes no application or other scope, so it asks whether the user holds
            // the privilege system-wide; only users without it get the narrower checks below.
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster, null, null, null, null))
            {
                if (this.ApplicationIds == null || this.ApplicationIds.Length == 0)
                {
                    // Without system-wide rights the "all applications" scope isn't offered, so
                    // the user must pick specific applications, and global templates start
                    // unchecked.
                    this.Context.Response.Redirect(SelectReleaseTemplateMigrationTargetsPage.BuildUrl(false));
                    return;
                }
                else
                {
                    // Global templates are validated once with no application, then each requested
                    // application id is validated on its own.
                    if (this.Global)
                        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Admin_ConfigureBuildMaster, null, null, null, null);
                    foreach (var x in this.ApplicationIds)
                        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Admin_ConfigureBuildMaster, null, x, null, null);
                }
            }

            if (this.ApplicationIds == null)
                this.ApplicationIds = Array.Empty<int>();

            ReleaseTemplateMigrationResult info;

            try
            {
                // Always a dry run here, so nothing is changed; the result only supplies counts
                // and the warning flag used to build the form.
                info = ReleaseTemplate.Migrate(this.ApplicationIds, this.Global, dryRun: true, deleteTemplates: true, false, null);
            }
            catch (Exception ex)
            {
                // An inspection failure shows the exception message and renders no form.
                this.MainContent.Add(new InfoBox(InfoBoxType.Error, new SH.P("An error occurred when inspecting the existing release templates:"), new SH.P(ex.Message)));
                return;
            }

            // For example, ids {3, 7} with Global true give "Applications: <name3>, <name7> and
            // global release templates". Ids matching no active application contribute no name.
            var targets = string.Empty;

            if (this.ApplicationIds.Length == 0)
                targets += "All applications";
            else
                targets += "Applications: " + string.Join(", ", ApplicationCache.GetApplications(returnInactive: false).Where(a => this.ApplicationIds.Contains(a.Application_Id)).Select(a => a.Application_Name));

            if (this.Global)
                targets += " and global release templates";

            // The force option appears only when the inspection found possible conflicts.
            var chkForce = new AhCheckboxInput("Migrate all templates (even with potential conflicts)")
            {
                Visible = info.HasWarnings
            };

            // With warnings, dry run starts checked, so the first run only logs unless the user
            // unchecks it.
            var chkDryRun = new AhCheckboxInput("Dry run (do not make changes, only log)")
            {
                Checked = info.HasWarnings
            };

            var chkDeleteTemplates = new AhCheckboxInput("Delete Release Templates after merge (recommended)")
            {
                Checked = true
            };

            // Nothing to migrate: the onboarding flag is set and only a close button is shown.
            if (info.TotalTemplates == 0)
            {
                BuildMasterConfig.Onboarding.RelTemplatesAcknowledged = true;
                AhControls.Add(this.MainContent,
                    InfoBox.Success(new SH.H2("No Migration is Required"), new SH.P("It looks like all of your release templates have already been migrated.")),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                return;
            }

            // The unmergeable count is Total minus Migrated, e.g. 10 total with 7 mergeable
            // reports 3 with possible conflicts.
            if (info.HasWarnings)
                this.MainContent.Add(new InfoBox(InfoBoxType.Warning, $"{info.MigratedTemplates} Release Templates can be merged into {info.TargetedPipelines} Pipelines, but {info.TotalTemplates - info.MigratedTemplates} Release Templates may have conflicting variables after merging. Run the migration with \"dry run\" for more details."));
            else
                this.MainContent.Add(new InfoBox(InfoBoxType.Success, $"{info.MigratedTemplates} Release Templates will be merged into {info.TargetedPipelines} Pipelines."));

            AhControls.Add(
                this.MainContent,
                new SlimFormField(
                    "Target:",
                    targets + " ",
                    new SH.A(SelectReleaseTemplateMigrationTargetsPage.BuildUrl(this.Global, this.ApplicationIds), "[change]")
                ),
                new SlimFormField(
                    "Options:",
                    new SH.Div(chkForce),
                    new SH.Div(chkDryRun),
                    new Hideable(new SH.Div(chkDeleteTemplates)).Add(Hideable.HideIfChecked(chkDryRun))
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Run Migration",
                        async () =>
                        {
                            // Running the migration also marks the onboarding step acknowledged,
                            // as does finding nothing to migrate.
                            BuildMasterConfig.Onboarding.RelTemplatesAcknowledged = true;

                            // The chosen scope and checkbox states are captured in this object and
                            // stored as persisted XML. The migration itself runs as a separate
                            // execution, not within this postback.
                            var execution = new ReleaseTempleMigrationExecution
                            {
                                ApplicationIds = this.ApplicationIds,
                                IncludeGlobal = this.Global,
                                ForceMigrate = chkForce.Checked,
                                DryRun = chkDryRun.Checked,
                                DeleteTemplate = chkDeleteTemplates.Checked
                            };

                            // Creates a manual execution record named "Migrate Release Templates"
                            // and returns its id; the service's high-availability mode is passed
                            // through.
                            var executionId = await DB.Executions_CreateManualExecutionAsync(
                                "Migrate Release Templates",
                                Persistence.SerializeToPersistedObjectXml(execution),
                                BuildMasterConfig.Service.HighAvailabilityMode,
                                overriddenByExecutionId: null
                            );

                            // Closes the modal and sends the browser to the progress page of the
                            // new execution.
                            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId.Value));
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {

        }

        /// <summary>
        /// Target picker; it only builds a scope and redirects back to the main page.
        /// </summary>
        [ModalPage]
        [CanonicalUrl("/release-templates/migrate/select")]
        [PageTitle("Select Release Template Targets")]
        public sealed class SelectReleaseTemplateMigrationTargetsPage : BuildMasterSimplePage, IPrivilegesValidator
        {
            [QueryStringArgument(IsOptional = true)]
            public bool Global { get; set; }
            [QueryStringArgument(IsOptional = true)]
            public int[] ApplicationIds { get; set; }

            /// <summary>
            /// Global defaults to true; applications are passed as a params array, so none means
            /// all.
            /// </summary>
            public static string BuildUrl(bool global = true, params int[] applicationIds) => HttpArgumentProvider.BuildUrl<SelectReleaseTemplateMigrationTargetsPage>(Arg(nameof(Global), global), Arg(nameof(ApplicationIds), applicationIds));

            protected override void CreateChildControls()
            {
                // The check has no application scope, so it tests the system-wide privilege;
                // without it the "All applications" option and the global checkbox are hidden.
                var isAdministratorForAnyApp = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster, null, null, null, null);

                // Normalized so the Length and Contains checks below work when no ids were passed.
                if (this.ApplicationIds == null)
                    this.ApplicationIds = Array.Empty<int>();

                // "All applications" is preselected when no ids were given, otherwise "Specific
                // Applications".
                var ddlTarget = new SH.Select(
                    new SH.Option("All applications", "all", this.ApplicationIds.Length == 0) { Visible = isAdministratorForAnyApp },
                    new SH.Option("Specific Applications", "specific", this.ApplicationIds.Length != 0)
                );

                // Suggestions are all active application names; preselected tags are the names of
                // the current ids that are active.
                var txtApplications = new TagTextBox2(
                    ApplicationCache.GetApplications(returnInactive: false).Select(a => a.Application_Name),
                    ApplicationCache.GetApplications(returnInactive: false).Where(a => this.ApplicationIds.Contains(a.Application_Id)).Select(a => a.Application_Name)
                );

                var chkIncludeGlobal = new AhCheckboxInput("Include global release templates")
                {
                    Checked = this.Global
                };

                AhControls.Add(
                    this.MainContent,
                    new SlimFormField(
                        "Applications",
                        ddlTarget,
                        new Hideable(new SH.Div(txtApplications))
                            .Add(Hideable.ShowIf(ddlTarget, "specific"))
                    ),
                    new SlimFormField(
                        "Options:",
                        chkIncludeGlobal
                    )
                    {
                        Visible = isAdministratorForAnyApp
                    },
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Select",
                            () =>
                            {
                                // "all" becomes null, which the main page treats as every
                                // application. Otherwise each selected tag name is looked up in
                                // the cache and mapped back to its id.
                                var applicationIds = ddlTarget.SelectedValue == "all"
                                    ? null
                                    : txtApplications.SelectedTags.Select(t => ApplicationCache.GetApplication(t).Application_Id).ToArray();

                                // Returns with hideInfo true so the intro isn't shown again.
                                this.Context.Response.Redirect(MigrateReleaseTemplatesPage.BuildUrl(chkIncludeGlobal.Checked, applicationIds, true));
                            }
                        ),
                        new CloseModalButtonLink()
                    )
                );
            }

            void IPrivilegesValidator.ValidatePrivileges()
            {

            }
        }
    }
}
