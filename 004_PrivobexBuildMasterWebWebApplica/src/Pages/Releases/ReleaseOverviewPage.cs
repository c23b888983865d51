/*
 * Renders the overview page for one release. It reads the page's ReleaseModel and answers 404 with
 * an error box when the release is missing or belongs to another application. Otherwise it stacks
 * a series of sections, each built by a private nested control whose constructor receives the same
 * model and fills itself at once. Some sections also query DB directly for target dates, change
 * scripts and configuration files. Permission checks mostly decide control visibility, while the
 * two AJAX delete handlers re-check Releases_ManageRelease on the server before deleting anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;
using Privobex.BuildMaster.Web.WebApplication.Pages.Issues;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases.Variables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Variables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    /// <summary>
    /// Viewing needs Releases_ViewRelease; edit, cancel, restore, variable and delete actions are
    /// gated separately by the Releases_ManageRelease checks below.
    /// </summary>
    [CanonicalUrl("/releases/release")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ViewRelease)]
    internal sealed class ReleaseOverviewPage : ReleasePage, IApplicationHandler, IHttpAsyncHandler
    {
        /// <summary>
        /// Builds the whole page in one pass: validate the release, compute permissions, create the
        /// section controls, then add them to MainContent in display order.
        /// </summary>
        protected override void CreateChildControls()
        {
            var model = this.ReleaseModel;
            var r = model.Release;

            // The application check also yields 404 when an existing release id is requested under
            // a different application's URL, so a release is only shown under its own application.
            if (r == null || r.Application_Id != this.ApplicationId)
            {
                this.Context.Response.StatusCode = 404;
                AhControls.Add(
                    this.MainContent,
                    new ApplicationNavigationBanner(this.ApplicationId.Id, $"{this.ApplicationId.Name} Releases"),
                    new ContentContainer(InfoBox.Error($"Release (ID={this.ReleaseId}) does not exist."))
                );
                // Returning here leaves only the banner and error box; none of the sections below
                // run, so none of them has to handle a null release.
                return;
            }

            // Computed once here and passed to ReleaseVariables; the other sections rely on
            // model.CanManage or on their own task checks instead.
            var canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: this.ApplicationId);

            this.Title = $"{r.Application_Name} {r.Release_Name}";

            // The box is always built but is visible only when the status name is exactly
            // "Cancelled"; for any other status it renders nothing.
            var closedBox = new InfoBox(
                InfoBoxType.Warning,
                new P($"This release was canceled on {WUtil.FormatFriendlyUserActionTime(r.CancelledBy_User_Name, r.CancelledOn_Date)}."),
                new I(r.CancelledReason_Text ?? ""),
                new ActionButtonContainer(
                    new OpenModalButtonLink
                    {
                        Href = RestoreReleasePage.BuildUrl(r.Release_Id),
                        InnerText = "Restore Release " + r.Release_Name,
                        ModalHeight = 300
                    }
                )
                {
                    // The restore button is hidden for users without Releases_ManageRelease, but the
                    // cancellation notice and reason still show.
                    Visible = canManage
                })
            {
                Visible = r.ReleaseStatus_Name == "Cancelled"
            };

            var deployedBuild = model.DeployedBuild;
            // Starts as an empty info box so it can always be placed in the layout; it is hidden
            // when no build of this release has been deployed.
            var deployedBuildInfo = InfoBox.Info();
            if (deployedBuild != null)
            {
                deployedBuildInfo.Controls.Add(new P(new A(BuildOverviewPage.BuildUrl(deployedBuild), "Build " + deployedBuild.Build_Number), " of this release was deployed."));
            }
            else
            {
                deployedBuildInfo.Visible = false;
            }

            // Each constructor queries and builds its content immediately, so any DB access in
            // these sections happens here, before anything is added to the page.
            var releaseVariables = new ReleaseVariables(model, canManage);
            var releaseNotes = new ReleaseNotes(model);
            var issues = new Issues(model);
            var configFiles = new ReleaseConfiguratonFiles(model);
            var changeScripts = new ChangeScripts(model);
            var cancelOrRestoreBox = new RestoreOrCancelBox(model);

            // The argument order is the on-page order: onboarding, cancellation notice,
            // deployed-build note and stage timeline, then the two columns, then issues and the
            // cancel/purge buttons last.
            AhControls.Add(
                this.MainContent,
                new ApplicationNavigationBanner(r.Application_Id, this.Title),
                new ContentContainer(
                    new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                    closedBox,
                    deployedBuildInfo,
                    new TitledContainer("Build Stages", new ReleaseStagesTimeline(model))
                    {
                        Visible = r.ReleaseStatus_Name == "Active"
                    },
                    new TwoColumnContainer(
                        new Div(
                            new ReleaseDetails(model),
                            new RecentBuilds(model),
                            releaseNotes
                        ),
                        new Div(
                            releaseVariables,
                            changeScripts,
                            configFiles
                        )
                    ),
                    issues,
                    cancelOrRestoreBox
                )
            );
        }

        /// <summary>
        /// Issues section; stays an empty control when the application's configuration has
        /// DisplayIssues off.
        /// </summary>
        private sealed class Issues : SimplePageControl
        {
            public Issues(ReleaseModel model)
            {
                // Don't even create content if issues are disabled
                if (!model.ApplicationModel.ApplicationConfiguration.DisplayIssues)
                    return;

                // Checked against Issues_ManageIssues, not the release permission, so a user can
                // add issues without being able to manage the release.
                var allowManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Issues_ManageIssues, applicationId: model.ApplicationModel.ApplicationId);
                // The same table instance is passed to the add-issue modal link and the tracker
                // sync block so both can refer to the table shown here.
                var issueTable = new IssuesTable(model.Issues, false);
                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Issues",
                            new A(new A(CreateOrEditIssuePage.BuildUrl(model.ApplicationModel.ApplicationId, model.Release.Release_Number), "add issue").ToModalLink(issueTable))
                            {
                                Visible = allowManage && model.ApplicationModel.ApplicationConfiguration.AllowBuildMasterIssues
                            }
                        ),
                        new InfoBox(
                            InfoBoxType.Information,
                            new H2("Issue Integration Incomplete"),
                            new P("The current pipeline is not configured to prevent deployments if there are open issues, update issue statues after deployment, etc."),
                            new ActionButtonContainer(new ButtonLink(ListPipelinesPage.BuildUrl(model.ApplicationModel.ApplicationId), "View Pipelines"))
                        )
                        {
                            // Shown only when the application has at least one issue tracker and
                            // the pipeline reports false from IsIssueTrackerInclused. With no
                            // pipeline the null-conditional yields null, and null == false is
                            // false, so the box stays hidden.
                            Visible = model.ApplicationModel.IssueTrackers.Any() && model.Pipeline?.IsIssueTrackerInclused() == false
                        },
                        new IssueTrackerSyncedInfoBlock(model.Release.Application_Id, null, null, issueTable),
                        issueTable,
                        new InfoBox(InfoBoxType.Blank, "Their are no issues associated with this release.")
                        {
                            Visible = model.Issues.Count == 0
                        }
                    )
                );
            }
        }

        /// <summary>
        /// Recent Builds section: one row per entry of model.LatestBuilds with build link, pipeline
        /// (plus furthest stage), commit and branch.
        /// </summary>
        private sealed class RecentBuilds : SimplePageControl
        {
            public RecentBuilds(ReleaseModel model)
            {
                var container = new TitledContainer(
                    new TitledContainerHeading("Recent Builds", new A(ListBuildsPage.BuildUrl(model.ApplicationModel.ApplicationId), "all builds"))
                );

                var buildsTable = new Privobex.Web.Controls.AhTable();

                // A flag rather than a count so the sequence is walked only once; it flips to
                // false on the first build.
                var isEmpty = true;
                foreach (var build in model.LatestBuilds)
                {
                    isEmpty = false;
                    // A build with no pipeline shows an italic "none" and no stage; a build with
                    // pipeline P and furthest stage S shows P followed by " (S)". Missing commit
                    // or branch leave null cells.
                    buildsTable.AddRow(new AhTableRow(
                        new BuildHyperlink(build),
                        new AhTableCell(
                            build.Pipeline_Name != null
                                ? new PipelineHyperlink(build.Application_Id, build.Pipeline_Name)
                                : new I("none"),
                            build.Furthest_PipelineStage_Name != null ? $" ({build.Furthest_PipelineStage_Name})" : null
                        ),
                        build.GitCommit_Hash == null ? null : new GitCommitHyperlink(build),
                        build.GitBranch_Name == null ? null : new GitBranchHyperlink(build)
                    ));
                }
                
                if (isEmpty)
                {
                    // The placeholder spans 4 columns, matching the build, pipeline, commit and
                    // branch cells of a normal row.
                    buildsTable.AddRow(new AhTableCell("No recent builds.") { ColumnSpan = 4 });
                }

                container.Controls.Add(buildsTable);
                this.Controls.Add(container);
            }
        }

        /// <summary>
        /// Details section: fixed rows for pipeline, branch, CI project and creator, followed by
        /// one row per release target date.
        /// </summary>
        private sealed class ReleaseDetails : SimplePageControl
        {
            public ReleaseDetails(ReleaseModel model)
            {
                var releaseRow = model.Release;
                // The branch and CI rows are always created but hidden when their name is null; a
                // null creator is shown as "SYSTEM".
                var aht = new Privobex.Web.Controls.AhTable(
                    new AhTableRow("Pipeline", new PipelineHyperlink(releaseRow.Application_Id, releaseRow.Pipeline_Name)),
                    new AhTableRow("Branch", new GitBranchHyperlink(releaseRow.Application_Id, releaseRow.GitRepository_Name, releaseRow.GitBranch_Name)) { Visible = releaseRow.GitBranch_Name != null },
                    new AhTableRow("CI Project", new A(ListCIServerBuildsPage.BuildUrl(releaseRow.Application_Id, releaseRow.CIProject_Name), $"{releaseRow.CIProject_Name} {releaseRow.CIScope_Name}")) { Visible = releaseRow.CIProject_Name != null },
                    new AhTableRow("Created", WUtil.FormatFriendlyUserActionTime(releaseRow.CreatedBy_User_Name ?? "SYSTEM", releaseRow.CreatedOn_Date))
                );

                // Reads target dates straight from DB rather than from the model, so this section
                // costs one extra query per page build.
                var dates = DB.Releases_GetReleaseTargetDates(releaseRow.Release_Id);
                foreach (var date in dates)
                {
                    // A range whose start equals its end prints a single short date; otherwise it
                    // prints "start - end", both in the short date format.
                    aht.AddRow(new AhTableRow(
                        new Span(date.Target_Name),
                        date.Start_Date == date.End_Date 
                        ? date.Start_Date.ToShortDateString() 
                        : $"{date.Start_Date.ToShortDateString()} - {date.End_Date.ToShortDateString()}"
                    ));
                }

                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Details",
                            new ActionButtonContainer(
                                new ModalHyperLink
                                {
                                    InnerText = "edit",
                                    Href = EditReleasePage.BuildUrl(releaseRow.Application_Id, releaseRow.Release_Id),
                                    RefreshOnClose = true
                                }
                            ) { Visible = model.CanManage }
                        ),
                        aht
                    )
                );
            }
        }

        /// <summary>
        /// Release Variables section: lists the release's variables, offers edit, add and delete
        /// links, and holds the AJAX handler that performs the delete.
        /// </summary>
        private sealed class ReleaseVariables : Div
        {
            public ReleaseVariables(ReleaseModel model, bool canManage)
            {
                this.Classes.Add("variable-value-container");

                // A release counts as template-driven when its pipeline defines at least one
                // template variable; that switches editing to the bulk "set variables" page and
                // hides per-variable edit and delete.
                var isTemplateRelease = false;
                if (model.Pipeline != null && model.Pipeline.TemplateVariables.Count > 0) 
                    isTemplateRelease = true;
                
                var r = model.Release;
                var table = new StyledTable();
                var factory = new VariableValueRendererFactory(model);

                foreach (var rvariable in model.Variables)
                {
                    // The prefix comes from the value type code: "S" gives '$', "V" gives '@',
                    // anything else gives '%'. A "V" variable named Foo is shown as @Foo.
                    var prefix = rvariable.ValueType_Code == "S"
                        ? '$'
                        : rvariable.ValueType_Code == "V"
                            ? '@'
                            : '%';

                    // Exactly one of the two name controls is visible: the edit link when the user
                    // can manage and the release is not template-driven, otherwise the encoded
                    // plain name. Delete is hidden only for template releases; the privilege
                    // itself is checked inside DeleteReleaseVariable.
                    table.Rows.Add(
                        new StyledTableRow(
                            new StyledTableCell(
                                new ModalHyperLink
                                {
                                    InnerText = prefix + rvariable.Variable_Name,
                                    Href = CreateOrEditReleaseVariablePage.BuildUrl(r.Release_Id, rvariable.Variable_Name),
                                    UpdateOnClose = table,
                                    Visible = canManage && isTemplateRelease == false
                                },
                                new LiteralHtml(prefix + rvariable.Variable_Name, isEncoded: true) { Visible = !canManage || isTemplateRelease }
                            ),
                            new StyledTableCell(factory.CreateRenderer(rvariable)) { Class = "fixed-width" },
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.Create(DeleteReleaseVariable, rvariable.Release_Id, rvariable.Variable_Name),
                                    "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?"
                                )
                                {
                                    UpdateOnClose = table,
                                    Visible = !isTemplateRelease
                                }
                            )
                        )
                    );
                }

                // The header offers "set variables" for template releases and "add" otherwise; add
                // and edit refresh only the table when their modal closes.
                var titleH = new TitledContainerHeading(
                    "Release Variables",
                    new ActionButtonContainer(
                        isTemplateRelease
                        ? new ModalHyperLink(EditReleaseVariablesFromTemplatePage.BuildUrl(r.Release_Id), "set variables")
                        : new SimplePageControl(
                            new ModalHyperLink
                            {
                                InnerText = "add",
                                Href = CreateOrEditReleaseVariablePage.BuildUrl(r.Release_Id),
                                UpdateOnClose = table
                            }
                        )
                    )
                    {
                        // Header actions also need the release to be Active, so cancelled or
                        // otherwise inactive releases cannot gain variables from this page even
                        // for managers.
                        Visible = canManage && model.Release.ReleaseStatus_Name == "Active"
                    }
                );
                // The table stays in place even when empty so modal callbacks still have a target;
                // the empty message appears only when model.Variables has zero entries.
                var titled = new TitledContainer(titleH,
                    table,
                    new P("There are no variables to display.")
                    {
                        Visible = model.Variables.Count == 0
                    }
                );

                this.Controls.Add(titled);
            }

            /// <summary>
            /// The application is looked up from the release id, so the privilege check is scoped
            /// to the release's own application rather than to any id sent with the request.
            /// </summary>
            [AjaxMethod, ForceManualTaskValidation]
            private static void DeleteReleaseVariable(int releaseId, string variableName)
            {
                var appId = DB.Releases_GetReleaseById(releaseId).Application_Id;
                // Must run before the delete; it is expected to stop the call when the user lacks
                // Releases_ManageRelease.
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: appId);
                DB.Variables_DeleteReleaseVariable(releaseId, variableName);
            }
        }

        /// <summary>
        /// Release Dates section: lists target dates with edit and delete links for managers. The
        /// page layout above never adds it.
        /// </summary>
        private sealed class ReleaseTargetDates : Div
        {
            public ReleaseTargetDates(ReleaseModel model)
            {
                var r = model.Release;
                // Uses model.CanManage for both the editable name link and the delete button.
                var canManage = model.CanManage;

                var dates = DB.Releases_GetReleaseTargetDates(r.Release_Id);
                var table = new StyledTable();

                foreach (var date in dates)
                {
                    // Managers get the target name as an edit link; other users get plain text.
                    // The date cell uses the same single-date-or-range rule as ReleaseDetails.
                    table.Rows.Add(
                        new StyledTableRow(
                            !canManage ? (object)new Span(date.Target_Name) : new ModalHyperLink(EditReleaseTargetDatePage.BuildUrl(r.Release_Id, date.ReleaseTargetDate_Id), date.Target_Name),
                            date.Start_Date == date.End_Date ? date.Start_Date.ToShortDateString() : $"{date.Start_Date.ToShortDateString()} - {date.End_Date.ToShortDateString()}",
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.Create(DeleteTargetDate, date.Release_Id, date.ReleaseTargetDate_Id),
                                    "Are you sure you want to delete this release target date? This action cannot be undone."
                                )
                                {
                                    UpdateOnClose = table
                                }
                            )
                            {
                                // Hides the delete button's container, not only the button, for
                                // users without manage rights.
                                Visible = canManage
                            }
                        )
                    );
                }

                // Checked after the loop, so the message row appears only when the query returned
                // no dates.
                if (dates.Count == 0)
                    table.Rows.Add(new StyledTableRow("There are no target dates assigned for this release."));

                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Release Dates",
                            new ActionButtonContainer(
                                new ModalHyperLink
                                {
                                    InnerText = "create",
                                    Href = EditReleaseTargetDatePage.BuildUrl(r.Release_Id),
                                    RefreshOnClose = true
                                }
                            ) { Visible = canManage }
                        ),
                        table
                    )
                );
            }

            /// <summary>
            /// Deletes one target date, but only after confirming the date belongs to the given
            /// release and that the user may manage that release's application.
            /// </summary>
            [AjaxMethod, ForceManualTaskValidation]
            private static void DeleteTargetDate(int releaseId, int releaseTargetDateId)
            {
                var release = DB.Releases_GetReleaseById(releaseId);
                // Looking the target up in this release's own list stops a date id from another
                // release being deleted through this release's privilege check.
                var target = DB.Releases_GetReleaseTargetDates(releaseId).FirstOrDefault(t => t.ReleaseTargetDate_Id == releaseTargetDateId);
                if (target == null)
                    throw new InvalidOperationException("Release target not found for specified release.");

                // Runs after the ownership check and before the delete, so the delete is reached
                // only when both pass.
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: release.Application_Id);

                DB.Releases_DeleteReleaseTargetDate(releaseTargetDateId);
            }
        }

        /// <summary>
        /// Config File Versions section; renders nothing when the release has no configuration-file
        /// entries.
        /// </summary>
        private sealed class ReleaseConfiguratonFiles : Div
        {
            public ReleaseConfiguratonFiles(ReleaseModel model)
            {
                var release = model.Release;
                var releaseConfigFiles = model.ReleaseConfigurationFiles;
                if (!releaseConfigFiles.Any())
                    return;

                // These two checks only pick the header link text: "manage" for managers, "view"
                // for deployers, otherwise "details"; the link target is the same in all three
                // cases.
                var canManageConfigFiles = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles, applicationId: release.Application_Id);
                var canDeployConfigFiles = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, applicationId: release.Application_Id);

                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Config File Versions",
                            new ActionButtonContainer(
                                new A(ConfigurationFileOverviewPage.BuildUrl(release.Application_Id), canManageConfigFiles ? "manage" : canDeployConfigFiles ? "view" : "details")
                            )
                        ),
                        new StyledTable(this.EnumerateRows(release, releaseConfigFiles))
                    )
                );
            }

            /// <summary>
            /// An iterator, so its body, including the DB query, runs only when the returned
            /// sequence is enumerated, not when EnumerateRows is called.
            /// </summary>
            private IEnumerable<StyledTableRow> EnumerateRows(Releases_Extended release, IEnumerable<ReleaseConfigurationFiles> releaseConfigFiles)
            {
                // Group join acting as a left outer join: every configuration file of the
                // application appears once, paired with its first matching release entry or null
                // when the release has none for it.
                var joined = from c in DB.ConfigurationFiles_GetConfigurationFiles(release.Application_Id).ConfigurationFiles_Extended
                             join rc in releaseConfigFiles on c.ConfigurationFile_Id equals rc.ConfigurationFile_Id into rcJ
                             select new { ConfigFile = c, ReleaseConfigFile = rcJ.FirstOrDefault() };

                // Any() runs the join once and the foreach runs it again; the DB call itself
                // happens only once, when the query source is evaluated above.
                if (!joined.Any())
                {
                    yield return new StyledTableRow("There are no configuration files for this application.");
                    yield break;
                }

                foreach (var cf in joined)
                {
                    // Files without a name show only their path; named files show the name
                    // followed by the path in parentheses.
                    var row = new StyledTableRow(string.IsNullOrEmpty(cf.ConfigFile.ConfigurationFile_Name) ? new StyledTableCell(cf.ConfigFile.FilePath_Text) : new StyledTableCell(new Span(cf.ConfigFile.ConfigurationFile_Name), " (", new I(cf.ConfigFile.FilePath_Text), ")"));

                    // With no versions, one warning cell spans 2 columns so the row stays as wide
                    // as rows with a version cell and a set cell.
                    if (cf.ConfigFile.LatestVersion_Version_Number == null)
                    {
                        row.Cells.Add(
                            new StyledTableCell(
                                new InfoBlock("No versions") { BlockType = InfoBlockType.Warning, Solid = false }
                            )
                            {
                                ColumnSpan = 2
                            }
                        );
                    }
                    else
                    {
                        // No release entry means the release has not chosen a version, so the
                        // file's latest version is shown with "(latest)"; an entry with version 2
                        // shows "v2".
                        if (cf.ReleaseConfigFile == null)
                            row.Cells.Add(new StyledTableCell(new Span(cf.ConfigFile.LatestVersion_Version_Number), new I(" (latest)")));
                        else
                            row.Cells.Add(new StyledTableCell($"v{cf.ReleaseConfigFile.Version_Number}"));

                        // Opens the page that stores the chosen version for this release and file.
                        var setLink =
                            new ModalHyperLink
                            {
                                InnerText = "set",
                                Href = SetReleaseConfigurationFileVersion.BuildUrl(release.Release_Id, cf.ConfigFile.ConfigurationFile_Id),
                            };

                        // The set link needs both Releases_ManageRelease and Releases_ManageRelease on the
                        // file's application.
                        setLink.Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: cf.ConfigFile.Application_Id)
                            && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: cf.ConfigFile.Application_Id);

                        row.Cells.Add(
                            new StyledTableCell(
                                new ActionButtonContainer(
                                    setLink
                                )
                            )
                        );
                    }

                    yield return row;
                }
            }
        }

        private sealed class ChangeScripts : Div
        {
            public ChangeScripts(ReleaseModel model)
            {
                var release = model.Release;
                var table = new StyledTable();

                // Change scripts are looked up by application and release number, not by release
                // id.
                var changeScripts = DB.DatabaseChangeScripts_GetChangeScripts(release.Application_Id, release.Release_Number);
                foreach (var c in changeScripts)
                {
                    // The script link is hidden without the view-change-scripts privilege, but the
                    // row itself is still added.
                    table.Rows.Add(
                        new StyledTableRow(
                            new A(ChangeScriptPage.BuildUrl(release.Application_Id, c.Script_Id), c.Script_Name) { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.DatabaseChangeScripts_ViewChangeScripts, applicationId: release.Application_Id) },
                            new StyledTableCell()
                        )
                    );
                }
                // The placeholder spans 2 columns to match the link cell plus the empty cell of
                // normal rows.
                if (!changeScripts.Any())
                    table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no change scripts for this release.") { ColumnSpan = 2 }));

                this.Controls.Add(new TitledContainer("SQL Scripts", table));
            }
        }

        /// <summary>
        /// Bottom action area: empty for users who cannot manage the release.
        /// </summary>
        private sealed class RestoreOrCancelBox : Div
        {
            public RestoreOrCancelBox(ReleaseModel model)
            {
                if (!model.CanManage)
                    return;

                var release = model.Release;

                // Active releases get a Cancel button. Any other status gets a Purge button only
                // for users who can also perform Admin_ConfigureBuildMaster; everyone else sees
                // nothing.
                if (release.ReleaseStatus_Name == "Active")
                {
                    this.Controls.Add(
                        new ActionButtonContainer(
                            new OpenModalButtonLink
                            {
                                Href = CancelReleasePage.BuildUrl(release.Release_Id),
                                InnerText = "Cancel Release " + release.Release_Name,
                                ModalHeight = 300,
                                Class = "button solid red"
                            }
                        )
                    );
                }
                else if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
                {
                    this.Controls.Add(
                        new ActionButtonContainer(
                            new OpenModalButtonLink(PurgeReleasePage.BuildUrl(release.Release_Id), "Purge Release " + release.Release_Name){ Class = "button solid red" }
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Builds this page's URL for the given application with ReleaseId as the only added
        /// argument.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, int releaseId) 
            => BuildUrlBase<ReleaseOverviewPage>(applicationId, Arg("ReleaseId", releaseId));
        /// <summary>
        /// Compared in CreateChildControls with the release's Application_Id, and used for the
        /// banner, permission checks and onboarding controls.
        /// </summary>
        public ApplicationId ApplicationId { get; set; }
    }
}
