/*
 * Shows the pipelines of an application, or the global shared pipelines, as boxes with validation
 * state, a draft marker, a stage timeline and the last change. CreateChildControls invalidates the
 * matching pipeline cache, loads the pipelines and checks stored temporary files to find pipelines
 * with a draft in progress. Pipelines that failed to load appear as error boxes instead. Custom
 * pipeline colors are collected into one style block in the page head. The Global flag, once
 * settled, drives the tabs, the create link and the empty-list message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[CanonicalUrl("/pipelines")]
[AllowGlobalAccess]
internal sealed class ListPipelinesPage : BuildMasterSimplePage, IApplicationHandler, IHttpAsyncHandler, IPrivilegesValidator
{
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Optional query argument that selects the global list; it is also forced on below when the
    /// application itself is global.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool Global { get; set; }

    /// <summary>
    /// The tabs below call this with an explicit true or false to switch between the application
    /// list and the global list.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId = default, bool? global = null)
    {
        return BuildMasterSimplePage.BuildUrlBase<ListPipelinesPage>(applicationId, SimplePageBase.Arg("Global", global));
    }

    protected override void CreateChildControls()
    {
        IEnumerable<PipelineLoadResults> pipelines;
        if (this.Global || this.ApplicationId.IsGlobal)
        {
            // Setting Global here, even when the page was reached through a global application id,
            // makes the tabs, the create link and the empty message below treat the page as
            // global.
            this.Global = true;
            // Invalidation comes before the load, so the read that follows does not return entries
            // cached before it.
            PipelineCache.InvalidateGlobals();
            pipelines = PipelineCache.GetGlobalPipelines(true, true);
            this.Title = "Global Pipelines";
        }
        else
        {
            this.Title = this.ApplicationId.Name + " Pipelines";
            PipelineCache.InvalidateApplication(this.ApplicationId);
            pipelines = PipelineCache.GetApplicationPipelines(this.ApplicationId, true, true);
        }

        // Temporary files are fetched once. A pipeline counts as having a draft when one file's
        // name equals the working file path built from its id.
        var temporaryFiles = Privobex.BuildMaster.Data.DB.TemporaryFiles_GetFiles(null);
        bool workingFileExists(PipelineLoadResults r) =>
            temporaryFiles.Any(f => PipelineEditorPage.GetWorkingFilePath(r.PipelineId) == f.File_Name);

        var cnt = new SimplePageControl();
        var pipelineColors = new StringBuilder();
        // This counter gives each box a distinct CSS class. It is incremented before the
        // load-failure check, so failed items also use up a number; for example, the third item is
        // p_3 even when the second failed.
        int pipelineStyleIndex = 0;

        var externalData = Pipeline.GetExternalDataForValidation(this.ApplicationId);
        foreach (var item in pipelines)
        {
            pipelineStyleIndex++;

            var p = item.Pipeline;
            if (p == null)
            {
                // The suggested remedy depends on the raft's repository type: database-backed
                // rafts are edited through the administration pages, all others in their source.
                var repo = Factory.CreateRaft(item.PipelineId.RaftId);
                var workaround = repo is DatabaseRaftRepository2 ? "navigating to Administrator > Raft Repositories, then manually deleting or editing the item." : "editing or deleting the item in Raft source's, such as the Git repository.";
                cnt.Controls.Add(InfoBox.Error(
                    new P($"There was an error loading {item.Name}: {item.Error}. "),
                    new P($"You may resolve this error by " + workaround)
                ));
                continue;
            }

            var hasFile = workingFileExists(item);

            object pipelineControl = item.Name;

            // Errors take precedence over warnings; a pipeline with 2 errors and 5 warnings shows
            // only "2 Errors Detected in Pipeline".
            var validation = item.Pipeline.ValidatePipeline(item.PipelineId, externalData);
            if (validation.Errors.Count > 0)
            {
                pipelineControl = new InfoBlock(pipelineControl) { BlockType = InfoBlockType.Error, Title = $"{validation.Errors.Count} Errors Detected in Pipeline" };
            }
            else if (validation.Warnings.Count > 0)
            {
                pipelineControl = new InfoBlock(pipelineControl) { BlockType = InfoBlockType.Warning, Title = $"{validation.Warnings.Count} Warnings Detected in Pipeline" };
            }
            // The issue-tracker badge below is shown only for non-global pipelines when the
            // current application has at least one issue tracker.
            var issueTrackersComplete = p.IsIssueTrackerInclused();

            var titledBox = new TitledBox(
                new TitledBoxHeading(new SimplePageControl(new Span("🖉 ") { Visible = hasFile, Title = "Draft in Progress" }, pipelineControl), new A(PipelineOverviewPage.BuildUrl(item.PipelineId, this.ApplicationId), "[edit]")),
                new Div(p.Description) { Class = "desc", Visible = !string.IsNullOrEmpty(p.Description) },
                new Timeline4(p),
                new Div(
                    new Div(
                        new InfoBlock("Issue Tracker Integration " + (issueTrackersComplete ? "Complete" : "Incomplete")) { BlockType = issueTrackersComplete ? InfoBlockType.Success : InfoBlockType.Warning, Solid = false, Visible = (item.PipelineId.ApplicationId.IsNotGlobal && new ApplicationModel(this.ApplicationId).IssueTrackers.Count() > 0) }
                    )
                    { Style = "padding-left: 10px;" },
                    new Div("modified ", new A(ListRaftItemVersionsPage.BuildUrl(item.PipelineId), WUtil.FormatFriendlyUserActionTime(item.ModifiedByUser, item.LastWriteTime.UtcDateTime))) { Class = "mod" }
                )
                { Style = "display: flex; justify-content: space-between;" }
            );
            // Each colored pipeline gets its own class and two rules, one for the heading
            // background with a contrasting text color and one for its control links. For example,
            // item 4 yields class p_4 and the selectors div.titled-box.p_4 h2 and
            // div.titled-box.p_4 > .controls a.
            if (!string.IsNullOrEmpty(p.Color)) {
              titledBox.Classes.Add($"p_{pipelineStyleIndex}");
              pipelineColors.Append($"div.titled-box.p_{pipelineStyleIndex} h2 {{ color: {WUtil.GetContrastingTextColor(p.Color)}; background-color: {p.Color}; }} ");
              pipelineColors.Append($"div.titled-box.p_{pipelineStyleIndex} > .controls a {{ color: {WUtil.GetContrastingTextColor(p.Color)}; }} ");
            }
            cnt.Controls.Add(titledBox);
        }

        // The style block is added only if at least one pipeline has a color.
        if (pipelineColors.Length > 0)
        {
            this.HeadContent.Add(new StyleBlock(pipelineColors.ToString()));
        }

        // Error boxes count as controls, so this message appears only when no pipelines were
        // returned at all.
        if (cnt.Controls.Count == 0)
        {
            if (this.Global)
            {
                cnt.Controls.Add(new P("There are no global pipelines."));
            }
            else
            {
                cnt.Controls.Add(new P("There are no pipelines in this application."));
            }
        }

        // Application pages get a banner with a Settings link; the global application gets the
        // administration banner instead.
        object appBanner =
          !this.ApplicationId.IsGlobal
          ? new BuildMasterBanner(this.ApplicationId, "Pipelines")
          {
              { "Settings", ApplicationAllSettingsPage.BuildUrl(this.ApplicationId) }
          }
          : new Controls.SimpleAdministrationBanner("Global Pipelines");

        // The tabs are hidden for the global application. The Create Pipeline link passes the
        // current Global flag and is secured by the manage-pipeline task for this application.
        this.MainContent.Add(
            appBanner,
            new ContentContainer(
                new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControlsOrDefault(
                  InfoBox.Info("A pipeline is used to build and deploy through a number of different stages, each with checks and optional approvals.")
                ),
                new TabsAndButtonContainer(
                    new SolidTabs(
                      new Tab("Application", BuildUrl(this.ApplicationId, false), !this.Global),
                      new Tab("Global (Shared)", BuildUrl(this.ApplicationId, true), this.Global)
                    )
                    { Visible = !this.ApplicationId.IsGlobal },
                    new MultiButtonLink(
                      new A(CreatePipelinePage.BuildUrl(this.ApplicationId, this.Global), "Create Pipeline").ToModalLink().ToSecuredLink(BuildMasterSecuredTask.Pipelines_ManagePipeline, this.ApplicationId)
                    )
                ),
                cnt
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/pipelines/listpipelinespage.cs.css"));
        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("/pages/pipelines/listpipelinespage.cs.darkmode.css"));
        }
    }
}
