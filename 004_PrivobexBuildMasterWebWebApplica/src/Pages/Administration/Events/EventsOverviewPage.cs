/*
 * Lists recent event occurrences in a table, filtered by two optional query string arguments: how
 * many rows to show and which application. SimpleFilter links the two dropdowns in the banner to
 * the table, and the bound values drive the DB.Events_GetEventOccurrences query. Each row's date
 * opens EventDetailsPage in a modal for that occurrence.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using ComboBox = Privobex.Web.Controls.SimpleHtml.Select;
using ContentContainer = Privobex.Web.Controls.Layout.ContentContainer;
using HttpArgumentProvider = Privobex.Web.HttpArgs.HttpArgumentProvider;
using ModalHyperLink = Privobex.Web.Controls.ModalHyperLink;
using Option = Privobex.Web.Controls.SimpleHtml.Option;
using QueryStringArgument = Privobex.Web.HttpArgs.QueryStringArgumentAttribute;
using SimpleFilter = Privobex.Web.Controls.Layout.SimpleFilter;
using StyledTable = Privobex.Web.Controls.StyledTable;
using StyledTableHeaderRow = Privobex.Web.Controls.StyledTableHeaderRow;
using StyledTableRow = Privobex.Web.Controls.StyledTableRow;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Events
{
    [CanonicalUrl("/administration/events")]
    [PageTitle("BuildMaster Events")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    internal sealed class EventsOverviewPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Count is a string rather than an int because it may also hold "all".
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? Count { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }

        protected override void CreateChildControls()
        {
            var events_table = new StyledTable(
                new StyledTableHeaderRow(
                    "Date",
                    "Event",
                    "Application",
                    "User"))
            {
                ID = "tblEvents"
            };

            // Offers 25 through 1000, plus "all" as the last option.
            var ddlCount = new ComboBox(
                from n in new[] { 25, 50, 100, 250, 500, 1000 }
                select new Option(n.ToString()),
                new Option("all", "all"));

            // The "any" option has an empty value. Only applications the current user may view are
            // listed, so the dropdown omits ones they cannot see.
            var ddlApplication = new ComboBox(
                new Option("any", ""),
                from a in ApplicationCache.GetApplications(false)
                where WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ViewApplication, applicationId: a.Application_Id)
                select new Option(a.Application_Name, a.Application_Id.ToString()));

            // Keys are the property names, so each dropdown's selection maps onto the query string
            // argument bound to that property.
            var filter = new SimpleFilter(events_table)
            {
                { nameof(ApplicationId), ddlApplication },
                { nameof(Count), ddlCount }
            };

            // "all" passes null for numberOfRows. Otherwise Count is parsed, and 25 is used when
            // parsing yields null (for example, when Count is absent). Count "100" gives 100.
            var occurences = DB.Events_GetEventOccurrences(
                applicationId: this.ApplicationId,
                numberOfRows: this.Count == "all" ? null : (AH.ParseInt(this.Count) ?? 25));

            foreach (var eventOccurence in occurences)
            {
                // Null description and user show as empty cells; a null application shows as "-".
                events_table.Rows.Add(new StyledTableRow(
                    new ModalHyperLink
                    {
                        InnerText = WUtil.FormatUtcDateTime(eventOccurence.Occurence_Date),
                        Href = EventDetailsPage.BuildUrl(eventOccurence.EventOccurence_Id)
                    },
                    eventOccurence.Event_Description ?? "",
                    eventOccurence.Application_Name ?? "-",
                    eventOccurence.User_Name ?? ""));
            }

            // The filter goes into the head content while its dropdowns render in the banner
            // below; both are needed for the filter to work with the table.
            this.HeadContent.Add(filter);

            this.MainContent.Add(
                new BuildMasterBanner("BuildMaster Events",
                    new BannerSection("Count:", ddlCount),
                    new BannerSection("Application:", ddlApplication)
                )
                {
                    { "Admin", AdministrationOverviewPage.BuildUrl() }
                },
                new ContentContainer(
                    new BorderBox(
                        events_table)
                )
            );
        }

        /// <summary>
        /// Builds the URL with no arguments, so the page opens with the defaults of 25 rows and any
        /// application.
        /// </summary>
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<EventsOverviewPage>();
        }
    }
}
