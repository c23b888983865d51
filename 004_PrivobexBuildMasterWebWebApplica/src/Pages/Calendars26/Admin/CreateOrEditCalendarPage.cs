/*
 * Shows a modal admin form that creates a calendar, or edits one when a calendar id is in the
 * query string. CreateChildControls loads the existing record and maps its stored configuration
 * flags onto dropdowns and checkboxes. It also adds a server validator for unique names and a
 * postback button. On submit, the control values are folded back into a Calendar26Configuration,
 * serialized to persisted-object XML, and passed with the name and optional id to the database
 * call, after which the modal closes.
 */
using System.Linq;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Web.Controls.AhControls;
using Privobex.Web.Controls.ButtonLinks;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars26.Admin;

[CanonicalUrl("/calendars26/edit")]
[PageTitle("Create Calendar")]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[ModalPage(Width = 600, Height = 350)]
internal sealed class CreateOrEditCalendarPage : BuildMasterSimplePage
{
    /// <summary>
    /// A missing id means create mode; an id that matches no calendar ends the request with a 404.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? CalendarId { get; set; }

    /// <summary>
    /// Pass null to build the link for create mode.
    /// </summary>
    public static string BuildUrl(int? calendarId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditCalendarPage>(
        Arg(nameof(CalendarId), calendarId)
    );

    protected override void CreateChildControls()
    {
        Tables.Calendars26? calendar = null;

        if (this.CalendarId != null)
        {
            // Throwing here means later code can treat a null calendar as create mode only.
            calendar = DB.Calendars26_GetCalendar(this.CalendarId.Value) ?? throw new HttpException(404, "Calendar not found.");
        }

        if (calendar != null)
        {
            this.Title = $"Edit Calendar {calendar.Calendar_Name}";
        }

        var ddlApplications = new Select2(ApplicationCache.GetApplications(returnInactive: false).Select(a => new Option(a.Application_Name, a.Application_Id.ToString()))
            .ToArray())
        {
            AllowMultiple = true,
            PlaceHolder = "All Applications"
        };

        // With no calendar or configuration the comparison is false, so nothing is preselected and
        // the "All Applications" placeholder shows.
        if (calendar?.Calendar26Configuration?.ApplicationIds.Length > 0)
        {
            ddlApplications.SelectedValues = calendar.Calendar26Configuration.ApplicationIds.Select(id => id.ToString()).ToArray();
        }

        var txtName = new AhTextInput { Required = true, Value = calendar?.Calendar_Name };
        // Two stored flags become one choice: ShowOnlyLastStage true gives F, otherwise
        // ShowPastDeployments true gives A, otherwise H. A new calendar gets H. On save, F sets
        // both flags and A sets only ShowPastDeployments.
        var ddlPastDeployments = new Privobex.Web.Controls.SimpleHtml.Select([
            new Option("Show Final Stage", "F"),
            new Option("Show All Stages", "A"),
            new Option("Do Not Show", "H")
        ])
        {
            SelectedValue = calendar?.Calendar26Configuration?.ShowOnlyLastStage == true ? "F" : calendar?.Calendar26Configuration?.ShowPastDeployments == true ? "A" : "H"
        };
        var ddlFutureDeployments = new Privobex.Web.Controls.SimpleHtml.Select([
            new Option("Show All", "A"),
            new Option("Do Not Show", "H"),
            new Option("Other", "O")
        ]);

        // New calendars default all three future flags to true, so the dropdown starts at "Show
        // All".
        bool showScheduled = calendar?.Calendar26Configuration?.ShowScheduledDeployments ?? true;
        bool showTargetDates = calendar?.Calendar26Configuration?.ShowTargetDates ?? true;
        bool showGeneratedDates = calendar?.Calendar26Configuration?.ShowGeneratedDates ?? true;
        // Example: scheduled true, target false and generated true gives "O", which reveals the
        // checkboxes holding each flag.
        if (showScheduled && showTargetDates && showGeneratedDates)
        {
            ddlFutureDeployments.SelectedValue = "A";
        }
        else if (showScheduled || showTargetDates || showGeneratedDates)
        {
            ddlFutureDeployments.SelectedValue = "O";
        }
        else
        {
            ddlFutureDeployments.SelectedValue = "H";
        }

        // The checkboxes keep their stored values whatever the dropdown shows, but save reads them
        // only when "O" is chosen.
        var chkShowScheduledDeployments = new AhCheckboxInput("Show Scheduled Deployments")
        {
            Checked = calendar?.Calendar26Configuration?.ShowScheduledDeployments ?? true
        };
        var chkShowTargetDates = new AhCheckboxInput("Show Target Dates")
        {
            Checked = calendar?.Calendar26Configuration?.ShowTargetDates ?? true
        };
        var chkShowGeneratedDates = new AhCheckboxInput("Show Generated Dates")
        {
            Checked = calendar?.Calendar26Configuration?.ShowGeneratedDates ?? true
        };
        // New calendars show weekends by default.
        var chkHideWeekends = new AhCheckboxInput("Hide Weekends")
        {
            Checked = calendar?.Calendar26Configuration?.HideWeekends ?? false
        };

        Add(this.MainContent, [
            new SlimFormField("Name", txtName, new Div(new SimpleServerValidator(() =>
            {
                // Skipping the loaded calendar's id lets an edit keep its own name. In create mode
                // the id is null, so any calendar with the same name fails validation.
                if (DB.Calendars26_GetCalendars().Any(c => c.Calendar_Name == txtName.Value && c.Calendar_Id != calendar?.Calendar_Id))
                {
                    return new Privobex.Web.ValidationResults(false, "Calendar name already exists.");
                }

                return true;
            }) { Solid = false })),
            new SlimFormField("Applications", ddlApplications),
            new SlimFormField("Past Deployments", ddlPastDeployments),
            new SlimFormField("Future Deployments", [
                ddlFutureDeployments,
                new Hideable(new Div(
                    new Div(chkShowScheduledDeployments),
                    new Div(chkShowGeneratedDates),
                    new Div(chkShowTargetDates)
                ))
                {
                    // The checkbox group is visible only while the dropdown is set to "O".
                    Hideable.ShowIf(ddlFutureDeployments, "O")
                }
            ]),
            new SlimFormField("Display Options", new Div(chkHideWeekends)),
            new ActionButtonContainer(
                new PostBackButtonLink((calendar != null) ? "Save" : "Create", () =>
                {
                    var name = txtName.Value;
                    // Example: dropdown "A" sets all three future flags true whatever the
                    // checkboxes say, "H" sets all false, and "O" copies each checkbox.
                    var configuration = Persistence.SerializeToPersistedObjectXml(new Calendar26Configuration
                    {
                        ApplicationIds = ddlApplications.SelectedValues.Select(int.Parse).ToArray(),
                        ShowPastDeployments = ddlPastDeployments.SelectedValue == "A" || ddlPastDeployments.SelectedValue == "F",
                        ShowOnlyLastStage = ddlPastDeployments.SelectedValue == "F",
                        ShowScheduledDeployments = ddlFutureDeployments.SelectedValue == "A" || (ddlFutureDeployments.SelectedValue == "O" && chkShowScheduledDeployments.Checked),
                        ShowTargetDates = ddlFutureDeployments.SelectedValue == "A" || (ddlFutureDeployments.SelectedValue == "O" && chkShowTargetDates.Checked),
                        ShowGeneratedDates = ddlFutureDeployments.SelectedValue == "A" || (ddlFutureDeployments.SelectedValue == "O" && chkShowGeneratedDates.Checked),
                        HideWeekends = chkHideWeekends.Checked
                    });

                    // The id is null in create mode and the loaded calendar's id when editing.
                    DB.Calendars26_CreateOrUpdateCalendar(name, configuration, calendar?.Calendar_Id);
                    // The modal closes only after the save call returns without throwing.
                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        ]);
    }
}
