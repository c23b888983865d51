/*
 * Modal page that renames a pipeline in its raft. It first checks that the pipeline still exists
 * and has no uncommitted working changes. It then shows a name box checked on the server and two
 * release and build update options. On click, the working pipeline is stored under the new name
 * and the raft is committed. Next the working file is deleted and the pipeline cache cleared, and
 * the modal closes onto the overview page for the renamed pipeline. Database rafts rename the item
 * in place and can update releases and builds; other rafts write a new item and delete the old
 * one.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
[CanonicalUrl("/pipelines/rename")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
[PageTitle("Rename Pipeline")]
internal sealed class RenamePipelinePage : PipelineEditorPage
{
    /// <summary>
    /// Only the pipeline id is passed; the application comes from that id.
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId)
    {
        return HttpArgumentProvider.BuildUrl<RenamePipelinePage>(Arg("PipelineId", pipelineId));
    }

    protected override void CreateChildControls()
    {
        // Closes the modal when there is no stored pipeline to rename.
        if (!RaftPipelineInfo.Exists)
        {
            this.CloseModalWindow(true);
            return;
        }

        // The rename writes WorkingPipeline to the raft, so pending edits would be committed with
        // it; blocking here makes the user commit or undo them first.
        if (WorkingPipelineChanged)
        {
            this.MainContent.Add(
                InfoBox.Error(new SimpleHtml.P($"There are unsaved changes to the {this.PipelineId.ItemName} pipeline; you must commit or undo changes prior to renaming."))
            ,
                new ActionButtonContainer(new CloseModalButtonLink { InnerText = "Cancel" })
            );
            return;
        }

        var txtName = new AhTextInput
        {
            Required = true,
            ServerValidate = val =>
            {
                // Name syntax rules are checked before the name is turned into an id.
                var result = CommonNameValidator.Pipeline(val);
                if (!result.IsValid)
                    return result;

                // Global pipeline ids are parsed from prefixed names, so "Deploy" becomes
                // "global::Deploy" here. Only the local copy changes; txtName.Value keeps the bare
                // name.
                if (this.PipelineId.ApplicationId.IsGlobal)
                    val = "global::" + val;

                var piplineId = RaftItemId.TryParse(RaftItemType.Pipeline, this.PipelineId.ApplicationId, val);
                if (piplineId == null)
                    return new ValidationResults(false, "invalid pipeline name");

                // Rejects a name already used by a pipeline in the same application, as seen
                // through the cache.
                if (PipelineCache.GetPipeline(piplineId).Exists)
                    return new ValidationResults(false, $"{val} already exists");

                return true;
            }
        };

        // Both options start checked; when both are cleared, stored releases and builds are left
        // as they are.
        var chkUpdateActiveReleases = new AhCheckboxInput
        {
            LabelText = "Update active releases and builds using this pipeline",
            Checked = true
        };
        var chkUpdateInactiveReleases = new AhCheckboxInput
        {
            LabelText = "Update inactive releases and builds using this pipeline",
            Checked = true
        };

        PostBackButtonLink btnRename = new PostBackButtonLink
        {
            InnerText = "Rename Pipeline",
            ClickAsync = async () =>
            {
                // Set before ToJson so the stored JSON carries the new name.
                this.WorkingPipeline.Name = txtName.Value;

                using RaftRepository2 raft = this.PipelineId.ApplicationId.IsGlobal
                    ? await Factory.CreateRaftAsync(this.PipelineId.RaftId)
                    : await Factory.CreateApplicationRaftAsync(this.PipelineId.ApplicationId);

                // Database rafts first save the current JSON under the old name, then rename that
                // item, so the renamed item holds the updated content.
                if (raft is DatabaseRaftRepository2 dbraft)
                {
                    await raft.WriteRaftItemAsync(RaftItemType.Pipeline, PipelineId.ItemName, this.WorkingPipeline.ToJson());
                    await dbraft.RenameRaftItemAsync(RaftItemType.Pipeline, this.PipelineId.ItemName, txtName.Value);

                    if (chkUpdateActiveReleases.Checked || chkUpdateInactiveReleases.Checked)
                    {
                        // Uses the raft's own database context, or the default one when it has
                        // none, and passes the old and new names with both option flags.
                        await (dbraft.DbContext ?? DB.Context.Default).Pipelines_RenamePipelineAsync(
                            this.PipelineId.ItemName,
                            txtName.Value,
                            this.PipelineId.ApplicationId,
                            chkUpdateActiveReleases.Checked,
                            chkUpdateInactiveReleases.Checked
                        );
                    }
                }
                else
                {
                    // Other rafts have no rename, so the new item is written first and the old one
                    // deleted afterwards.
                    await raft.WriteRaftItemAsync(RaftItemType.Pipeline, txtName.Value, this.WorkingPipeline.ToJson());
                    await raft.DeleteRaftItemAsync(RaftItemType.Pipeline, this.PipelineId.ItemName);
                }

                // Nothing written above is kept until this commit, which records the current user.
                await raft.CommitAsync(this.User.UserInfo);

                // The working file is keyed by the old id, so it must be removed here or it would
                // remain under the old name.
                DeleteWorkingFile(this.PipelineId.ToString());

                // Clears every cached pipeline so lookups no longer return the old name.
                PipelineCache.InvalidateAll();

                // Adds the same "global::" prefix used in validation, so the redirect id matches
                // the renamed item.
                var newName = this.PipelineId.ApplicationId.IsGlobal ? "global::" + txtName.Value : txtName.Value;
                this.CloseModalWindow(PipelineOverviewPage.BuildUrl(RaftItemId.Parse(RaftItemType.Pipeline, this.PipelineId.ApplicationId, newName), this.PipelineId.ApplicationId));
            }
        };

        this.MainContent.Add(
            InfoBox.Warning(new SimpleHtml.P("Renaming a pipeline may cause deployment failures or lost links between builds/releases and this original pipeline.")),
            new SlimFormField("Current name", this.PipelineId.ItemName),
            new SlimFormField("Rename to", txtName),
            new SlimFormField("Options",
                new SimpleHtml.Div(chkUpdateActiveReleases),
                new SimpleHtml.Div(chkUpdateInactiveReleases)
            ),
            new ActionButtonContainer(
                btnRename,
                new CloseModalButtonLink { InnerText = "Cancel" }
            )
        );
    }
}
