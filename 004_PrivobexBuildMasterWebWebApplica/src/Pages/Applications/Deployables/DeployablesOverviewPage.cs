/*
 * Lists an application's own deployables, followed by the deployables it imports from other
 * applications, in a single table. Each row has edit, delete and create/import controls that open
 * modals and refresh the table when they close. One privilege check decides which of these
 * controls are visible. An unknown application ID raises an exception instead of rendering the
 * page.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables;

[CanonicalUrl("/deployables")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
[ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Settings)]
internal sealed class DeployablesOverviewPage : BuildMasterSimplePage, IApplicationHandler
{
    public ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(int applicationId) => BuildUrlBase<DeployablesOverviewPage>(applicationId);

    protected override void CreateChildControls()
    {
        var application = DB.Applications_GetApplication(this.ApplicationId);
        var appResult = application;
        // Throwing stops the page before any table or banner is built, so later code can assume
        // the application exists.
        if (appResult == null)
            throw new InvalidOperationException("Invalid application ID.");
        this.Title = appResult.Application_Name + " Deployables";

        // The header row passed here is the table's first row, and the empty-table check further
        // down relies on it being counted.
        var grid = new StyledTable(
            new StyledTableHeaderRow("Name", "Dependencies", new StyledTableHeaderCell()))
        {
            // Every modal link below names this grid as UpdateOnClose, so the table is given an ID
            // it can be found by when it is refreshed.
            IsIdRequired = true,
        };

        // Viewing needs only Applications_ManageApplication, but the edit links, delete buttons and
        // create/import buttons are hidden unless the user can also manage deployables for this
        // application.
        var canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: this.ApplicationId);

        // Own deployables are sorted by name. Both the edit link and a plain name span are added
        // to each row, with exactly one visible depending on canManage.
        foreach (var dep in DB.Applications_GetDeployables(this.ApplicationId).OrderBy(d => d.Deployable_Name))
        {
            // In the dependency cell, a deployable with Dependencies_Count 2 and Dependants_Count
            // 0 shows "Dependencies: 2" and the line break. "none" appears only when both counts
            // are zero.
            grid.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ModalHyperLink(EditDeployablePage.BuildUrl(dep.Application_Id, dep.Deployable_Id), dep.Deployable_Name)
                        {
                            UpdateOnClose = grid,
                            Visible = canManage
                        },
                        new SimpleHtml.Span(dep.Deployable_Name) { Visible = !canManage }
                    ),
                    new StyledTableCell(
                        new SimpleHtml.Span("Dependencies: " + dep.Dependencies_Count) { Visible = dep.Dependencies_Count > 0 },
                        new LiteralHtml("<br/>") { Visible = dep.Dependencies_Count > 0 },
                        new SimpleHtml.Span("Dependants: " + dep.Dependants_Count) { Visible = dep.Dependants_Count > 0 },
                        new SimpleHtml.I("none") { Visible = dep.Dependencies_Count == 0 && dep.Dependants_Count == 0 }
                    ),
                    new ActionButtonContainer(new SmallDeleteButton
                    {
                        Href = DeleteDeployablePage.BuildUrl(dep.Deployable_Id),
                        UpdateOnClose = grid,
                        Visible = canManage
                    })));
        }

        // Imported deployables come after the own ones, ordered by source application and then
        // name. They are shown as "SourceApp::Name", and their dependency column always reads
        // "none".
        foreach (var imp in DB.Applications_GetImportedDeployables(this.ApplicationId).OrderBy(d => d.ImportedFrom_Application_Name).ThenBy(d => d.Deployable_Name))
        {
            grid.Rows.Add(
                new StyledTableRow(
                    imp.ImportedFrom_Application_Name + "::" + imp.Deployable_Name,
                    new SimpleHtml.I("none"),
                    new ActionButtonContainer(new SmallDeleteButton
                    {
                        Href = DeleteImportedDeployablePage.BuildUrl(this.ApplicationId.Id, imp.Deployable_Id),
                        UpdateOnClose = grid,
                        Visible = canManage
                    })));
        }

        // A count of 1 means neither loop added a row, so a single full-width message row spanning
        // all three columns is added.
        if (grid.Rows.Count == 1)
        {
            grid.Rows.Add(
                new StyledTableRow(new StyledTableCell("This application has no deployables.") { ColumnSpan = 3 })
            );
        }

        // The import and create buttons share one container hidden by canManage. Create opens the
        // edit page with a null deployable ID.
        this.MainContent.Add(
            new ApplicationNavigationBanner(this.ApplicationId, this.Title),
            new ContentContainer(
                InfoBox.Warning(
                    "Deployables have been deprecated in BuildMaster v7, and may be removed in a future version. See the ",
                    PrivobexDocsLink.Deployables("Deployables Documentation"),
                    " to learn more."
                ),
                grid,
                new ActionButtonContainer(
                    new OpenModalButtonLink
                    {
                        InnerText = "Import Deployable",
                        Href = ImportDeployablePage.BuildUrl(this.ApplicationId.Id),
                        UpdateOnClose = grid
                    },
                    new OpenModalButtonLink
                    {
                        InnerText = "Create Deployable",
                        Href = EditDeployablePage.BuildUrl(this.ApplicationId, null),
                        UpdateOnClose = grid,
                        Solid = true
                    }
                )
                { Visible = canManage }
            )
        );
    }
}
