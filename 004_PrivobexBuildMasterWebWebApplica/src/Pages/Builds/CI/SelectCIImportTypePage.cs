/*
 * Modal page that offers the ways a CI build can be imported for an application, with each way
 * linking to ImportCiBuildPage for the chosen release, pipeline or script. CreateChildControls
 * takes the candidate objects from GetImportTypes, shows a notice when there are none or only one,
 * and turns each object into a pick-list item through GetPickListItem. The SecureResourceId and
 * CIBuildId query-string arguments are copied unchanged into every generated link. BuildUrl builds
 * this page's address from an ImportCiBuildPage's own arguments, so the user can return from that
 * page to this choice.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.CI;

[ModalPage, PageTitle("Select Import Type"), CanonicalUrl("/builds/ci/import/select-type")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_CreateBuild)]
internal sealed class SelectCIImportTypePage : CreateBuildPageBase
{
    [QueryStringArgument]
    public int SecureResourceId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? CIBuildId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool ShowAllOptions { get; set; }

    /// <summary>
    /// Copies the application, secure resource and CI build ids from the given page; when no
    /// showAllOptions is passed, Arg receives null for the optional ShowAllOptions argument.
    /// </summary>
    public static string BuildUrl(ImportCiBuildPage page, bool? showAllOptions = null) => HttpArgumentProvider.BuildUrl<SelectCIImportTypePage>(
        Arg(nameof(ApplicationId), page.ApplicationId),
        Arg(nameof(SecureResourceId), page.SecureResourceId),
        Arg(nameof(CIBuildId), page.CIBuildId),
        Arg(nameof(ShowAllOptions), showAllOptions)
    );

    protected override void CreateChildControls()
    {
        // ToList runs GetImportTypes once, so the count checks and the pick list below all work
        // from the same results.
        var importTypes = GetImportTypes(ApplicationId, this.ShowAllOptions).ToList();
        // Zero types shows an error box and one type shows an info box, but in both cases the pick
        // list and buttons below are still added, and with zero types the list is empty.
        if (importTypes.Count == 0)
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new SimpleHtml.H2("No Import Options Found"),
                    new SimpleHtml.P("This application does not have any import scripts, pipelines, or releases.")
                )
            );
        }
        else if (importTypes.Count == 1)
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new SimpleHtml.H2("No Additional Import Options Found"),
                    new SimpleHtml.P("This application does not have any multiple import scripts, pipelines, or releases.")
                )
            );
        }

        // The classic-UI link passes doNotRedirect: true to CreateBuildPage.
        this.MainContent.Add(
            new PickList2(importTypes.Select(this.GetPickListItem)),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(CreateBuildPage.BuildUrl(this.ApplicationId.Id, doNotRedirect: true), "Use Classic (v7) UI...") { Color = ButtonColor.Gray, Solid = false }
                ),
                new CloseModalButtonLink()
            )
        );
    }
    /// <summary>
    /// Turns one import-type object into a link for a release, a valid pipeline or an existing raft
    /// item, with the matching id argument set on ImportCiBuildPage.
    /// </summary>
    private PickListItem2 GetPickListItem(object o)
    {
        if (o is Data.Tables.Releases_Slim release)
        {
            // Adds the number in parentheses only when it differs from the name: name "Spring"
            // with number "2.1" gives "Spring (2.1)", while name and number both "2.1" give just
            // "2.1".
            var releaseName = release.Release_Name == release.Release_Number ? release.Release_Name : release.Release_Name + " (" + release.Release_Number + ")";
            return new PickListItem2(
                ImportCiBuildPage.BuildUrl(this.ApplicationId, this.SecureResourceId, this.CIBuildId, releaseId: release.Release_Id),
                "Import Build into Release " + releaseName,
                "This release uses the \"" + release.Pipeline_Name + "\" pipeline.")
            {
                IconUrl = "/resources/images/icons/22/release.png"
            };
        }

        if (o is BuildMaster.Pipelines.PipelineLoadResults pipeline && pipeline.Valid)
        {
            // When the pipeline has no description, the text names its first stage, and a pipeline
            // with no stages leaves the quotes empty.
            return new PickListItem2(
                ImportCiBuildPage.BuildUrl(this.ApplicationId, this.SecureResourceId, this.CIBuildId, pipelineId: pipeline.PipelineId),
                "Import Using \"" + pipeline.Name + "\" Pipeline",
                pipeline.Pipeline.Description ?? ("The first stage of this pipeline is \"" + pipeline.Pipeline.Stages.FirstOrDefault()?.Name + "\".")
            )
            {
                IconUrl = "/resources/images/icons/22/pipeline.png"
            };
        }

        if (o is RaftItemLoadResults script && script.Exists)
        {
            // Script metadata is looked up only for items of type Script, so script modules and
            // other raft items keep scriptInfo null.
            var scriptInfo = script.Item.ItemType == RaftItemType.Script ? Scripting.GetScriptInfo(script.RaftItemId) : null;

            // A null Summary makes the first part exactly ". ", the string handed to NullIf. The
            // icon comes from the language's file extension when the language has an icon, falls
            // back to ".otter" for script modules, and is otherwise null.
            return new PickListItem2(
                ImportCiBuildPage.BuildUrl(this.ApplicationId, this.SecureResourceId, this.CIBuildId, buildScriptId: script.RaftItemId),
                $"Run \"{scriptInfo?.FileName ?? script.Name}\" Script",
                (scriptInfo?.Summary + ". ").NullIf(". ") + "This will not use a pipeline or a release, but you can select one later."
            )
            {
                IconUrl = scriptInfo?.Language?.Icon != null
                    ? ScriptIconHandler.BuildUrl(scriptInfo.Language.FileExtension)
                    : script.Item.ItemType == RaftItemType.ScriptModule ? ScriptIconHandler.BuildUrl(".otter") : null
            };
        }

        // Reached by any other type, by an invalid pipeline, or by a raft item that does not
        // exist.
        throw new ArgumentOutOfRangeException(nameof(o));
    }
}
