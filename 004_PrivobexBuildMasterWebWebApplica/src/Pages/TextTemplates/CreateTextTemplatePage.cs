/*
 * Creates an empty text template from a modal form holding a raft choice and a required name
 * checked by CommonNameValidator.TextTemplate. On click the raft, page application, TextTemplate
 * type and name form a raft item ID, empty content is written there, and the window closes. The
 * raft dropdown only shows for a global application when more than one raft exists.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.TextTemplates
{
    [PageTitle("Create Text Template")]
    [CanonicalUrl("/text-templates/create")]
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
    internal sealed class CreateTextTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Exposes the page's application to application-scoped security through a conversion from
        /// ApplicationId to int?.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        public static string BuildUrl(ApplicationId applicationId) => HttpArgumentProvider.BuildUrl<CreateTextTemplatePage>(Arg(nameof(ApplicationId), applicationId));

        protected override void CreateChildControls()
        {
            // Every raft from the database becomes an option whose value is its ID as a string.
            var ddlRafts = new Select(
                DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Id.ToString()))
            );
            var txtName = new AhTextInput
            {
                Required = true,
                ServerValidate = CommonNameValidator.TextTemplate
            };

            // The button text reuses the page title, "Create Text Template".
            var btnCreate = new PostBackButtonLink(
                this.Title,
                () =>
                {
                    int raftId;
                    // When AH.ParseInt yields no int for the selected value, the default raft ID
                    // is used instead.
                    if (AH.ParseInt(ddlRafts.SelectedValue) is int r)
                    {
                        raftId = r;
                    }
                    else
                    {
                        raftId = RaftId.DefaultRaftId.Id;
                    }

                    // Raft, application, type and name together identify the new item.
                    var item = new RaftItemId(
                        new RaftId(raftId),
                        this.ApplicationId,
                        RaftItemType.TextTemplate,
                        txtName.Value
                    );
                    // Written with an empty string, so the template starts blank.
                    RaftItems.WriteItem(item, string.Empty);

                    this.CloseModalWindow();
                }
            );
            this.MainContent.Add(
                new SlimFormField("Raft:",ddlRafts) { Visible = ddlRafts.Items.Count > 1 && this.ApplicationId.IsGlobal},
                new SlimFormField("Name:", txtName),
                new ActionButtonContainer(
                    btnCreate,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
