/*
 * Renders a page that lists applications by application group, with each row showing the latest
 * builds placed on the stages of their pipelines. Query-string arguments for group, build status
 * and activity age narrow both the build query and the rows shown. CreateChildControls refreshes
 * the application cache, builds the filter dropdowns and calls CreateByPipeline, whose local
 * functions RenderApp and GetItem share a per-application dictionary of pipeline timelines.
 * Pipeline colour rules collect in a StringBuilder and go into the head content only when at least
 * one was written. Static helpers map build status names to icons and status types and render
 * links only for users allowed to follow them.
 */
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages;

[PageTitle("Applications (By Pipeline)")]
[CanonicalUrl("/all-applications")]
internal sealed class AllApplicationsPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Null means no group filter; when set it is passed to the build query and also used to keep
    /// only applications in that group.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? ApplicationGroupId { get; set; }
    /// <summary>
    /// Only "Failed Only" and "Successful Only" remove builds; RenderApp treats any non-null value
    /// as filtered mode and hides applications that have no builds.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? BuildStatus { get; set; }
    /// <summary>
    /// A day count; applications whose newest build activity is older than this are left out.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? ActiveDays { get; set; }

    /// <summary>
    /// Carries only the group filter, so status and activity settings are not kept in links built
    /// here.
    /// </summary>
    public static string BuildUrl(int? applicationGroupId = null) => HttpArgumentProvider.BuildUrl<AllApplicationsPage>(
        Arg(nameof(ApplicationGroupId), applicationGroupId)
    );

    /// <summary>
    /// Used by the sibling listing pages too: the tab whose page type matches is shown as selected,
    /// and the group filter travels to the two deployment tabs but not to the deactivated one.
    /// </summary>
    public static TabsAndButtonContainer GetTabsAndButtonContainer(BuildMasterSimplePage page)
    {
        // Any other page type makes both casts yield null, so the tabs carry no group.
        var appGroupId = (page as AllApplicationsPage)?.ApplicationGroupId ?? (page as AllApplicationsByEnvironmentsPage)?.ApplicationGroupId;

        return new TabsAndButtonContainer(
            new HollowTabs(
                new Tab("Deployments to Pipelines", BuildUrl(appGroupId), page is AllApplicationsPage),
                new Tab("Deployments to Environment", AllApplicationsByEnvironmentsPage.BuildUrl(appGroupId), page is AllApplicationsByEnvironmentsPage),
                new Tab("Deactivated Applications", AllApplicationsByInactivePage.BuildUrl(), page is AllApplicationsByInactivePage)
            ),
            new ButtonLink(CreateApplicationPage.BuildUrl(), "Create Application").ToModalLink().ToSecuredLink(BuildMasterSecuredTask.Applications_ManageApplication)
        );
    }

    protected override void CreateChildControls()
    {
        // The cache is invalidated before reading so the page shows current applications; inactive
        // ones are included so the empty-system message appears only when no application exists at
        // all.
        ApplicationCache.Invalidate();
        var applications = ApplicationCache.GetApplications(returnInactive: true);
        if (applications.Count == 0)
        {
            this.MainContent.Add(
                new Banner("Applications"),
                new ContentContainer(
                    InfoBox.Info(
                        new P("There are no applications configured in the system."),
                        new ButtonLink(CreateApplicationPage.BuildUrl(), "Create Application").ToModalLink().ToSecuredLink(BuildMasterSecuredTask.Applications_ManageApplication)
                    )
                )
            );
        }
        else
        {
            // load this first and close it to reduce connection count from DB that this page uses
            var groups = DB.ApplicationGroups_GetApplicationGroups().ToSortedList(g => g.ApplicationGroup_Id);

            // Options are sorted by the full name including parent groups, while each value is the
            // group id that binds to ApplicationGroupId; "any" posts an empty value.
            var groupList = new Select(
                new Option("any", string.Empty),
                groups.Values.Select(g => new
                    {
                        g,
                        name = g.NameWithParentGroups
                    })
                    .OrderBy(a => a.name)
                    .Select(a => new Option(a.name, a.g.ApplicationGroup_Id.ToString()))
            );

            var statusList = new Select(
                new Option("any", string.Empty),
                new Option("Failed Only", "Failed Only"),
                new Option("Successful Only", "Successful Only")
            );

            // Values are day counts bound to ActiveDays; the empty value means no age limit.
            var dateList = new Select(
                new Option("All Activity", ""),
                new Option("30 Days", "30"),
                new Option("90 Days", "90"),
                new Option("1 Year", "365"),
                new Option("2 Years", "730")
            );

            // The content is built before the filter because SimpleFilter wraps it.
            var content = this.CreateByPipeline();

            // The group, status and activity selectors are wired to query-string arguments here.
            var filterLayout = new SimpleFilter(content);
            // These keys match the query-string property names, which is how a selection reaches
            // ApplicationGroupId, BuildStatus and ActiveDays.
            filterLayout.Add("ApplicationGroupId", groupList);
            filterLayout.Add("BuildStatus", statusList);
            filterLayout.Add("ActiveDays", dateList);

            this.HeadContent.Add(filterLayout);
            this.MainContent.Add(
                new Banner("Applications",
                    new BannerSection("Group:", groupList),
                    new BannerSection("Status:", statusList),
                    new BannerSection("Activity:", dateList)
                ),
                new ContentContainer(
                    GetTabsAndButtonContainer(this),
                    content
                )
            );
        }
    } 

    /// <summary>
    /// No check is done here; links are gated one by one through GetInfoItem and ToSecuredLink.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }


    private Element CreateByPipeline()
    {
        // Builds are filtered by status and then indexed by application; "Failed Only" keeps only
        // builds whose status maps to Failed, that is "Rejected". The lookup gives an empty
        // sequence for applications without builds, which RenderApp tests.
        var builds = DB.Applications_GetLatestPipelineBuilds(this.ApplicationGroupId)
            .Where(b => this.BuildStatus switch
            {
                "Failed Only" => ctlStatusType(b.BuildStatus_Name) == Privobex.BuildMaster.Web.Controls.StatusType.Failed,
                "Successful Only" => ctlStatusType(b.BuildStatus_Name) == Privobex.BuildMaster.Web.Controls.StatusType.Success,
                _ => true
            })
            .ToLookup(b => b.Application_Id);

        // Only active applications are listed, grouped by full group name; applications with no
        // group, or whose group is not found in the cache, share the null key.
        var appGroups = ApplicationCache.GetApplications(returnInactive: false)
            .Where(a => !this.ApplicationGroupId.HasValue || ApplicationCache.IsMemberOfGroup(a, this.ApplicationGroupId.Value))
            .GroupBy(a => a.ApplicationGroup_Id.HasValue ? ApplicationCache.GetGroup(a.ApplicationGroup_Id.Value)?.NameWithParentGroups : null);


        // Filled by RenderApp as it meets coloured pipelines.
        StringBuilder pipelineColorCss = new();

        var containerDiv = new Div { Class = "all-applications-pipeline-view"};
        foreach (var appGroup in appGroups)
        {
            var table = new AhTable();
            foreach (var app in appGroup)
            {
                var row = RenderApp(app);
                if (row != null)
                    table.AddRow(row);
            }

            // A group whose applications were all dropped by RenderApp adds nothing.
            if (table.Body.Rows.Count == 0)
                continue;

            // Applications without a named group go in an untitled box.
            if (appGroup.Key == null)
                containerDiv.Controls.Add(new BorderBox(table));
            else
                containerDiv.Controls.Add(new TitledContainer(appGroup.Key, table));
        }

        // Shown when every group was skipped, including when no active application matches.
        if (containerDiv.Controls.Count == 0)
            containerDiv.Controls.Add(InfoBox.Info("No Deployments were found for the specified filters."));

        if (pipelineColorCss.Length > 0)
            this.HeadContent.Add(new StyleBlock(pipelineColorCss.ToString()));

        return containerDiv;

        // Returns null to leave the application out; with no builds it lays out empty timelines
        // for configured pipelines, otherwise it fills stages from the builds.
        AhTableRow? RenderApp(Applications_Extended app)
        {
            // Keyed by pipeline name, ignoring case; filled here for the no-build case or lazily
            // by GetItem.
            var appPipelineControls = new Dictionary<string, (Pipeline Pipeline, Timeline4 Control)>(StringComparer.OrdinalIgnoreCase);

            if (!builds[app.Application_Id].Any())
            {
                // Continues only when both ActiveDays and BuildStatus are null.
                if (!(!this.ActiveDays.HasValue && this.BuildStatus == null))
                    return null; // only show apps with no builds in unfiltered mode

                foreach (var p in PipelineCache.GetApplicationPipelines(app.Application_Id))
                {
                    if (p.Pipeline == null)
                        continue;

                    var ap = new Timeline4();
                    foreach (var stage in p.Pipeline.Stages)
                    {
                        var item = new Timeline4.Timeline4Item(p.Pipeline, stage)
                        {
                            SeparatorImageSrc = null
                        };
                        ap.Add(item);
                    }
                    // A null name becomes the empty key; Dictionary.Add throws if two pipelines
                    // have the same name ignoring case.
                    appPipelineControls.Add(p.Name ?? "", (p.Pipeline, ap));
                }

                // No usable pipeline either, so a warning replaces the timeline.
                if (appPipelineControls.Count == 0)
                    return new AhTableRow(
                        new ApplicationIcon(app, ApplicationIconSize.Icon64),
                        new A(app.Application_Name) { Href = ApplicationOverviewPage.BuildUrl(app.Application_Id) },
                        InfoBox.Warning("This application has no active builds or pipelines")
                    );
            }
            else
            {
                // Starts at the minimum so the first build date always replaces it.
                var maxLastUpdated = DateTime.MinValue;

                foreach (var build in builds[app.Application_Id])
                {
                    var item = GetItem(build);
                    if (item == null)
                        continue; // skip if stage was removed from pipeline   

                    // Falls back to creation date, then to 1970-01-01, so a build with neither
                    // date counts as long inactive.
                    var lastUpdated = (build.Latest_Execution_Date ?? build.CreatedOn_Date ?? new DateTime(1970, 1, 1));
                    if (lastUpdated > maxLastUpdated)
                        maxLastUpdated = lastUpdated;

                    // For example Release_Name null, Release_Number "1.2" and Build_Number "5"
                    // give "1.2 #5"; with both release values null the text is "#5".
                    var buildText = (!string.IsNullOrWhiteSpace(build.Release_Name ?? build.Release_Number) // release name and number
                            ? (build.Release_Name ?? build.Release_Number) + " #"
                            : "#") + build.Build_Number;

                    // Each build adds two entries to its furthest stage: the build link with a
                    // status icon, then the date linked to its latest execution.
                    item.Add(
                        new Li(
                            new InfoBlock(ctlReleaseIcon(build.BuildStatus_Name),
                                GetInfoItem(
                                    buildText,
                                    BuildOverviewPage.BuildUrl(build),
                                    BuildMasterSecuredTask.Builds_ViewBuild,
                                    app.Application_Id
                                )
                            )
                            {
                                Title = buildText,
                                Style="background-image: none; padding-left: 8px;"
                            }
                        )
                    );
                    // Without an execution the date links to "#".
                    item.Add(
                        new Li(
                            GetInfoItem(
                                WUtil.FormatUtcDateTime(lastUpdated),
                                build.Latest_Execution_Id != null
                                    ? ExecutionDetailsPage.BuildUrl(build.Latest_Execution_Id.Value)
                                    : "#",
                                BuildMasterSecuredTask.Executions_ViewExecution,
                                app.Application_Id
                            )
                        )
                    );

                    var masterStatus = ctlStatusType(build.BuildStatus_Name);
                    // A stage keeps the highest status among its builds; unmapped statuses (null)
                    // leave it unchanged, and the comparison follows the StatusType enum order.
                    item.Status = masterStatus.HasValue && masterStatus > item.Status ? masterStatus.Value : item.Status;
                }

                // For example ActiveDays 30 and a newest build 45 days ago give 30 < 45, so the
                // row is dropped; if every build was skipped, maxLastUpdated stays at the minimum
                // and the row is dropped too.
                if (this.ActiveDays is int activeDays)
                {
                    // skip apps that are not active
                    var daysSinceLastBuild = (DateTime.UtcNow - maxLastUpdated).TotalDays;
                    if (activeDays < daysSinceLastBuild)
                        return null;
                }

                // skip apps that didn't get any controls (because pipelines were removed)
                if (appPipelineControls.Count == 0)
                    return null;
            }

            // With several pipelines each timeline gets a titled box, which is where the colour
            // applies; a single pipeline is added bare.
            var appCell = new AhTableCell();
            if (appPipelineControls.Count > 1)
            {
                foreach (var kvp in appPipelineControls.Values)
                {
                    var pipeline = kvp.Pipeline;
                    var ap = kvp.Control;

                    var stageCount = ap.Items.Count;
                    var pipelineBox = new TitledBox(new TitledBoxHeading(new Div(pipeline.Name)) { Title = pipeline.Name }, ap);
                    if (!string.IsNullOrEmpty(pipeline.Color))
                    {
                        // The class combines application id and stage count, e.g. application 7
                        // with 4 stages gives "p_7_4", so the rules below target only this box.
                        pipelineBox.Classes.Add($"p_{app.Application_Id}_{stageCount}");

                        // each stage has a different width, so color CSS must be customized per pipeline and stage
                        pipelineColorCss.Append($"div.titled-box.p_{app.Application_Id}_{stageCount} h2 {{ color: {WUtil.GetContrastingTextColor(pipeline.Color)}; background-color: {pipeline.Color}; }} ");
                        pipelineColorCss.Append($"div.titled-box.p_{app.Application_Id}_{stageCount} > .controls a {{ color: {WUtil.GetContrastingTextColor(pipeline.Color)}; }} ");
                    }

                    appCell.Controls.Add(pipelineBox);
                }
            }
            else
            {
                // only one pipeline? no extra markup needed
                appCell.Controls.Add(appPipelineControls.Values.First().Control);
            }

            return new AhTableRow(
                new ApplicationIcon(app, ApplicationIconSize.Icon64),
                new A(app.Application_Name) { Href = ApplicationOverviewPage.BuildUrl(app.Application_Id) },
                appCell
            );

            // Resolves the build's pipeline and furthest stage, creates the pipeline's timeline on
            // first use, and returns the item for that stage; null when the pipeline or stage no
            // longer exists.
            Timeline4.Timeline4Item? GetItem(Builds_Extended build)
            {
                var pipeline = PipelineCache.GetPipeline(build.Application_Id, build.Pipeline_Name).Pipeline;
                if (pipeline == null)
                    return null; // skip if pipeline was removed

                var stage = pipeline.TryGetStage(build.Furthest_PipelineStage_Name);
                if (stage == null)
                    return null; // skip if stage was removed from pipeline

                if (!appPipelineControls.TryGetValue(build.Pipeline_Name ?? string.Empty, out var pc))
                {
                    var ap = new Timeline4();
                    foreach (var s in pipeline.Stages)
                    {
                        var item = new Timeline4.Timeline4Item(pipeline, s)
                        {
                            SeparatorImageSrc = null
                        };
                        ap.Add(item);
                    }
                    pc = (
                        Pipeline: pipeline,
                        Control: ap
                    );
                    appPipelineControls.Add(build.Pipeline_Name ?? string.Empty, pc);
                }

                // Timeline items are added in pipeline.Stages order, so the stage index picks the
                // matching item.
                return pc.Control.Items[pipeline.Stages.IndexOf(stage)];
            }
        }
    }

    /// <summary>
    /// "Active" and "Deployed" show success, "Rejected" shows an error, and any other status gets
    /// the Binary icon.
    /// </summary>
    internal static InfoBlockType ctlReleaseIcon(string status)
    {
        return status switch
        {
            "Active" => InfoBlockType.Success,
            "Deployed" => InfoBlockType.Success,
            "Rejected" => InfoBlockType.Error,
            _ => InfoBlockType.Binary,
        };
    }
    /// <summary>
    /// Returns null for statuses other than these three, which leaves a stage status unchanged and
    /// fails both status filters.
    /// </summary>
    internal static Privobex.BuildMaster.Web.Controls.StatusType? ctlStatusType(string status)
    {
        return status switch
        {
            "Active" => Privobex.BuildMaster.Web.Controls.StatusType.Success,
            "Deployed" => Privobex.BuildMaster.Web.Controls.StatusType.Success,
            "Rejected" => Privobex.BuildMaster.Web.Controls.StatusType.Failed,
            _ => null
        };
    }

    /// <summary>
    /// Gives a link only when the current user may do the task for this application; otherwise the
    /// text is shown without a link.
    /// </summary>
    internal static ISimpleControl GetInfoItem(string text, string url, BuildMasterSecuredTask task, int applicationId)
    {
        if (WebUserContext.CanPerformTask(task, applicationId: applicationId))
            return new A(text) { Href = url };
        else
            return new LiteralHtml(text ?? string.Empty, true);
    }

    /// <summary>
    /// The dark-mode stylesheet is added after the base one when dark mode is on.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        IncludeClientResource(new StylesheetResource("~/Pages/AllApplicationsPage.css"));
        if (this.IsDarkModeEnabled)
            IncludeClientResource(new StylesheetResource("~/Pages/AllApplicationsPage.darkmode.css"));
    }
}
