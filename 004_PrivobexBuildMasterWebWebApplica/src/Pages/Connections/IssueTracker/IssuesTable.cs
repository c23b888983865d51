/*
 * Renders a list of issues as a table with one row per issue. Each row holds a status icon, a
 * title that opens the issue in a modal, and a detail line with the tracker ID, the creator and
 * the open or close date. An optional extra column shows each issue's release.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Issues;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;

internal sealed class IssuesTable : AhTable
{
    public IssuesTable(IEnumerable<Issues_Extended> issues, bool incluseReleaseNumber = false)
    {
        foreach (var ri in issues)
        {
            InfoBlock status;
            string statusDate;
            // Closed issues get an OK icon, the closed date and a "Closed" fallback title; open
            // issues get an information icon, the created date and an "Open" fallback.
            if (ri.Closed_Indicator)
            {
                status = new InfoBlock(InfoBlockType.OK) { Title = ri.IssueTracker_IssueStatus_Text ?? "Closed" };
                statusDate = "was closed on " + WUtil.FormatUtcDateTime(ri.ClosedOn_Date, DateTimeFormat.Full);
            }
            else
            {
                status = new InfoBlock(InfoBlockType.Information) { Title = ri.IssueTracker_IssueStatus_Text ?? "Open" };
                statusDate = "was opened on " + WUtil.FormatUtcDateTime(ri.CreatedOn_Date, DateTimeFormat.Full);
            }
            status.Style = "height: 14px; width: 16px; padding: 4px;";

            var row = new AhTableRow(
                new AhTableCell(status) { Style = "padding-right: 0px;" },
                new AhTableCell(
                    new Div(
                        AhControls.ToModalLink(new A(ViewIssuePage.BuildUrl(ri.Application_Id, ri.Issue_Id), ri.Title_Text))
                    ),
                    new Div(
                        ri.IssueTracker_IssueId_Text ?? $"#{ri.Issue_Id}",
                        " from " + ri.CreatedBy_User_Name + " " + statusDate
                    )
                    { Style = "font-size:12px; font-style:italic; padding-top:2px;" }
                )
                {
                    Style = "width:100%"
                }
            );
            if (incluseReleaseNumber)
            {
                // Issues with no release show an italic "not set" so the release column keeps one
                // cell per row.
                if (!ri.Release_Id.HasValue)
                    row.Cells.Add(new AhTableCell(new I("not set")));
                else
                    row.Cells.Add(new AhTableCell(new ReleaseHyperlink(ri) { ShowPipeLine = false }));
            }

            this.AddRow(row);
        }
    }
}
