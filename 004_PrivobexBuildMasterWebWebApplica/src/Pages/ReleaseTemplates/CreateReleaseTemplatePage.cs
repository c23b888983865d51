/*
 * Builds a modal form that creates a new release template in a raft for the application named in
 * the query string. The raft picker, name, description and pipeline controls are created first.
 * The name validator and the save handler both build a raft item id from the same raft selection,
 * application and name, so the existence check and the write target the same item. On save, a new
 * template is serialized to JSON and written to the raft, and the modal closes with the URL of the
 * new template's overview page.
 */
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    /// <summary>
    /// Modal page for creating a release template; requires the Releases_ManageRelease task,
    /// checked against the application from the query string.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/release-templates/create")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    [PageTitle("Create Release Template")]
    internal sealed class CreateReleaseTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Optional query argument; the raft field below is shown only when this id reports
        /// IsGlobal.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(ApplicationId applicationId) => HttpArgumentProvider.BuildUrl<CreateReleaseTemplatePage>(Arg("ApplicationId", applicationId));

        /// <summary>
        /// Hands the query-string application to the application-scoped security check, converted
        /// to int?.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        protected override void CreateChildControls()
        {
            // Each raft becomes an option with its name as text and its numeric id as value, so
            // the selection must be parsed back to an int.
            var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Id.ToString())));

            var txtName = new AhTextInput
            {
                Required = true,
                ServerValidate = val =>
                {
                    // When the selected value parses to null, the default raft's id is used. This
                    // covers the case where the raft field is hidden.
                    var raftId = new RaftItemId(new RaftId(AH.ParseInt(ddlRafts.SelectedValue) ?? RaftId.DefaultRaftId.Id), this.ApplicationId, RaftItemType.ReleaseTemplate, val);

                    // A name already used by a release template with the same raft and application
                    // is rejected before the name rules run.
                    if (RaftItems.GetItem(raftId).Exists)
                    {
                        return new ValidationResults(false, "This template already exists.");
                    }

                    return CommonNameValidator.ReleaseTemplate(val);
                }
            };
            var txtDescription = new AhTextArea { Rows = 5 };

            var ddlPipeline = new PipelinePicker(this.ApplicationId);

            var postBackButtonLink = new PostBackButtonLink(
                this.Title,
                () =>
                {
                    // New templates start with pipeline override restricted; the restrictions page
                    // can clear this flag.
                    var releaseTemplate = new ReleaseTemplate
                    {
                        Name = txtName.Value,
                        Description = txtDescription.Value,

                        RestrictOverridePipeline = true,
                        Pipeline = ddlPipeline.SelectedValue
                    };

                    // Rebuilt from the same inputs as in the validator, so the write goes to the
                    // id that was checked for duplicates.
                    var raftId = new RaftItemId(new RaftId(AH.ParseInt(ddlRafts.SelectedValue) ?? RaftId.DefaultRaftId.Id), this.ApplicationId, RaftItemType.ReleaseTemplate, txtName.Value);

                    RaftItems.WriteItem(raftId, releaseTemplate.ToJson());
                    this.CloseModalWindow(ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, raftId));
                }
            );

            this.MainContent.Add(
                new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1 && this.ApplicationId.IsGlobal },
                new SlimFormField("Name:", txtName),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Pipline:", ddlPipeline, new SimpleServerValidator(() => !string.IsNullOrEmpty(ddlPipeline.SelectedValue) ? true : new ValidationResults(false, "Pipeline is required"))),

                new ActionButtonContainer(postBackButtonLink, new CloseModalButtonLink())
            );
        }

    }
}
