/*
 * Lists release templates stored as raft items, either for one application or for the shared
 * global scope, with tabs to switch between the two. CreateChildControls picks the scope, parses
 * each raft item into a template and keeps any per-item error instead of failing the page. It then
 * builds one table row per item and places the table under a banner, a warning box and the create
 * controls. The manage permission only toggles whether the delete and create controls are visible.
 * A static Ajax method writes a default template for an application, and GetPipelineBlock turns a
 * template's pipeline name into a link.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates;

[CanonicalUrl("/release-templates")]
[SecuredTaskRequired(BuildMasterSecuredTask.Releases_ViewRelease)]
[PageTitle("Release Templates")]
[AllowGlobalAccess]
internal sealed class ListReleaseTemplatesPage : BuildMasterSimplePage, IApplicationHandler, ISecuredByApplicationShim
{
  public ApplicationId ApplicationId { get; set; }

  [QueryStringArgument(IsOptional = true)]
  public bool Global { get; set; }

  public static string BuildUrl(ApplicationId applicationId = default, bool global = false) => BuildUrlBase<ListReleaseTemplatesPage>(applicationId, Arg(nameof(Global), (object)global));

  /// <summary>
  /// Gives the application-scoped security check this page's application id through the shim
  /// interface.
  /// </summary>
  int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

  protected override void CreateChildControls()
  {
    // The global scope wins if either the route id is global or the Global query flag is set, so
    // application 5 with Global=true lists the shared templates.
    ApplicationId appIdInContext = this.ApplicationId.IsGlobal || this.Global ? ApplicationId.Global : this.ApplicationId;

    var loadedItems = RaftItems.GetItems(appIdInContext, RaftItemType.ReleaseTemplate)
      .Select(data =>
      {
        // Parse failures, whether reported in the result's Error or thrown, become rows with an
        // error message, so one broken item cannot stop the rest of the list from rendering.
        try
        {
          var results = ReleaseTemplate.LoadFromRaftItem(data);
          return (raftItem: data, releaseTemplate: results.ReleaseTemplate, error: results.Error);
        }
        catch (Exception ex)
        {
          return (raftItem: data, releaseTemplate: null, error: ex.Message);
        }
      })
      .ToList();

    // Temporary files are fetched once and then matched against each item's working-file path to
    // mark templates that have an unsaved draft.
    var temporaryFiles = DB.TemporaryFiles_GetFiles();

    // The permission is checked against the route's ApplicationId, not the resolved scope.
    var canManage = this.User.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, null, (int?)this.ApplicationId);

    // A row whose template failed to load shows the item name with the error as a hover title and
    // "-" for the pipeline. A loaded template shows a draft marker, a secured link to its overview
    // and a pipeline cell. The modified cell becomes a link to the version list only when the item
    // supports versioning.
    var table = new StyledTable(
      new StyledTableHeaderRow("Name", "Pipeline", "Last Modified", ""),
      from t in loadedItems
      let raftItem = t.raftItem
      let hasDraft = temporaryFiles.Any(f => ReleaseTemplateEditorPageBase.GetWorkingFilePath(raftItem.RaftItemId) == f.File_Name)
      let modifiedBy = WUtil.FormatFriendlyUserActionTime(
        raftItem.ModifiedByUser,
        raftItem.LastWriteTime.UtcDateTime,
        DateTimeFormat.FullDateTimeWithSeconds
      )
      let modifiedByElement = raftItem.SupportsVersioning
        ? (object)new A(ListRaftItemVersionsPage.BuildUrl(raftItem.RaftItemId), modifiedBy)
        : modifiedBy
      select t.releaseTemplate == null
        ? (StyledTableRow)new(
          new object[]
          {
            InfoBlock.Error(
              new Span(t.raftItem.Name)
                .WithAttribute("title", "Error: " + t.error)
            ),
            "-",
            modifiedByElement,
            new ActionButtonContainer(new SmallDeleteButton { Href = DeleteReleaseTemplatePage.BuildUrl(t.raftItem.RaftItemId), Visible = canManage })
          }
        )
        : new StyledTableRow(
          new StyledTableCell(
            new Span("🖉 "){ Visible = hasDraft, Title = "Draft in Progress"},
            new A(ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, t.raftItem.RaftItemId), t.raftItem.GetScopedName(appIdInContext)).ToSecuredLink(BuildMasterSecuredTask.Releases_ManageRelease, appIdInContext)
          ),
          GetPipelineBlock(t.releaseTemplate, appIdInContext),
          modifiedByElement,
          new ActionButtonContainer(new SmallDeleteButton { Href = DeleteReleaseTemplatePage.BuildUrl(t.raftItem.RaftItemId), Visible = canManage })
        ),
      new StyledTableRow(new StyledTableCell("There are no release templates.") { ColumnSpan = 4 })
      {
        // Errored items count too, so the empty-state row appears only when the scope holds no
        // raft items at all.
        Visible = loadedItems.Count == 0
      }
    );

    this.MainContent.Add(
      new BuildMasterBanner(
        this.ApplicationId,
        this.Title
      )
      {
        { "Settings", ApplicationAllSettingsPage.BuildUrl(this.ApplicationId) }
      },
      new ContentContainer(
        new InfoBox(
          InfoBoxType.Warning,
          new P(
            "Release Templates were deprecated in BuildMaster 2022, as you can now add variable prompts to pipelines. See ",
            PrivobexDocsLink.BuildMaster22UpgradeNotes("BuildMaster 2022 Upgrade Notes"),
            "."
          ),
          new ActionButtonContainer(
            new ButtonLink(MigrateReleaseTemplatesPage.BuildUrl(), "Learn More & Migrate to Pipelines").ToModalLink()
          )
        ),
        new SolidTabs(
          new Tab("Application", BuildUrl(this.ApplicationId, @global: false), !this.Global),
          new Tab("Global (Shared)", BuildUrl(this.ApplicationId, @global: true), this.Global)
        )
        {
          // When the page is already in the global scope, there is no application to switch to, so
          // the tabs are hidden.
          Visible = !this.ApplicationId.IsGlobal
        },
        new TitledContainer(
          new TitledContainerHeading(
            "All Release Templates",
            new ActionButtonContainer(
              new ModalHyperLink(CreateReleaseTemplatePage.BuildUrl(appIdInContext), "create")
            )
            {
              Visible = canManage
            }
          ),
          table
        ),
        new ActionButtonContainer(new OpenModalButtonLink(CreateReleaseTemplatePage.BuildUrl(appIdInContext), "Create Release Template"))
        {
          Visible = canManage
        }
      )
    );
  }

  /// <summary>
  /// Creates a template named from the application's configured default name, falling back to
  /// "Default". It points at the first non-deleted application pipeline, or at "Release" when there
  /// is none, and stores it as indented JSON with pipeline override restricted.
  /// </summary>
  [AjaxMethod]
  private static async Task CreateDefaultTemplate(int appId)
  {
    string name = AH.CoalesceString(ApplicationConfiguration.TryCreate(appId)?.DefaultReleaseTemplateName, "Default");
    var defaultPipeline = PipelineCache.GetApplicationPipelines(appId, false, includeDeleted: false).FirstOrDefault();

    await RaftItems.WriteItemAsync(
      RaftItemType.ReleaseTemplate,
      appId,
      name,
      JsonConvert.SerializeObject(new ReleaseTemplate { Name = name, Pipeline = defaultPipeline?.Name ?? "Release", RestrictOverridePipeline = true }, Formatting.Indented)
    );
  }

  /// <summary>
  /// If the pipeline name cannot be parsed into a pipeline id for this scope, the cell is left as
  /// empty HTML instead of showing a link.
  /// </summary>
  private static object GetPipelineBlock(ReleaseTemplate obj, ApplicationId applicationId) => RaftItemId.TryParse(RaftItemType.Pipeline, applicationId, obj.Pipeline) is RaftItemId pipelineId
    ? (object)new PipelineHyperlink(pipelineId)
    : new LiteralHtml();

  /// <summary>
  /// Adds the stylesheet that belongs to this page.
  /// </summary>
  protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/releasetemplates/listreleasetemplatespage.cs.css"));
}
