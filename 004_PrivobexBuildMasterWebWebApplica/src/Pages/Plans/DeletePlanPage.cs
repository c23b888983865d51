/*
 * Modal confirmation for deleting one OtterScript plan, identified by the PlanId query argument.
 * It shows a warning that names the plan and says pipeline stages referencing it are affected,
 * followed by a Delete button and a close button. Clicking Delete requests the modal close, then
 * awaits the item's deletion through RaftItems. The Scripts_ManageScripts requirement is scoped to
 * the plan's own application through the application shim.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Plans
{
    [ModalPage, Privobex.Web.PageFree.CanonicalUrl("/plans/delete")]
    [Privobex.Web.PageFree.PageTitle("Delete OtterScript"), Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
    internal sealed class DeletePlanPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        public static string BuildUrl(Privobex.BuildMaster.Rafts.RaftItemId planId) => HttpArgumentProvider.BuildUrl<DeletePlanPage>(Arg("PlanId", planId));

        /// <summary>
        /// The attribute restricts this argument to OtterScript item ids.
        /// </summary>
        [RaftItemIdQueryStringArgument(ItemType = RaftItemType.OtterScript)]
        public Privobex.BuildMaster.Rafts.RaftItemId PlanId { get; set; }

        /// <summary>
        /// Scopes the Scripts_ManageScripts check to the plan's own application rather than a separate query
        /// argument.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.PlanId.ApplicationId;

        protected override void CreateChildControls()
        {
            var ahInput = new AhTextInput();
            var buttonToBeProcessed = new PostBackButtonLink(
                 "Delete Plan",
                 new Func<Task>(async () =>
                 {
                     // The modal close is requested before the delete is awaited, both inside the
                     // same click handler.
                     this.CloseModalWindow(true);
                     await RaftItems.DeleteItemAsync(this.PlanId);
                 })
            );
            MainContent.Add(
                InfoBox.Warning(
                    new P(new B("Are you sure you want to delete " + this.PlanId.ItemName + "?")),
                    new P("Deleting a plan will affect pipeline stages that reference it. Are you sure you want to delete this plan?")
                ),
                new ActionButtonContainer(
                    buttonToBeProcessed,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
