/*
 * Copies an existing pipeline under a new name, in a modal window. The name field's server check
 * builds the intended pipeline id and rejects names that fail the common name rules, that cannot
 * be parsed, or that already exist in the pipeline cache. Clone then loads the chosen source
 * pipeline from its raft, renames it and saves it under a new id made from the chosen raft, the
 * application or the global scope, and the new name. The modal then closes and opens the new
 * pipeline's overview page.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[ModalPage]
[CanonicalUrl("/pipelines/create/copy")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
[PageTitle("Copy Existing Pipeline")]
internal sealed class CopyPipelinePage : BuildMasterSimplePage, ISecuredByApplication
{
    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId ApplicationId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public bool CreateGlobal { get; set; }

    public static string BuildUrl(ApplicationId applicationId, bool createGlobal) => BuildUrlBase<CopyPipelinePage>(Arg("ApplicationId", applicationId), Arg("CreateGlobal", createGlobal));

    protected override void CreateChildControls()
    {
        var ddlPipeline = new PipelinePicker(this.ApplicationId);

        // Each option shows the raft name and posts its numeric id as text, which the clone step
        // parses back.
        var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Id.ToString())));

        var txtName = new AhTextInput()
        {
            Required = true,
            ServerValidate = val =>
            {
                // A null value is rejected here before the name rules run.
                if (val == null)
                {
                    return new ValidationResults(false, "required");
                }

                var v = CommonNameValidator.Pipeline(val);
                if(!v.IsValid)
                {
                    return v;
                }

                // Global names are checked with a prefix. For example, "deploy" becomes
                // "global::deploy" before the id is parsed and looked up.
                if (this.ApplicationId.IsGlobal || this.CreateGlobal)
                {
                    val = "global::" + val;
                }

                // With CreateGlobal the global application is used even when the page has a
                // specific ApplicationId.
                var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, this.CreateGlobal ? ApplicationId.Global : this.ApplicationId, val);

                if (pipelineId == null)
                {
                    return new ValidationResults(false, "invalid pipeline name");
                }
                else if (PipelineCache.GetPipeline(pipelineId).Exists)
                {
                    return new ValidationResults(false, $"{val} already exists");
                }

                return true;
            }
        };

        // The raft picker appears only for a global application with more than one raft. When it
        // is hidden, its value does not parse and the default raft is used.
        this.MainContent.Add(
            new SlimFormField("Pipeline to copy:", ddlPipeline, new SimpleServerValidator(() => string.IsNullOrEmpty(ddlPipeline.SelectedValue) ? new ValidationResults(false, "Required") : true)),
            new SlimFormField("New Raft:", ddlRafts)
            {
                Visible = ddlRafts.Items.Count > 1 && this.ApplicationId.IsGlobal
            },
            new SlimFormField("New Name:", txtName),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Clone Pipeline",
                    () =>
                    {
                        // The source pipeline is always resolved under this.ApplicationId,
                        // whatever CreateGlobal says.
                        var result = Pipeline.LoadFromRaft(RaftItemId.Parse(RaftItemType.Pipeline, this.ApplicationId, ddlPipeline.SelectedValue));
                        // If the source does not load, an exception stops the copy before anything
                        // is saved.
                        var targetPipeline = result.Pipeline ?? throw new InvalidOperationException("Invalid Pipeline: " + ddlPipeline.SelectedValue );
                        
                        targetPipeline.Name = txtName.Value;

                        // If the selected raft value does not parse to a number, the copy goes to
                        // the default raft.
                        var targetRaftId = new RaftId(AH.ParseInt(ddlRafts.SelectedValue)??RaftId.DefaultRaftId.Id);

                        // The id is built from the new name. With CreateGlobal it uses the global
                        // application, as the name check above does.
                        var newId = new RaftItemId(targetRaftId, this.CreateGlobal ? ApplicationId.Global : ApplicationId, RaftItemType.Pipeline, targetPipeline.Name);

                        PipelineEditorPage.SaveWorkingPipeline(newId, targetPipeline);                        
                        // The overview link uses the new id, so the user lands on the copy and not
                        // on the source.
                        this.CloseModalWindow(PipelineOverviewPage.BuildUrl(newId, this.ApplicationId));
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
