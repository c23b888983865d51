/*
 * Renders an application's overview dashboard. CreateChildControlsAsync loads the application
 * model, stores it in fields, and then takes one of three paths. An inactive application gets a
 * notice with a reactivate button. A Git connection error gets an error box. Otherwise the full
 * page is built, in order: onboarding, description, active releases, the Git branch panel, and two
 * rows of recent builds/deployments and releases/issues. The helper methods read the fields set at
 * the start of CreateChildControlsAsync, including gitConnections, so they can only be called
 * after those assignments. The nested controls render each release summary and a build history
 * table.
 */
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Deploy;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Issues;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications;

/// <summary>
/// CreateChildControlsAsync reads ApplicationId to load the model, so the property must be assigned
/// before child controls are created.
/// </summary>
[CanonicalUrl("/overview")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ViewApplication)]
[ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Overview)]
internal sealed class ApplicationOverviewPage : BuildMasterSimplePage, IApplicationHandler
{
    /// <summary>
    /// model, app and cfg are declared with null! and assigned at the start of
    /// CreateChildControlsAsync. The helper methods dereference them, so calling a helper any
    /// earlier would throw.
    /// </summary>
    private ApplicationModel model = null!;
    private Applications_Extended app = null!;
    private ApplicationConfiguration cfg = null!;
    /// <summary>
    /// Starts empty, so GetGitPanelAsync returns an empty control unless CreateChildControlsAsync
    /// has filled it with Git connections.
    /// </summary>
    private List<GitConnection> gitConnections = [];

    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Passes this page type to the generic base builder, giving a URL for the given application
    /// id.
    /// </summary>
    public static string BuildUrl(int applicationId) => BuildUrlBase<ApplicationOverviewPage>(applicationId);

    protected override async Task CreateChildControlsAsync()
    {
        // EnsureCorrectSourcesValue runs before Application and ApplicationConfiguration are read.
        // Any change it makes to the sources setting is therefore seen by the cfg.Sources checks
        // below.
        this.model = new ApplicationModel(this.ApplicationId);
        model.EnsureCorrectSourcesValue();

        this.app = model.Application;
        this.cfg = model.ApplicationConfiguration;

        this.Title = app.Application_Name;

        // The banner sits directly in MainContent. Everything after it goes into this container
        // through the local Add helper, in the order the calls are made.
        var mainContentContainer = new ContentContainer();
        this.MainContent.Add(
            new BuildMasterBanner(this.ApplicationId, app.Application_Name + " Overview"),
            mainContentContainer
        );
        // Forwards one required item plus any extra items to the container, so several controls
        // can be appended in one call.
        void Add(object content, params object?[] additionalContent)
        {
            mainContentContainer.Controls.Add(content, additionalContent);
        }

        // Inactive applications show only the description and an information box, then return
        // early. No Git data is loaded and no release, build or issue lists are built.
        if (!app.Active_Indicator)
        {
            if (!string.IsNullOrEmpty(app.Application_Description))
            {
                Add(new Div(new LiteralHtml(MarkdownTextInput.ConvertToHtml(model.Application.Application_Description))));
            }

            // Computed once and reused to hide both the purge hint and the reactivate button from
            // users who lack the manage permission.
            var hasReactivatePermission = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: this.ApplicationId);

            Add(
                new CuteInfoBox(
                    "Application Inactive",
                    new SimplePageControl(
                        new P(
                            "This application is currently inactive and preserved for historical purposes. It will not appear in any lists or reports throughout BuildMaster. ",
                            new SimplePageControl("To purge this application, visit the ", new A(ApplicationAllSettingsPage.BuildUrl(this.ApplicationId), "Advanced Settings").ToSecuredLink(BuildMasterSecuredTask.Applications_ManageApplication, this.ApplicationId), " page.") { Visible = hasReactivatePermission }
                        ),
                        new ActionButtonContainer(
                            new PostBackButtonLink("Reactivate Application", () =>
                            {
                                // Reactivates the application, then invalidates the application
                                // cache so later reads see the active state.
                                Privobex.BuildMaster.Data.DB.Applications_ReactivateApplication(this.ApplicationId);
                                ApplicationCache.Invalidate();
                                // Redirecting to the same raw URL makes the browser reload the
                                // page. On that load Active_Indicator is true and the full
                                // dashboard renders.
                                this.Context.Response.Redirect(this.Context.Request.RawUrl);
                            })
                        )
                        {
                            // Hides the whole button container, not just the button, when the user
                            // cannot manage the application.
                            Visible = hasReactivatePermission
                        }
                    ),
                    "application-inactive.svg"
                )
                {
                    BoxType = InfoBoxType.Information
                }
            );

            // Stops here so no active-application content is appended below the inactive notice.
            return;
        }

        // ensure app is connected to Git repo
        this.gitConnections = model.GitResources
            .Where(a => cfg.Sources.HasFlag(ApplicationSources.GitRepository))
            .Select(r => new GitConnection(r))
            .ToList();

        // The filter above keeps every Git resource when cfg.Sources has the GitRepository flag
        // and none when it lacks it, so a non-Git application always passes this check. One
        // connection with a LocalError or RemoteError status is enough to replace the rest of the
        // page with the error box below.
        if (gitConnections.Any(c => c.AhCache.ConnectionStatus == GitConnectionStatus.LocalError || c.AhCache.ConnectionStatus == GitConnectionStatus.RemoteError))
        {
            if (!string.IsNullOrEmpty(app.Application_Description))
            {
                Add(new Div(new LiteralHtml(MarkdownTextInput.ConvertToHtml(model.Application.Application_Description))));
            }

            // The settings link is wrapped as a secured link for the manage permission, while the
            // error message itself is shown regardless of that permission.
            Add(InfoBox.Error(
                new H2(""),
                new P(
                    "Unable to synchronize repository information; see the ",
                    new A(ApplicationAllSettingsPage.BuildUrl(this.ApplicationId), "application settings page").ToSecuredLink(BuildMasterSecuredTask.Applications_ManageApplication, this.ApplicationId),
                    " to see and resolve these errors.")
                )
            );
            // Returns before onboarding, releases and lists, so a broken connection never reaches
            // GetGitPanelAsync.
            return;
        }

        // Onboarding controls come first, above the description. GetStagesDisplay depends on this
        // order, returning an empty Div while onboarding is incomplete.
        Add(new OnboardingUtil(this, model).CreateOnboardingControls());

        if (!string.IsNullOrEmpty(app.Application_Description))
        {
            Add(new Div(new LiteralHtml(MarkdownTextInput.ConvertToHtml(model.Application.Application_Description))));
        }

        // Package-deployment applications skip the active releases section.
        if (cfg.ReleaseUsage != ReleaseUsageSettings.PackageDeployment)
        {
            Add(this.GetStagesDisplay());
        }

        // Checked against the same flag used to build gitConnections. The panel is awaited because
        // branch enumeration is asynchronous.
        if (cfg.Sources.HasFlag(ApplicationSources.GitRepository))
        {
            var gitPanel = await this.GetGitPanelAsync();
            Add(gitPanel);
        }

        // The builds/deployments row always shows. The releases/issues row is built in every case
        // but hidden for package deployment, where GetRecentReleasesList also returns an empty
        // Div.
        Add(
            new TwoColumnContainer(
                this.GetRecentBuildsList(),
                this.GetRecentDeploymentsList()
            ),
            new TwoColumnContainer(
                this.GetRecentReleasesList(),
                this.GetActiveIssuesList()
            )
            {
                Visible = cfg.ReleaseUsage != ReleaseUsageSettings.PackageDeployment
            }
        );
    }

    /// <summary>
    /// Adds the page stylesheet. The dark-mode stylesheet is included in addition to it, after the
    /// base sheet, only when dark mode is enabled.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/applications/applicationoverviewpage.cs.css"));
        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("/pages/applications/applicationoverviewpage.cs.darkmode.css"));
        }
    }

    /// <summary>
    /// Turns a release into a four-cell row: release link, build, stage and latest execution. With
    /// no furthest build, the build number appears as plain text and the stage and execution cells
    /// are empty strings. Otherwise the build number links to the build overview, and the execution
    /// start date links to its details. A null Latest_Execution_Id becomes 0 through
    /// GetValueOrDefault.
    /// </summary>
    private static AhTableRow ToAhTableRow(Releases_Extended r)
    {
        if (!r.Furthest_Build_Id.HasValue)
            return new AhTableRow(new ReleaseHyperlink(r), "#" + r.Furthest_Build_Number, "", "");

        return new AhTableRow(
            new ReleaseHyperlink(r),
            new A(BuildOverviewPage.BuildUrl(r.Application_Id, r.Furthest_Build_Id.GetValueOrDefault(), r.Release_Number, r.Furthest_Build_Number), "#" + r.Furthest_Build_Number),
            r.Furthest_PipelineStage_Name,
            new A(ExecutionDetailsPage.BuildUrl(r.Latest_Execution_Id.GetValueOrDefault()), WUtil.FormatUtcDateTime(r.Latest_Execution_Start_Date, DateTimeFormat.Short))
        );
    }

    /// <summary>
    /// Only stage executions with a non-empty PromotionStatus_Name get a coloured,
    /// permission-checked date link. Build executions, and stage executions without a status, fall
    /// through to an italic "none".
    /// </summary>
    private static AhTableCell ForAhExecutionTableCell(IBuildExecutionData execution)
    {
        if (execution is PipelineStageTargetExecutions_Extended stageExecution)
        {
            var status = stageExecution.PromotionStatus_Name;
            if (!string.IsNullOrEmpty(status))
            {
                var link = new SecuredLink
                {
                    Href = BuildOverviewPage.BuildUrl(execution),
                    EnvironmentId = stageExecution.Environment_Id.GetValueOrDefault(),
                    Tasks = new[] { BuildMasterSecuredTask.Executions_ViewExecution },
                    InnerText = WUtil.FormatUtcDateTime(stageExecution.Promoted_Date, DateTimeFormat.Short)
                };

                // Maps the status name to a block style. For example, "Completed" gives Success
                // and "Failed" gives Error, while any name not listed, such as "Cancelled", gives
                // Inactive.
                return new AhTableCell(
                    new InfoBlock(link)
                    {
                        BlockType = AH.Switch<string, InfoBlockType>(status)
                            .Case("AwaitingExecution", InfoBlockType.Pending)
                            .Case("Completed", InfoBlockType.Success)
                            .Case("Executing", InfoBlockType.Executing)
                            .Case("Failed", InfoBlockType.Error)
                            .Default(InfoBlockType.Inactive)
                            .End(),
                        Solid = false
                    }
                );
            }
        }

        return new AhTableCell(new I("none"));
    }

    /// <summary>
    /// Requests up to six active releases but displays at most five. A sixth result only signals
    /// that more exist. With four results, four overviews show and "view all" stays hidden. With
    /// six, five show and "view all" appears.
    /// </summary>
    private Element GetStagesDisplay()
    {
        var results = DB.Releases_GetReleasesSlim(this.ApplicationId, "Active", 6);

        if (results.Count == 0)
        {
            if (!this.app.ApplicationConfiguration.OnboardingComplete)
            {
                // we are already in onboarding
                return new Div();
            }

            // Once onboarding is complete, an empty list becomes a prompt whose button opens the
            // create-release page as a modal.
            return InfoBox.Info(
                new P("There are currently no active releases."),
                new ActionButtonContainer(
                    new OpenModalButtonLink(CreateReleasePage.BuildUrl(this.ApplicationId, null, null, null), "Create Release")
                )
            );
        }

        // The "create" link is both modal and secured for the release management task, so users
        // without that task do not get a usable link.
        return new TitledContainer(
            heading: new TitledContainerHeading(
                heading: "Active Releases",
                secondaryContent: new ActionButtonContainer(
                    // Wrap in a SimplePageControl to show/hide both the link and the separator.
                    new SimplePageControl(new A(ListReleasesPage.BuildUrl(this.ApplicationId, null, null), "view all"), " | ") { Visible = results.Count == 6 },
                    new A(CreateReleasePage.BuildUrl(this.ApplicationId, null, null, null), "create").ToModalLink().ToSecuredLink(BuildMasterSecuredTask.Releases_ManageRelease, this.ApplicationId)
                )
            ),
            results.Take(5).Select(r => new ReleaseOverview(new ReleaseModel(r)))
        );
    }
    /// <summary>
    /// One release summary block. The heading links to the release and shows its pipeline, followed
    /// by an issue progress bar, the stage timeline, the change script count, and two columns
    /// holding variables and release notes.
    /// </summary>
    private sealed class ReleaseOverview : Div
    {
        private readonly ReleaseModel model;

        public ReleaseOverview(ReleaseModel model)
        {
            this.model = model;
            this.IsIdRequired = false;
            this.Class = "release-overview";

            // Computed once and reused for the bar's link text and both band widths.
            var progress = new IssueProgress(this.model);
            this.Controls.Add(
                new H2(
                    new A(
                        new Div(
                            new Span(this.model.Release.Release_Name) { Class = "name" },
                            new PipelineHyperlink(this.model.PipelineLoadResults, this.model.Release.Application_Id)
                        )
                    )
                    {
                        Href = ReleaseOverviewPage.BuildUrl(this.model.Release.Application_Id, this.model.Release.Release_Id)
                    }
                )
                {
                    Class = "heading"
                },
                new Div(new MiniProgressBar(new A(ListIssuesPage.BuildUrl(this.model.Release.Application_Id, this.model.Release.Release_Number), progress.Summary))
                {
                    // Closed and open bands use integer percentages. With 1 closed and 2 open
                    // issues the bands are 33 and 66, so their sum can fall below 100.
                    Bands =
                    {
                        new MiniProgressBarBand(progress.ClosedPercent, "#499E8D"),
                        new MiniProgressBarBand(progress.OpenPercent, "#EE9D66")
                    }
                })
                {
                    Class = "issues-container"
                },
                new ReleaseStagesTimeline(this.model),
                new DatabaseChangeScripts(this.model)
            );

            var left = new Div();
            var right = new Div();

            this.Controls.Add(new TwoColumnContainer(left, right));

            // Sensitive variables show a fixed mask instead of their value. Other values are
            // decoded from bytes as UTF-8, and a null value becomes an empty string.
            left.Controls.Add(
                new H3("Variables"),
                new Ul(this.model.Variables
                    .Select(v =>
                        new Li(
                            new Span("$" + v.Variable_Name) { Class = "name" },
                            "=",
                            v.Sensitive_Indicator ? "XXXXX" : PrivobexLib.UTF8Encoding.GetString(v.Variable_Value ?? Array.Empty<byte>())
                        )
                    )
                )
                {
                    Class = "variables-list"
                }
            );

            // The empty Ul is still added above, and this paragraph is appended after it when
            // there are no variables.
            if (this.model.Variables.Count == 0)
            {
                left.Controls.Add(
                    new P("No variables have been configured.")
                );
            }

            right.Controls.Add(
                new H3("Release Notes"),
                new ReleaseNotes(this.model)
            );
        }

        /// <summary>
        /// Shows a single count line for the release's database change scripts, preceded by a
        /// horizontal rule.
        /// </summary>
        private sealed class DatabaseChangeScripts : Div
        {
            public DatabaseChangeScripts(ReleaseModel model)
            {
                this.IsIdRequired = false;
                this.Class = "changes";
                // Counts every entry in DatabaseChangeScripts; nothing here filters by applied
                // state.
                int unapplied = model.DatabaseChangeScripts.Count;

                this.Controls.Add(
                    new Element("hr"),
                    new Ul(
                        Format("Database Change Script", unapplied, true)
                    )
                );
            }

            /// <summary>
            /// Pluralizes by count. 0 gives "0 Database Change Scripts" with the "zero" class, 1
            /// gives "1 Database Change Script", and 3 gives "3 Database Change Scripts" with an
            /// empty class. When show is false, a hidden Li is returned instead.
            /// </summary>
            private static Li Format(string text, int count, bool show = true)
            {
                if (!show)
                    return new Li { Visible = false };

                if (count != 1)
                    return new Li($"{count} {text}s") { Class = (count == 0 ? "zero" : string.Empty) };
                else
                    return new Li($"{count} {text}");
            }
        }
        /// <summary>
        /// A list with one item per release note: the sequence number, the author with an optional
        /// build number, the text (null becomes empty), and the time it was added. The "edited"
        /// suffix appears only when the modified date differs from the created date.
        /// </summary>
        private sealed class ReleaseNotes : Ul
        {
            public ReleaseNotes(ReleaseModel model)
            {
                var notes = model.ReleaseNotes;

                this.Class = "release-notes";

                foreach (var note in notes)
                {
                    this.Controls.Add(
                        new Li(
                            new Span("#" + note.ReleaseNote_Sequence) { Class = "number" },
                            new Div(new B(note.CreatedBy_User_Name, note.Build_Number != null ? $" (Build {note.Build_Number})" : string.Empty), ": ", note.Notes_Text ?? string.Empty),
                            new Div("Added " + WUtil.FormatFriendlyUserActionTime(note.CreatedBy_User_Name, note.CreatedOn_Date, DateTimeFormat.Long), note.ModifiedOn_Date != note.CreatedOn_Date ? $" (edited {WUtil.FormatFriendlyUserActionTime(note.ModifiedBy_User_Name, note.ModifiedOn_Date, DateTimeFormat.Long)})" : string.Empty) { Class = "by" }
                        )
                    );
                }

                // The placeholder paragraph is added inside this Ul when the note list is empty.
                if (notes.Count == 0)
                {
                    this.Controls.Add(
                        new P("No release notes have been added.")
                    );
                }
            }
        }

        /// <summary>
        /// Tallies a release's issues in a single pass in the constructor. After that its counts
        /// are read-only, and the percentage and summary properties derive from them.
        /// </summary>
        private sealed class IssueProgress
        {
            public IssueProgress(ReleaseModel release)
            {
                foreach (var issue in release.Issues)
                {
                    if (issue.Closed_Indicator)
                        Closed++;
                    else
                        Open++;
                }
            }

            public int Total => this.Closed + this.Open;
            public int Closed { get; }
            public int Open { get; }

            /// <summary>
            /// Integer division truncates, and a zero total returns 0 to avoid dividing by zero.
            /// For example, 2 closed out of 3 gives 66.
            /// </summary>
            public int ClosedPercent => this.Total == 0
                ? 0
                : this.Closed * 100 / this.Total;

            public int OpenPercent => this.Total == 0
                ? 0
                : this.Open * 100 / this.Total;

            /// <summary>
            /// Produces, for example, "2/3 issues closed", or "No issues" when the release has
            /// none.
            /// </summary>
            public string Summary => this.Total > 0
                ? $"{this.Closed}/{this.Total} issues closed"
                : "No issues";
        }
    }

    /// <summary>
    /// Builds a table of a release's latest builds. Each row has a build link, build status,
    /// furthest stage, latest execution and a deployments link. With no builds it shows a single
    /// message.
    /// </summary>
    private sealed class BuildHistory : Div
    {
        public BuildHistory(ReleaseModel model)
        {
            this.IsIdRequired = true;

            var builds = model.LatestBuilds;
            if (builds.Count > 0)
            {
                var table = new StyledTable();
                foreach (var build in builds)
                {
                    var row = new StyledTableRow();
                    row.Cells.Add(new StyledTableCell(new A(BuildOverviewPage.BuildUrl(build), build.Release_Name + " #" + build.Build_Number)));
                    row.Cells.Add(new StyledTableCell(new InfoBlock(build.BuildStatus_Name) { Solid = false, BlockType = this.GetBlockTypeFromBuildStatus(build.BuildStatus_Name) }));
                    // The cast to object lets a null stage name fall back to an italic "(none)"
                    // control in the same cell.
                    row.Cells.Add(new StyledTableCell((object?)build.Furthest_PipelineStage_Name ?? new I("(none)")));

                    // An execution cell with a date link is added only when the build has an
                    // execution id. Otherwise the cell shows "(none)", so every row keeps five
                    // cells.
                    if (build.Latest_Execution_Id.HasValue)
                    {
                        row.Cells.Add(
                            new StyledTableCell(
                                new InfoBlock(new A(ExecutionDetailsPage.BuildUrl(build.Latest_Execution_Id.GetValueOrDefault()), WUtil.FormatUtcDateTime(build.Latest_Execution_Date, DateTimeFormat.Short)))
                                {
                                    Solid = false,
                                    BlockType = this.GetBlockTypeFromConflatedExecutionStatus(build)
                                }
                            )
                        );
                    }
                    else
                    {
                        row.Cells.Add(new StyledTableCell(new I("(none)")));
                    }

                    row.Cells.Add(
                        new StyledTableCell(
                            new ActionButtonContainer(
                                new A(ListDeploysPage.BuildUrl(build.Application_Id, build.Release_Number, build.Build_Number), "view deployments")
                                    .ToSecuredLink(BuildMasterSecuredTask.Executions_ViewExecution, build.Application_Id)
                            )
                        )
                    );

                    table.Rows.Add(row);
                }

                this.Controls.Add(table);
                return;
            }

            this.Controls.Add(new P("There are no builds to display."));
        }

        /// <summary>
        /// Run state is checked before status. A null or "P" run state gives Information and "X"
        /// gives Executing, without looking at the status code. Only after that do status codes
        /// "S", "W" and "E" map to Success, Warning and Error. Any other combination gives
        /// Inactive.
        /// </summary>
        private InfoBlockType GetBlockTypeFromConflatedExecutionStatus(Builds_Extended build)
        {
            if (build.Latest_Execution_RunState_Code == null)
                return InfoBlockType.Information;
            if (build.Latest_Execution_RunState_Code == "P")
                return InfoBlockType.Information;
            if (build.Latest_Execution_RunState_Code == "X")
                return InfoBlockType.Executing;
            if (build.Latest_Execution_Status_Code == "S")
                return InfoBlockType.Success;
            if (build.Latest_Execution_Status_Code == "W")
                return InfoBlockType.Warning;
            if (build.Latest_Execution_Status_Code == "E")
                return InfoBlockType.Error;

            return InfoBlockType.Inactive;
        }

        /// <summary>
        /// Exact, case-sensitive matches. For example, "Deployed" gives Success, while "deployed"
        /// or any other value gives Inactive.
        /// </summary>
        private InfoBlockType GetBlockTypeFromBuildStatus(string status)
        {
            if (status == "Active")
                return InfoBlockType.Information;
            if (status == "Deployed")
                return InfoBlockType.Success;
            if (status == "Rejected")
                return InfoBlockType.Error;

            return InfoBlockType.Inactive;
        }
    }

    /// <summary>
    /// Lists branches only for connections whose cached status is OK, and only branches that are
    /// the default or not stale. Each row shows the branch, its commit, the first build the
    /// database returns for that connection and branch, and a modal link to create a new build.
    /// </summary>
    private async ValueTask<SimplePageControl> GetGitPanelAsync()
    {
        if (this.gitConnections.Count == 0)
        {
            return new SimplePageControl();
        }

        var table = new AhTable();

        // One try block covers every connection. An exception from any branch enumeration or
        // lookup stops all remaining rows, but rows already added stay in the table above the
        // error row.
        try
        {
            foreach (var gitInfo in this.gitConnections.Where(r => r.AhCache.ConnectionStatus == GitConnectionStatus.OK))
            {
                await foreach (var branch in gitInfo.GetBranchesAsync(default).Where(b => b.IsDefault || !b.IsStale))
                {
                    // FirstOrDefault yields null when the branch has no builds, and the row then
                    // shows "no builds".
                    var build = DB.Builds_GetBuildsWithGitInfo(this.ApplicationId, gitInfo.ConnectionName, branch.Name).FirstOrDefault();
                    object buildInfo;
                    if (build == null)
                        buildInfo = new I("no builds");
                    else
                        buildInfo = new BuildHyperlink(build);

                    table.AddRow(
                        new AhTableRow(
                            new GitBranchHyperlink(this.ApplicationId, gitInfo.ConnectionName, branch.Name),
                            new GitCommitSummary(this.ApplicationId, gitInfo.ConnectionName, branch.Commit, branch.Name),
                            buildInfo,
                            new AhTableCell(
                                new A(CreateGitBuildPage.BuildUrl(this.ApplicationId, branch.Name, branch.Commit.Hash, gitInfo.ResourceInfo.SecureResource_Id, null, null), String.Empty)
                                {
                                    Class = "icon run",
                                    Title = "Create new build",
                                }.ToModalLink()
                            ) { Style = "width: 20px; text-align: right;" }
                        )
                    );
                }
            }
        }
        catch (Exception ex)
        {
            // The error row spans the table and includes the exception message together with a
            // link to the application settings page.
            table.AddRow(
                new AhTableRow(
                    new AhTableCell(new InfoBlock($"Failed to load Git repository with the error: {ex.Message}. You may need to resync your repository using the ", new A(ApplicationAllSettingsPage.BuildUrl(this.ApplicationId), "Application Settings"), ".") { BlockType = InfoBlockType.Error, Solid = false }) { ColumnSpan = 5 }
                )
            );
        }

        // Applies only when nothing was added, either because no connection was OK or because no
        // branch qualified. After a failure the error row counts as a row, so this placeholder is
        // not added.
        if (table.Body.Rows.Count == 0)
        {
            table.AddRow(new AhTableRow(new AhTableCell("No active branches.") { ColumnSpan = 5 }));
        }

        var gitTable = new TitledContainer(new TitledContainerHeading("Active Branches", secondaryContent: new A(ListBranchesPage.BuildUrl(this.ApplicationId), "view branches")), table);

        return gitTable;
    }

    /// <summary>
    /// Returns an empty Div for package deployment. Otherwise it shows up to five deployed
    /// releases. The italic message is visible only when there are none, and the empty table is
    /// still added.
    /// </summary>
    private Element GetRecentReleasesList()
    {
        if (cfg.ReleaseUsage == ReleaseUsageSettings.PackageDeployment)
        {
            return new Div();
        }

        var results = DB.Releases_GetReleases(this.ApplicationId, "Deployed", null, maxCount: 5);

        return new TitledContainer(
                    new TitledContainerHeading(
                        "Recent Releases",
                        new A(ListReleasesPage.BuildUrl(this.ApplicationId, null, null), "view all")
                    ),
                    new AhTable(results.Select(ToAhTableRow)),
                    new I("No releases have been deployed.") { Visible = results.Count == 0 }
                );
    }

    /// <summary>
    /// Shows the model's recent active builds in a four-column table: build link, pipeline with its
    /// furthest stage in parentheses, commit, and branch. Commit and branch cells are left null
    /// when the build has no Git data.
    /// </summary>
    private Element GetRecentBuildsList()
    {
        var container = new TitledContainer(
                                new TitledContainerHeading(
                                    "Recent Builds",
                                    new A(ListBuildsPage.BuildUrl(this.ApplicationId), "all builds")
                                )
                            );
        var table = new AhTable(
                        new AhTableHeaderRow
                        {
                            "Build",
                            "Pipeline (Stage)" ,
                            "Commit",
                            "Branch",
                        });

        // The flag records whether the loop ran at all, so the placeholder row is added for an
        // empty sequence without counting it separately.
        bool anyBuilds = false;
        foreach (var build in this.model.Recent5ActiveBuilds)
        {
            anyBuilds = true;
            table.AddRow(
                new AhTableRow
                {
                    new BuildHyperlink(build),
                    new AhTableCell(build.Pipeline_Name != null ? new PipelineHyperlink(build.Application_Id, build.Pipeline_Name) : new I("none"), build.Furthest_PipelineStage_Name != null ? (" (" + build.Furthest_PipelineStage_Name + ")") : null),
                    build.GitCommit_Hash == null ? null : new GitCommitHyperlink(build),
                    build.GitBranch_Name == null ? null : new GitBranchHyperlink(build)
                });
        }

        if (!anyBuilds)
        {
            // Spans the four header columns.
            table.AddRow(new AhTableCell("No recent builds.") { ColumnSpan = 4 });
        }

        container.Controls.Add(table);

        return container;
    }

    /// <summary>
    /// Merges the model's recent build executions and stage executions into one table, sorted by
    /// start date with the newest first.
    /// </summary>
    private Element GetRecentDeploymentsList()
    {
        var container = new TitledContainer(
                                new TitledContainerHeading(
                                    "Recent Deployments",
                                    new A(ListDeploysPage.BuildUrl(this.ApplicationId.Id), "all deployments")
                                )
                            );
        
        var table = new AhTable(
                        new AhTableHeaderRow()
                        {
                            "Execution",
                            "Stage",
                            "Build",
                        }
                    );

        // Both lists are viewed as IBuildExecutionData so Concat can join them and
        // OrderByDescending can sort them by the shared start date.
        var executions = this.model.Recent5BuildExecutions.Cast<IBuildExecutionData>()
            .Concat(this.model.Recent5StageExecutions)
            .OrderByDescending(o => o.ExecutionStart_Date);

        bool anyExecutions = false;
        foreach (var execution in executions)
        {
            anyExecutions = true;
            // Stage executions show their stage name. Build executions show an italic "none". Each
            // row links to the build by release and build number.
            table.AddRow(
                new AhTableRow
                {
                    ForAhExecutionTableCell(execution),
                    execution is PipelineStageTargetExecutions_Extended stageExecution ? (object?)stageExecution.PipelineStage_Name : new I("none"),

                    new SecuredLink()
                    {
                        Href = BuildOverviewPage.BuildUrl(execution),
                        InnerText = execution.Release_Number + " #" + execution.Build_Number,
                        Tasks = new[] { BuildMasterSecuredTask.Applications_ViewApplication },
                    }
                }
            );
        }

        if (!anyExecutions)
        {
            table.AddRow(new AhTableCell("No recent deployments.") { ColumnSpan = 4 });
        }

        container.Controls.Add(table);

        return container;
    }

    /// <summary>
    /// Loads every issue for the application, keeps the ones not closed, and stops after the first
    /// five, in the order the database returns them.
    /// </summary>
    private Element GetActiveIssuesList()
    {
        var container = new TitledContainer(
                        new TitledContainerHeading(
                            "Recent Open Issues",
                            new A(ListIssuesPage.BuildUrl(this.ApplicationId), "all releases")
                        )
                    );

        var table = new AhTable();

        var issues = DB.Issues_GetIssues(this.ApplicationId)
            .Where(i => !i.Closed_Indicator)
            .Take(5);


        bool anyIssues = false;
        foreach (var issue in issues)
        {
            anyIssues = true;
            // Issues with a tracker URL link to it in a new tab. Other issues open the internal
            // issue page as a modal. The label is the tracker id, or "#" plus the issue id when
            // the tracker id is null. With no release, the hidden release link is replaced by "-",
            // and a null tracker status shows as "Open".
            table.AddRow(
                new AhTableRow
                {
                    (!string.IsNullOrEmpty(issue.IssueTracker_IssueUrl_Text) ? new Privobex.Web.Controls.SimpleHtml.A(issue.IssueTracker_IssueUrl_Text, issue.IssueTracker_IssueId_Text ?? $"#{issue.Issue_Id}") { Target = "_blank" } : new Privobex.Web.Controls.SimpleHtml.A(Pages.Issues.ViewIssuePage.BuildUrl(issue.Application_Id, issue.Issue_Id), issue.IssueTracker_IssueId_Text ?? $"#{issue.Issue_Id}").ToModalLink()),
                    new AhTableCell(
                        new SecuredLink() { Href = ReleaseOverviewPage.BuildUrl(this.ApplicationId, issue.Release_Id.GetValueOrDefault()), Tasks = new[] { BuildMasterSecuredTask.Applications_ViewApplication }, InnerText = issue.Release_Name ?? issue.Release_Number, Visible = issue.Release_Id != null },
                        issue.Release_Id == null ? "-" : ""),
                    issue.Type_Text,
                    issue.Title_Text,
                    InfoBlock.Warning(issue.IssueTracker_IssueStatus_Text ?? "Open")
                }
            );
        }

        if (!anyIssues)
        {
            // Spans the five cells that each issue row contains.
            table.AddRow(new AhTableCell("No open issues.") { ColumnSpan = 5 });
        }

        container.Controls.Add(table);

        return container;
    }
}
