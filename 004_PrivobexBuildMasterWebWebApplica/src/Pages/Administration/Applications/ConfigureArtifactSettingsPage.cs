/*
 * Shows a modal form for the system-wide artifact settings: whether artifacts are enabled, whether
 * they are stored on the file system or in a ProGet asset directory, and the base disk path.
 * Controls start from the current BuildMasterConfig.Artifacts values. Hideable sections and
 * warnings follow the checkbox and the storage-mode dropdown. A server validator checks the chosen
 * mode before save, and the save writes mode, asset source and path straight back to the
 * configuration.
 */
using System.Linq;
using System.Threading.Tasks;
using SDK = Privobex.Extensions.PackageSources;
using Privobex.BuildMaster.Artifacts;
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

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications;

/// <summary>
/// Opens as a modal and requires the Admin_ConfigureBuildMaster task.
/// </summary>
[ModalPage]
[PageTitle("Configure Artifacts Settings")]
[CanonicalUrl("/administration/artifacts/configuration")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class ConfigureArtifactSettingsPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureArtifactSettingsPage>();

    protected override async Task CreateChildControlsAsync()
    {
        // Checked for every mode except Disabled.
        var chkEnableArtifacts = new AhCheckboxInput("Allow artifacts to be created on builds") { Checked = BuildMasterConfig.Artifacts.Mode != ArtifactStorageMode.Disabled };
        var txtArtifactsBasePath = new AhTextInput { Value = BuildMasterConfig.Artifacts.BasePath! };
        // The option values are enum names, so the configured mode's name selects the matching
        // option.
        var ddlStorageMode = new Privobex.Web.Controls.SimpleHtml.Select(
            new Option("File system (default)", ArtifactStorageMode.FileSystem.ToString()),
            new Option("ProGet Asset Directory", ArtifactStorageMode.ProGetAssetDirectory.ToString())
        ) { SelectedValue = BuildMasterConfig.Artifacts.Mode.ToString() };

        // Each known asset source becomes an option; the request's cancellation token is passed to
        // both the query and the list building.
        var resources = await Privobex.Extensions.PackageSources.AssetSourceId.GetAllAssetSourcesAsync(cancellationToken: Context.CancellationToken).Select(s => new Option(s.ToString())).ToListAsync(Context.CancellationToken);
        var ddlResource = new Privobex.Web.Controls.SimpleHtml.Select(resources) { SelectedValue = BuildMasterConfig.Artifacts.AssetSourceId! };
        // With no sources the dropdown is hidden and the error box linking to ProGet connections
        // is shown in its place.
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

        // Exactly one warning shows at a time: the move warning while enabled, the
        // disabled-feature warning while unchecked.
        this.MainContent.Add(
            new Hideable(InfoBox.Warning(
                "Changing storage options will ",
                new B("not"),
                " move artifact files; unless you move these files, you will get errors when downloading or deploying existing artifacts."
            )) { Hideable.ShowIfChecked(chkEnableArtifacts) },
            new Hideable(InfoBox.Warning("When this feature is disabled, new artifacts cannot be created; however, existing artifacts will still be displayed and may be downloaded or deployed."))
                   { Hideable.HideIfChecked(chkEnableArtifacts) },
            new SlimFormField
            {
                Label = "Enable artifacts:",
                Controls = { chkEnableArtifacts }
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
                                  // ProGet mode needs at least one asset source to exist.
                                  if (ddlStorageMode.SelectedValue == ArtifactStorageMode.ProGetAssetDirectory.ToString())
                                  {
                                      if (ddlResource.Items.Count == 0)
                                          return new ValidationResults(false, "You need to create an Asset Directory resource.");
                                  }
                                  else if (ddlStorageMode.SelectedValue == ArtifactStorageMode.FileSystem.ToString())
                                  {
                                      // The path is checked on the server running this page; a
                                      // folder that does not exist there fails with "Cannot access
                                      // the specified path."
                                      if (!System.IO.Directory.Exists(txtArtifactsBasePath.Value))
                                          return new ValidationResults(false, "Cannot access the specified path.");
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
                              txtArtifactsBasePath
                          }
                      }){
                          Hideable.ShowIf(ddlStorageMode, ArtifactStorageMode.FileSystem.ToString()),
                      }
                  }
              }){ Hideable.ShowIfChecked(chkEnableArtifacts) },
            new ActionButtonContainer(
                new PostBackButtonLink("Save Changes", () =>
                {
                    // The checkbox takes priority: unchecked gives Disabled whatever the dropdown
                    // shows, and when checked any value other than the ProGet option gives
                    // FileSystem.
                    BuildMasterConfig.Artifacts.Mode = chkEnableArtifacts.Checked ? (ddlStorageMode.SelectedValue == ArtifactStorageMode.ProGetAssetDirectory.ToString() ? ArtifactStorageMode.ProGetAssetDirectory : ArtifactStorageMode.FileSystem) : ArtifactStorageMode.Disabled;
                    // Both the asset source and the base path are stored whatever the mode, so the
                    // unused one keeps whatever the form held.
                    BuildMasterConfig.Artifacts.AssetSourceId = ddlResource.SelectedValue;
                    BuildMasterConfig.Artifacts.BasePath = txtArtifactsBasePath.Value;
                    // Closes the modal once all three settings are written.
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
