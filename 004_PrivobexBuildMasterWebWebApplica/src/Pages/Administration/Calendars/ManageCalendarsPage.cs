/*
 * Lists the calendars the current user may manage, in Core, Shared and Personal sections. The page
 * fetches the calendars once and groups them by type. It then hands each group to a private
 * CalendarList control, which renders a titled table with a create link, per-row edit, views and
 * delete links, and an empty-state row. Create, edit and delete all go to other calendar pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Calendars;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Calendars;

[PageTitle("Manage Calendars"), CanonicalUrl("/administration/calendars")]
internal sealed class ManageCalendarsPage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ManageCalendarsPage>();

    protected override void CreateChildControls()
    {
        var userContext = Privobex.Security.UserContext.Current;
        var calendars = Calendar.EnumerateCalendarsManageableByUser(userContext);
        // Indexing an ILookup with a key that has no entries yields an empty sequence. Each of the
        // three sections is therefore rendered even when its type has no calendars.
        var lookup = calendars.ToLookup(c => c.Type);

        this.MainContent.Add(
            new SimpleAdministrationBanner("Manage Calendars"),
            new ContentContainer(
                new CalendarList(CalendarType.Core, lookup[CalendarType.Core], userContext),
                new CalendarList(CalendarType.Shared, lookup[CalendarType.Shared], userContext),
                new CalendarList(CalendarType.Personal, lookup[CalendarType.Personal], userContext)
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/calendars/admin/managecalendarspage.cs.css"));


    /// <summary>
    /// Renders one calendar type as a titled table. The user context decides both whether the
    /// create link shows and what each row shows.
    /// </summary>
    private sealed class CalendarList : Div
    {
        public CalendarList(CalendarType type, IEnumerable<Calendar> calendars, UserContext userContext)
        {
            this.Classes.Add("calendar-list");
            // Checked once per list rather than per row, because the call depends only on the
            // user.
            var canManage = userContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);
            // A row links the name to the edit modal and the view count to CalendarViewsPage only
            // when the user can manage that calendar; otherwise both are plain text. Every row
            // gets the delete button.
            this.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        type.ToString(),
                        new ActionButtonContainer(new ModalHyperLink(EditCalendarPage.BuildUrl(type: type), "create"))
                        {
                            // Anonymous users never see the create link. Signed-in users always
                            // see it for Core, and for Shared or Personal only with the configure
                            // privilege.
                            Visible = !WebUserContext.IsAnonymous && (type == CalendarType.Core || canManage)
                        }
                    ),
                    new StyledTable(
                        new StyledTableHeaderRow([
                            "Name",
                            "Principal",
                            "Views",
                            "Last Modified",
                            ""
                        ]),
                        from c in calendars
                        select new StyledTableRow([
                            c.IsManangeableByUser(userContext) ? new ModalHyperLink(EditCalendarPage.BuildUrl(c.Data.Calendar_Id), c.Data.Calendar_Name) : new Span(c.Data.Calendar_Name),
                            c.Data.Principal_Name,
                            c.IsManangeableByUser(userContext) ? new A(CalendarViewsPage.BuildUrl(c.Data.Calendar_Id), c.Views.Count + " views") : new Span(c.Views.Count + " views"),
                            WUtil.FormatFriendlyUserActionTime(c.Data.ModifiedBy_User_Name, c.Data.ModifiedOn_Date),
                            new ActionButtonContainer(new SmallDeleteButton { Href = DeleteCalendarPage.BuildUrl(c.Data.Calendar_Id) })

                        ]),
                        new StyledTableRow(
                            new StyledTableCell($"There are no calendars in this context.")
                            {
                                ColumnSpan = 4
                            })
                        {
                            // The empty-state row is hidden once the group holds any calendar.
                            Visible = !calendars.Any()
                        }
                    )
                )
            );
        }
    }
}
