/*
 * Builds the issue source list. Each stored row's persisted XML configuration is deserialized, and
 * the result decides what that table row shows. A row whose configuration fails to load still
 * appears, with the error message in its description cell. The viewer's Issues_ManageIssues right
 * is read once and switches the edit links, delete buttons and create button on or off. The static
 * DeleteIssueSource AJAX handler checks that right again on its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;
using Privobex.Extensibility.IssueSources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues;

/// <summary>
/// Lists every configured issue source. Anyone who can open the page can view it; creating, editing
/// and deleting also need Issues_ManageIssues.
/// </summary>
[CanonicalUrl("/administration/issue-sources")]
[PageTitle("Issue Sources")]
internal sealed class IssueSourcesOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Kept as a field and assigned before the rows are built, because each row's delete button and
    /// the create button refer to it as the control to update when their dialogs close.
    /// </summary>
    private StyledTable tblIssueSources;

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<IssueSourcesOverviewPage>();

    protected override void CreateChildControls()
    {
        var canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Issues_ManageIssues);

        // The rows are materialized with ToList, so deserialization runs once even though the list
        // is enumerated several times below.
        var issueSources = DB.Context.Default.IssueSources_GetIssueSources().Select(s =>
        {
            IssueSource source = null;
            Exception exception = null;
            try
            {
                // Exceptions are caught per row, so one unreadable configuration does not break
                // the whole page. Source stays null and Exception holds the cause.
                source = Persistence.DeserializeFromPersistedObjectXml<IssueSource>(s.IssueSource_Configuration, true);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return new { Data = s, Source = source, stypeName = source?.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName, Exception = exception };
        }).ToList();

        this.tblIssueSources = new StyledTable(new StyledTableHeaderRow("Name", "Description", "Scope", ""))
        {
            ID = nameof(this.tblIssueSources),
            Visible = issueSources.Any()
        };
        // A name cell links to the edit dialog only when the configuration loaded and the user can
        // manage; otherwise it is plain text. The cast to object lets a description string and an
        // InfoBlock share one ?? expression, and a null source with no exception shows "Unknown
        // type".
        this.tblIssueSources.Rows.AddRange(
            issueSources
            .Select(
                s => new StyledTableRow(
                    s.Source != null && canManage ? new ModalHyperLink(EditIssueSourcePage.BuildUrl(issueSourceId: s.Data.IssueSource_Id), s.Data.IssueSource_Name) : s.Data.IssueSource_Name,
                    (object)s.Source?.GetDescription() ?? new InfoBlock(s.Exception?.Message ?? "Unknown type") { Solid = false, BlockType = InfoBlockType.Error },
                    GetScope(s.Data),
                    new InlineButtonContainer(
                        new SmallDeleteActionButton(
                            ActionHandlerDirective.Create<int>(DeleteIssueSource, s.Data.IssueSource_Id),
                            "Are you sure you want to delete this issue source?"
                        )
                        {
                            UpdateOnClose = this.tblIssueSources
                        })
                    {
                        Visible = canManage
                    }
                )
            )
            .DefaultIfEmpty(new StyledTableRow(new StyledTableCell("There are no issue sources.") { ColumnSpan = 4 }))
        );

        AhControls.Add(
            this.MainContent,
            new SimpleAdministrationBanner(
                this.Title
            ),
            new ContentContainer(
                new InfoBox(
                    InfoBoxType.Information,
                    [
                        "No Issue Sources have been configured. Many projects rely on issue tracking tools to manage changes " +
                        "in applications, and integrating these tools into BuildMaster offers several advantages. Find out more about Issue Sources in our ",
                        new A("https://docs.example/docs/buildmaster/verification/issue-tracking?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster6", "documentation")
                        {
                            Target = "_blank"
                        },
                        "."
                    ])
                {
                    // The help box and the table swap places. With no rows the table is hidden and
                    // this box shows; when rows exist it is the reverse.
                    Visible = !issueSources.Any()
                },
                this.tblIssueSources,
                new ActionButtonContainer(
                    new OpenModalButtonLink(SelectIssueSourceTypePage.BuildUrl(), "Create Issue Source")
                    {
                        UpdateOnClose = this.tblIssueSources
                    }
                )
                {
                    Visible = canManage
                }
            )
        );
    }

    /// <summary>
    /// Runs as an AJAX request outside page rendering and checks Issues_ManageIssues itself before
    /// deleting, so hiding the button is not the only guard.
    /// </summary>
    [Privobex.Web.Handlers.AjaxMethod, ForceManualTaskValidation]
    private static void DeleteIssueSource(int id)
    {
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Issues_ManageIssues);

        DB.IssueSources_DeleteIssueSource(id);
    }

    /// <summary>
    /// Application scope wins over group scope, so a row with both ids set shows only the
    /// application name. With neither id set, italic "All applications" is returned.
    /// </summary>
    private static object GetScope(IssueSources_Extended data)
    {
        if (data.Application_Id != null)
            return data.Application_Name;
        if (data.ApplicationGroup_Id != null)
            return "All applications in group: " + data.ApplicationGroup_Name;
        return new I("All applications");
    }

    /// <summary>
    /// Being empty, it adds no privilege requirement for opening the page.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }
}
