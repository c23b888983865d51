/*
 * Renders a modal that lists deployables belonging to other applications in a drop-down, and on
 * post-back records the chosen one as imported into the current application.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables;

[ModalPage]
[PageTitle("Import Deployable")]
[CanonicalUrl("/deployables/import")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
internal sealed class ImportDeployablePage : BuildMasterSimplePage, IApplicationHandler
{
    public ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(int applicationId) => BuildUrlBase<ImportDeployablePage>(applicationId);

    protected override void CreateChildControls()
    {
        // Passing null lists deployables across applications. The current application's own ones
        // are filtered out, and the rest are ordered by application and then by name, with the
        // deployable ID as each item's value.
        var ddlDeployables = new SelectList(
            from d in DB.Applications_GetDeployables(null)
            where d.Application_Id != this.ApplicationId
            orderby d.Application_Name, d.Deployable_Name
            select new SelectListItem(d.Deployable_Name + " (from " + d.Application_Name + ")", d.Deployable_Id.ToString(), false, d.Application_Name)
        );

        var ButtonLink = new PostBackButtonLink("Import Deployable", () =>
        {
            // If ParseInt yields null, nothing is saved and the modal stays open.
            var deployableId = AH.ParseInt(ddlDeployables.SelectedValue);
            if (deployableId != null)
            {
                // Only the import link between the chosen deployable and this application is
                // added; the modal closes after it is saved.
                DB.Applications_AddImportedDeployable(deployableId, this.ApplicationId);
                this.CloseModalWindow();
            }
        });

        this.MainContent.Add(
            new SlimFormField("Deployable to import:", ddlDeployables),
            new ActionButtonContainer(
                ButtonLink,
                new CloseModalButtonLink())
        );
    }
}
