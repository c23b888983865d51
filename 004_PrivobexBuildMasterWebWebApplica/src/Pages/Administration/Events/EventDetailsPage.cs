/*
 * Shows a modal page with one event occurrence, chosen by the EventOccurenceId query string
 * argument. It loads the occurrence and its name/value details with a single
 * DB.Events_GetEventOccurrence call, sets the page title from that data, and renders two tables:
 * fixed summary fields and the variable event data. A Close button ends the modal.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using CloseModalButtonLink = Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink;
using HttpArgumentProvider = Privobex.Web.HttpArgs.HttpArgumentProvider;
using QueryStringArgument = Privobex.Web.HttpArgs.QueryStringArgumentAttribute;
using SimplePageBase = Privobex.Web.PageFree.SimplePageBase;
using StyledTable = Privobex.Web.Controls.StyledTable;
using StyledTableCell = Privobex.Web.Controls.StyledTableCell;
using StyledTableHeaderCell = Privobex.Web.Controls.StyledTableHeaderCell;
using StyledTableHeaderRow = Privobex.Web.Controls.StyledTableHeaderRow;
using StyledTableRow = Privobex.Web.Controls.StyledTableRow;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Events
{
    [CanonicalUrl("/administration/events/event")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    [ModalPage]
    internal sealed class EventDetailsPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public int EventOccurenceId { get; set; }

        protected override void CreateChildControls()
        {
            var details = DB.Events_GetEventOccurrence(this.EventOccurenceId);
            // First() throws when the id matches no occurrence, so the page needs a valid id. Only
            // the first row is used if several come back.
            var occurrence = details.EventOccurences_Extended.First();

            // The title is set here at render time because it depends on the loaded occurrence's
            // date and code.
            this.Title = $"Event {WUtil.FormatUtcDateTime(occurrence.Occurence_Date)} ({occurrence.Event_Code})";
            // Null application names show as "not applicable"; the user name is used as returned.
            var details_table = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Event Details") { ColumnSpan = 2 }
                ),
                new StyledTableRow(
                    "Event",
                    occurrence.Event_Description + " (" + occurrence.Event_Code + ")"
                ),
                new StyledTableRow(
                    "Date",
                    WUtil.FormatUtcDateTime(occurrence.Occurence_Date)
                ),
                new StyledTableRow(
                    "User",
                    occurrence.User_Name
                ),
                new StyledTableRow(
                    "Application",
                    occurrence.Application_Name ?? "not applicable"
                )
            );

            var detailsTable = new StyledTable(
                new StyledTableHeaderRow(new StyledTableHeaderCell("Event Data") { ColumnSpan = 2 })
            );

            foreach (var detail in details.EventOccurenceDetails)
            {
                // A null Detail_Value becomes an empty cell instead of being passed as null.
                detailsTable.Rows.Add(new StyledTableRow(detail.Detail_Name, detail.Detail_Value ?? string.Empty));
            }

            // Rows[0] is the header row, so a count of 1 means no detail rows were added; the
            // placeholder spans both columns.
            if (detailsTable.Rows.Count == 1)
            {
                detailsTable.Rows.Add(new StyledTableRow(
                    new StyledTableCell("This event contains no additional data.") { ColumnSpan = 2 }));
            }
            else
            {
                // Widths are set on the first data row's two cells. This indexing is valid only
                // because this branch runs when at least one detail row exists.
                detailsTable.Rows[1].Cells[0].Width = 150;
                detailsTable.Rows[1].Cells[1].Width = 500;
            }

            this.MainContent.Add(
                details_table,
                detailsTable,
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// The argument name comes from nameof, so renaming the property keeps the query string key
        /// in step with what the page binds.
        /// </summary>
        public static string BuildUrl(int eventOccurenceId)
        {
            return HttpArgumentProvider.BuildUrl<EventDetailsPage>(
                SimplePageBase.Arg(nameof(EventOccurenceId), eventOccurenceId)
            );
        }
    }
}
