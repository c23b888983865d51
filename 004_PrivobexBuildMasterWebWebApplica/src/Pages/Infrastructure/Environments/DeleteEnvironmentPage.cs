/*
 * Shows a modal that confirms and performs the permanent deletion of one environment. The page
 * loads the environment only to build its title. The button's postback handler calls
 * Environments_DeleteEnvironment. If that succeeds, the modal closes and redirects to the
 * environment list. If it throws, the exception message is shown in an error box that starts
 * hidden.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;

[ModalPage]
[CanonicalUrl("/administration/environments/delete-environment")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class DeleteEnvironmentPage : BuildMasterSimplePage, ISecuredByEnvironment
{
    [QueryStringArgument]
    public int EnvironmentId { get; set; }

    /// <summary>
    /// The required int id is widened to int? for the interface, so this page always reports an
    /// environment.
    /// </summary>
    int? ISecuredByEnvironment.EnvironmentId => this.EnvironmentId;

    public static string BuildUrl(int environmentId) => HttpArgumentProvider.BuildUrl<DeleteEnvironmentPage>(Arg("EnvironmentId", environmentId));

    protected override void CreateChildControls()
    {
        // First() throws InvalidOperationException when the id matches no environment, so an
        // unknown id fails before any controls are built.
        var environment = DB.Environments_GetEnvironment(this.EnvironmentId).Environments_Extended.First();
        this.Title = "Delete " + environment.Environment_Name + " Environment";

        // Starts hidden and is filled only by the catch block below.
        var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
        var deleteButton = new PostBackButtonLink
        {
            InnerText = "Purge Environment",
        };
        deleteButton.Classes.Add("button");
        deleteButton.Classes.Add("solid");
        deleteButton.Classes.Add("red");

        deleteButton.Click = () =>
        {
            try
            {
                DB.Environments_DeleteEnvironment(this.EnvironmentId);
                // Closes the modal and sends the parent window to the environment list.
                this.CloseModalWindow(ListEnvironmentsPage.BuildUrl());
            }
            catch (Exception ex)
            {
                // Each failed attempt in the same request adds one paragraph that holds the
                // exception's message.
                ctlError.Controls.Add(new P("The environment could not be deleted: " + ex.Message));
                ctlError.Visible = true;
            }
        };

        this.MainContent.Add(
            ctlError,
            new InfoBox(InfoBoxType.Warning, new P("Purging an environment is permanent.")),
            new ActionButtonContainer
            (
                deleteButton,
                new CloseModalButtonLink()
            )
        );
    }
}
