/*
 * Shows a modal with the details of one CI project connection and, when needed, starts a build
 * sync. The connection is loaded from the SecureResourcelId query argument, and the caller must
 * hold Connections_ViewConnections for the application that owns it. Depending on when the project
 * last synced, the page either loads the sync block through Ajax or renders it at once and offers
 * a resync button that reloads the page.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.CI;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI;

[ModalPage]
[PageTitle("CI Project Details")]
[CanonicalUrl("/connections/ci/project")]
internal sealed class CIProjectDetailsPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int SecureResourcelId { get; set; }

    /// <summary>
    /// Only SecureResourcelId goes into the query string.
    /// </summary>
    public static string BuildUrl(int secureResourcelId) => BuildUrlBase<CIProjectDetailsPage>(Arg("SecureResourcelId", secureResourcelId));
    protected override void CreateChildControls()
    {
        // The privilege check needs the owning application, so it can only run after the
        // connection is loaded.
        var connection = CIServerConnection.FromSecureResourceId(SecureResourcelId);
        // Connections_ViewConnections is required for the application that owns the resource.
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Connections_ViewConnections, null, connection.ResourceInfo.Application_Id);

        object credDescriptionElement;
        // A connection without CredentialInfo is shown as an italic "anonymous" instead of a
        // credential name.
        if(connection.CredentialInfo is not null)
        {
            credDescriptionElement = connection.CredentialDisplayName;
            // Users with Connections_ViewConnections on the application also get an edit link for the
            // credentials.
            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Connections_ViewConnections, applicationId: connection.ResourceInfo.Application_Id))
            {
                credDescriptionElement = new SimplePageControl(
                    connection.CredentialDisplayName,
                    " [", new A(EditCICredentialsPage.BuildUrl(connection.CredentialInfo.Credential_Id), "edit"), "]"
                );
            }
        }
        else
            credDescriptionElement = new I("anonymous");

        var projectTable = new AhTable();
        projectTable.AddRow([$"{connection.Service.ProjectDisplayName} ID:", connection.Project.ProjectId]);
        // The name row is added only when a display name exists and differs from the ID. For
        // example, ID "42" with name "42" gives a single row.
        if(connection.Project.ProjectDisplayName != null && connection.Project.ProjectId != connection.Project.ProjectDisplayName)
            projectTable.AddRow([$"{connection.Service.ProjectDisplayName} Name:", connection.Project.ProjectDisplayName]);
        projectTable.AddRow(["Server URL:", connection.Credential.ServiceUrl]);
        projectTable.AddRow(["Connect as:", credDescriptionElement]);
        // A RenderDelegator formats the value when the page renders. A null LastSync prints
        // "Never".
        projectTable.AddRow(["Last sync date:", new RenderDelegator(w => w.Write(connection.Project.LastSync.HasValue ? WUtil.FormatUtcDateTime(connection.Project.LastSync, default(DateTimeFormat)) : "Never"))]);
        var syncInfo = new Span();
        Element syncedInfoElement;
        // Sync through Ajax when the project never synced, when the first item of GetSyncStatus()
        // is true, or when the last sync was at least 4 minutes ago. A sync 5 minutes old takes
        // this branch. A sync 3 minutes old with that item false takes the else branch.
        if(connection.Project.LastSync == null || connection.GetSyncStatus().Item1 || (DateTime.UtcNow - connection.Project.LastSync.Value).TotalMinutes >= 4)
        {
            syncedInfoElement = new AjaxContentRenderer(new CISyncedInfoBlock(connection, true) { ShowMoreDetails = false })
            {
                LoadingContent = InfoBox.Info(new P("Synchronizing " + connection.Service.ServiceName + " Builds..."))
            };
            // In this branch syncInfo gets no button. It is registered with the table and the Ajax
            // block as one partial-render set.
            HeadContent.Add(new PartialRenderSetRegistration(projectTable, syncedInfoElement, syncInfo));
        }
        else
        {
            syncedInfoElement = new CISyncedInfoBlock(connection, false) { ShowMoreDetails = false };
            syncInfo.Controls.Add(new PostBackButtonLink("Resync CI Project", new Func<Task>(async () =>
            {
                // After the resync, redirecting to the same raw URL rebuilds the page with the new
                // LastSync. That value is under 4 minutes old, so the static branch normally
                // renders again.
                await connection.SyncCIBuildsAsync(true, Context.CancellationToken);
                this.Context.Response.Redirect(this.Context.Request.RawUrl);
            })));
        }
        // Buttons render as Delete on the left, then any resync button, then Close.
        MainContent.Add(
            syncedInfoElement,
            projectTable,
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(DeleteCIProjectPage.BuildUrl(this.SecureResourcelId), "Delete")
                {
                    Color = ButtonColor.Red
                }),
                syncInfo,
                new CloseModalButtonLink()
            ));
    }

    /// <summary>
    /// Left empty because the privilege check runs in CreateChildControls once the connection's
    /// application is known.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
