/*
 * Shows a modal form where one application either inherits the system-level artifact storage
 * setting or overrides it to enabled or disabled, and where its raft can be changed. The form is
 * built from the application's stored configuration and cached record. Hideable sections show the
 * storage fields only when the override is enabled. On save, the choices are serialized back into
 * the application record together with its other current fields.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensions.PackageSources;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.ProGet;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications;

/// <summary>
/// Opens as a modal and requires the Applications_ManageApplication task; the page is secured per
/// application.
/// </summary>
[ModalPage]
[PageTitle("Configure Artifact & Component Hosting")]
[CanonicalUrl("/administration/artifacts/application-configuration")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
internal sealed class ConfigureApplicationArtifactSettingsPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Bound from the id query-string argument; every lookup and the final edit use this value.
    /// </summary>
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Produces the URL that carries the application id, which the page reads back into
    /// ApplicationId.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId)
    {
        return HttpArgumentProvider.BuildUrl<ConfigureApplicationArtifactSettingsPage>(
            Arg(nameof(ApplicationId), applicationId));
    }

    protected override async Task CreateChildControlsAsync()
    {
        Applications_Extended application;

        // Clearing the cache before the read makes the form start from the stored application
        // rather than a cached copy.
        ApplicationCache.Invalidate();
        application = ApplicationCache.GetApplication(this.ApplicationId);

        ApplicationConfiguration appConfig = ApplicationConfiguration.TryCreate(this.ApplicationId);
        // Maps the stored mode to one of three choices: Disabled selects "unincluse", FileSystem
        // or ProGetAssetDirectory selects "incluse", and no configuration or no mode selects the
        // system-level option.
        var ddlSettings = new Select(new Option("Use system-level configuration", ""), new Option("Override: Enable for this application", "incluse"), new Option("Override: Disable for this application", "unincluse"))
        {
            SelectedValue = appConfig?.ArtifactStorageMode is not null ? (appConfig.ArtifactStorageMode.Value == ArtifactStorageMode.Disabled ? "unincluse" : "incluse") : "",
        };

        var ddlStorageMode = new Select(
            new Option("File system (default)", ArtifactStorageMode.FileSystem.ToString()),
            new Option("ProGet Asset Directory", ArtifactStorageMode.ProGetAssetDirectory.ToString())
        )
        {
            SelectedValue = appConfig?.ArtifactStorageMode.ToString()
        };

        // Each asset source becomes an option, and the request's cancellation token is passed to
        // both the query and the list building.
        var resources = await AssetSourceId.GetAllAssetSourcesAsync(cancellationToken: Context.CancellationToken).Select(s => new Option(s.ToString())).ToListAsync(Context.CancellationToken);
        var ddlResource = new Select(resources) { SelectedValue = appConfig?.ArtifactAssetSourceId };
        // The dropdown and the error box below are complementary: with zero sources the dropdown
        // is hidden and the box pointing to ProGet connections is shown.
        ddlResource.Visible = ddlResource.Items.Count > 0;
        var divAssetsMissing = new InfoBox(
            InfoBoxType.Error,
            "No ProGet Asset Directories found. You need to ",
            new A(ProGetConnectionsOverviewPage.BuildUrl(), "connect to a ProGet instance")
            {
                Target = "_blank"
            },
            " with an asset directory before configuring this storage mode."
        ) { Visible = !ddlResource.Visible };

        // Preselects the application's current raft; the field is shown only when more than one
        // raft exists.
        var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Name))) { SelectedValue = application.Raft_Name };

        this.MainContent.Add(
            new SlimFormField
            {
                Label = "Artifact settings:",
                Controls =
                {
                    ddlSettings
                }
            },
              new Hideable(new Div
              {
                  Controls =
                  {
                      new SlimFormField
                      {
                          Label = "Artifact storage:",
                          Controls =
                          {
                              ddlStorageMode,
                              new SimpleServerValidator(() => {
                                  // Only the ProGet choice can fail here, and only when no asset
                                  // sources exist; file-system storage always passes.
                                  if (ddlStorageMode.SelectedValue == ArtifactStorageMode.ProGetAssetDirectory.ToString())
                                  {
                                      if (ddlResource.Items.Count == 0)
                                          return new ValidationResults(false, "You need to create an Asset Directory resource.");
                                  }
                                  return true;
                              })
                          }
                      },
                      new Hideable(new SlimFormField {
                          Label = "Asset directory:",
                          Controls =
                          {
                              ddlResource,
                              divAssetsMissing
                          }
                      }){
                          // Exactly one of the asset-directory and disk-path fields is visible,
                          // depending on the storage mode selected.
                          Hideable.ShowIf(ddlStorageMode, ArtifactStorageMode.ProGetAssetDirectory.ToString()),
                      },
                      new Hideable(new SlimFormField {
                          Label = "Disk path:",
                          Controls =
                          {
                              BuildMasterConfig.Artifacts.BasePath
                          }
                      }){
                          // The disk path shown is the system-level base path and cannot be edited
                          // on this page.
                          Hideable.ShowIf(ddlStorageMode, ArtifactStorageMode.FileSystem.ToString()),
                      }
                  }
              }){ Hideable.ShowIf(ddlSettings, "incluse") },
            new SlimFormField { Label = "Raft:", Controls = { ddlRafts }, HelpText = "Updating an application's raft will not move contents to the new raft; change with caution.", Visible = ddlRafts.Items.Count > 1 },
            new ActionButtonContainer(
                new PostBackButtonLink("Save Changes", () =>
                {
                    // The application is re-read at save time because the edit call rewrites name,
                    // description, group and scheme, so current values must be passed back.
                    ApplicationCache.Invalidate();
                    var currentApplication = ApplicationCache.GetApplication(this.ApplicationId);

                    // A null configuration means TryCreate found none; a new one lets the override
                    // be saved anyway.
                    if (appConfig == null) appConfig = new ApplicationConfiguration();
                    if (ddlSettings.SelectedValue == "incluse")
                    {
                        // Any value other than the ProGet option is stored as FileSystem.
                        appConfig.ArtifactStorageMode = ddlStorageMode.SelectedValue == ArtifactStorageMode.ProGetAssetDirectory.ToString() ? ArtifactStorageMode.ProGetAssetDirectory : ArtifactStorageMode.FileSystem;
                        appConfig.ArtifactAssetSourceId = ddlResource.SelectedValue;
                    }
                    else if (ddlSettings.SelectedValue == "unincluse")
                    {
                        // Disabling clears the asset source, since no storage is used.
                        appConfig.ArtifactStorageMode = ArtifactStorageMode.Disabled;
                        appConfig.ArtifactAssetSourceId = null;
                    }
                    else
                    {
                        // A null mode means the application follows the system-level
                        // configuration.
                        appConfig.ArtifactStorageMode = null;
                        appConfig.ArtifactAssetSourceId = null;
                    }
                    // The serialized configuration and the raft go into one edit; the `??` keeps
                    // the current raft name when the left side yields null.
                    Data.DB.Applications_EditApplication(this.ApplicationId, currentApplication.Application_Name, currentApplication.Application_Description, currentApplication.ApplicationGroup_Id, null, currentApplication.BuildNumber_Scheme_Name, appConfig.SerializeToPersistedObjectXml(), AH.NullIf(ddlRafts.SelectedValue, string.Empty) ?? currentApplication.Raft_Name);
                    // Invalidated again so later reads see the new configuration and raft.
                    ApplicationCache.Invalidate();
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
