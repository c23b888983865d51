/*
 * Serves a modal page that creates or edits a scheduled-job resource monitor. It first loads the
 * existing monitor, if any, and checks the manage-monitors privilege against the relevant
 * application. It then builds the page: a schedule editor, a trigger editor, an active checkbox
 * and action buttons. On Save it serializes a fresh ScheduledJobMonitor carrying the editor's cron
 * expression, plus the trigger configuration. It then creates or updates the database record, asks
 * the service messenger to run the executer for that id, and closes the modal. The nested
 * RecurringScheduleEditor maps between a cron string and daily, weekly, monthly or custom form
 * fields, and validates them on the server.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;

[ModalPage]
[CanonicalUrl("/repository-monitors/edit-scheduled-job")]
internal class EditScheduledJobPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public int? MonitorId { get; set; }

    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Passing a monitorId opens the page in edit mode; passing only an applicationId, or neither,
    /// opens it in create mode for that application or for a global monitor.
    /// </summary>
    public static string BuildUrl(int? monitorId, ApplicationId? applicationId)
    {
        return BuildUrlBase<EditScheduledJobPage>(
            Arg(nameof(MonitorId), monitorId),
            Arg(nameof(ApplicationId), applicationId)
        );
    }

    protected override void CreateChildControls()
    {
        ResourceMonitorModel model;
        // Edit path: the monitor is loaded before the privilege check because the check is scoped
        // to the stored monitor's application, not to the query string.
        if (this.MonitorId != null)
        {
            model = ResourceMonitorModel.Create(this.MonitorId.Value);

            if (model.Monitor is not ScheduledJobMonitor)
                throw new InvalidOperationException("Monitor is not a ScheduledJobMonitor");

            // A monitor with no application needs the privilege system-wide; otherwise it is
            // checked against that application id.
            if (model.MonitorInfo.Application_Id == null)
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors);
            else
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors, null, model.MonitorInfo.Application_Id);
        }
        else
        {
            model = null;

            // Create path: the privilege scope comes from the optional ApplicationId query-string
            // argument.
            if (this.ApplicationId == null)
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors);
            else
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors, null, (int?)this.ApplicationId);
        }

        var attr = typeof(ScheduledJobMonitor).GetCustomAttribute<DisplayNameAttribute>();
        // Falls back to the CLR type name when the class has no DisplayNameAttribute, so the title
        // reads "Create X" or "Edit X".
        var name = attr?.DisplayName ?? typeof(ScheduledJobMonitor).Name;

        this.Title = (model is null ? "Create " : "Edit ") + name;

        var ctlSchedule = new RecurringScheduleEditor();
        ResourceMonitorTriggerEditor ctlTriggerEditor;

        if (model is null)
        {
            ctlTriggerEditor = new ResourceMonitorTriggerEditor(this.ApplicationId, null);
        }
        else
        {
            // The cast relies on the type check above; the setter spreads the stored cron
            // expression across the dropdowns, time picker and cron text box.
            ctlSchedule.CronExpressionValue = ((ScheduledJobMonitor)model.Monitor).CronExpression;
            ctlTriggerEditor = new ResourceMonitorTriggerEditor(model);
        }

        if (model is not null)
        {
            object lblLastRun;
            // A monitor that has never run shows an italic "not run yet" instead of a timestamp
            // and state link.
            if (model.MonitorInfo.LastRun_Date != null)
            {
                lblLastRun = new SimplePageControl([
                    WUtil.FormatUtcDateTime(model.MonitorInfo.LastRun_Date, DateTimeFormat.Long),
                    " ",
                    new A(ListResourceMonitorStatesPage.BuildUrl(model.MonitorInfo.ResourceMonitor_Id), "[view branches]")
                ]);
            }
            else
            {
                lblLastRun = new I("not run yet");
            }

            this.MainContent.Add(new SlimFormField("Last run:", lblLastRun));
        }

        // The checkbox shows the inverse of Inactive_Indicator; for a new monitor the null model
        // yields false, so the box starts checked.
        var chkInactive = new AhCheckboxInput("Scheduled job is active")
        {
            Checked = !(model?.MonitorInfo.Inactive_Indicator ?? false)
        };

        // The delete button is built with id default when creating, but it is hidden in that case,
        // so that URL is never shown.
        this.MainContent.Add(
            ctlSchedule,
            ctlTriggerEditor,
            new SlimFormField("Active:", chkInactive),
            new ActionButtonContainer([
                new LeftAlignedButtonContainer(
                    new ButtonLink(DeleteResourceMonitorPage.BuildUrl(model?.MonitorInfo.ResourceMonitor_Id ?? default), "Delete...")
                    {
                        Visible = model is not null,
                        Color = ButtonColor.Red
                    }
                ),
                new PostBackButtonLink(
                    "Save",
                    async () =>
                    {
                        // Only CronExpression is copied from the form; any other
                        // ScheduledJobMonitor properties keep their defaults on every save.
                        var monitor = new ScheduledJobMonitor()
                        {
                            CronExpression = ctlSchedule.CronExpressionValue
                        };

                        var monitorConfig = Persistence.SerializeToPersistedObjectXml(monitor);
                        var triggerConfig = Persistence.SerializeToPersistedObjectXml(ctlTriggerEditor.CreateInstance());

                        // The stored monitor's application wins over the query string; a non-null
                        // ResourceMonitor_Id updates that record and null creates one, and the
                        // inactive flag is the negated checkbox.
                        int? monitorId = await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(
                            monitorConfig, triggerConfig, model?.MonitorInfo.Application_Id ?? (int?)this.ApplicationId, null, !chkInactive.Checked,
                            model?.MonitorInfo.ResourceMonitor_Id
                        );

                        // Asks the service to run the executer for the saved id right after
                        // saving.
                        BuildMasterServiceMessenger.RunResourceMonitorExecuter(monitorId.Value);

                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            ])
        );
    }

    /// <summary>
    /// Left empty; privilege checks are done in CreateChildControls, where the monitor's
    /// application is known.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    private sealed class RecurringScheduleEditor : SimplePageControl
    {
        /// <summary>
        /// These option values are matched as literal strings by the Hideable rules, the getter and
        /// the validator, and the setter assigns ScheduleType.ToString(), so they must match those
        /// enum names.
        /// </summary>
        private readonly Select ddlSchedule = new(
            new Option("Every day", "Daily"),
            new Option("Weekly", "Weekly"),
            new Option("Monthly", "Monthly"),
            new Option("Custom", "Custom")
        );

        /// <summary>
        /// Tags must be exact DayOfWeek names, because the getter turns each selected tag into a
        /// DayOfWeek with Enum.Parse.
        /// </summary>
        private readonly TagTextBox2 ddlWeekdays = new([
            "Sunday",
            "Monday",
            "Tuesday",
            "Wednesday",
            "Thursday",
            "Friday",
            "Saturday"
        ]);

        /// <summary>
        /// Offers days 1 through 31, with the option text equal to the value.
        /// </summary>
        private readonly Select ddlDayOfMonth = new(Enumerable.Range(1, 31).Select(i => new Option(i.ToString(), i.ToString())));
        private readonly AhTextInput txtCron = new() { Placeholder = "0 0 0 * * ?" };
        private readonly AhTimePicker txtScheduleTime = new() { IsIdRequired = true, Placeholder = "e.g. 12:00 am" };

        public RecurringScheduleEditor()
        {
            // The validator is attached to the schedule field, but it checks all of the editor's
            // inputs.
            var ctlServerValidator = new SimpleServerValidator(ValidateSchedule);

            this.Controls.Add(
                new SlimFormField("Schedule:", this.ddlSchedule, ctlServerValidator),
                new Hideable(new SlimFormField("Run on weekdays:", this.ddlWeekdays))
                {
                    Hideable.ShowIf(this.ddlSchedule, "Weekly")
                },
                new Hideable(
                    new SlimFormField("Run on day of month:", this.ddlDayOfMonth, new Hideable(
                        new InfoBox(InfoBoxType.Warning, "This will ", new I("not"), " run every month because not all months have those many days; consider using 1-28 if you this to run each month.")
                    )
                    {
                        // Shows the warning only for 29, 30 or 31, since months without that day
                        // would be skipped.
                        Hideable.ShowIf(this.ddlDayOfMonth, "29"),
                        Hideable.ShowIf(this.ddlDayOfMonth, "30"),
                        Hideable.ShowIf(this.ddlDayOfMonth, "31"),
                    })
                )
                {
                    Hideable.ShowIf(this.ddlSchedule, "Monthly")
                },
                new Hideable(new SlimFormField("Schedule (cron format):", this.txtCron)
                {
                    HelpText = new LiteralHtml("This cron expression determines when the repository will be checked for changes. See the <a target=\"_blank\" href=\"https://www.quartz-scheduler.net/documentation/quartz-3.x/tutorial/crontrigger.html\">Quartz Documentation</a> for information about this format as well as examples.", false)
                })
                {
                    // The cron text box appears only for Custom, while the time picker below is
                    // hidden and not required in that case.
                    Hideable.ShowIf(this.ddlSchedule, "Custom")
                },
                new Hideable(new SlimFormField("Run at time:", new Hideable(this.txtScheduleTime)
                {
                    Hideable.NotRequiredIf(this.ddlSchedule, "Custom")
                }) { Hideable.HideIf(this.ddlSchedule, "Custom") })
            );
        }

        public string CronExpressionValue
        {
            get
            {
                // Custom returns the raw text without trimming; only the validator trims it.
                if (this.ddlSchedule.SelectedValue == "Custom")
                    return this.txtCron.Value;

                // Without a chosen time, no preset schedule can be built, so null is returned.
                if (this.txtScheduleTime.TimeFromMidnight is not TimeSpan t)
                    return null;

                var segment = $"{t.Seconds} {t.Minutes} {t.Hours}";
                var weekdays = this.ddlWeekdays.SelectedTags.Select(d => (DayOfWeek)Enum.Parse(typeof(DayOfWeek), d));
                // Falls back to day 1 if the dropdown value does not parse as an integer.
                var day = AH.ParseInt(this.ddlDayOfMonth.SelectedValue) ?? 1;

                // For example, Weekly at 14:30 with Monday selected calls BuildWeekly(14:30,
                // [Monday]); an unknown selection yields null.
                return this.ddlSchedule.SelectedValue switch
                {
                    "Daily" => SimpleCronExpression.BuildDaily(t).CronExpressionValue,
                    "Weekly" => SimpleCronExpression.BuildWeekly(t, weekdays).CronExpressionValue,
                    "Monthly" => SimpleCronExpression.BuildMonthly(t, day).CronExpressionValue,
                    _ => null
                };
            }
            set
            {
                // The parsed expression supplies every field at once; weekdays are added to the
                // current tags rather than replacing them, which matches the single call on a
                // freshly built editor.
                var exp = new SimpleCronExpression(value);
                this.ddlSchedule.SelectedValue = exp.ScheduleType.ToString();
                foreach (var weekday in exp.Weekdays)
                    this.ddlWeekdays.SelectedTags.Add(weekday);
                this.ddlDayOfMonth.SelectedValue = exp.DayOfMonth.ToString();
                this.txtScheduleTime.TimeFromMidnight = exp.TimeFromMidnight;
                this.txtCron.Value = exp.CronExpressionValue;
            }
        }

        private ValidationResults ValidateSchedule()
        {
            // A hidden editor always passes, so it cannot block a postback.
            if (!this.Visible)
                return true;

            if (this.ddlSchedule.SelectedValue == "Custom")
            {
                try
                {
                    // Quartz throws on an invalid expression, and its message becomes the
                    // validation error shown to the user.
                    Quartz.CronExpression.ValidateExpression(this.txtCron.Value.Trim());
                    return true;
                }
                catch (Exception ex)
                {
                    return new ValidationResults(false, ex.Message);
                }
            }
            else
            {
                // Every preset schedule needs a time; Weekly also needs at least one weekday,
                // while Monthly always has a day from the dropdown.
                if (this.txtScheduleTime.TimeFromMidnight is null)
                    return new ValidationResults(false, "Run at time is required.");

                if (this.ddlSchedule.SelectedValue == "Weekly" && this.ddlWeekdays.SelectedTags.Count == 0)
                    return new ValidationResults(false, "At least one weekday must be selected.");

                return true;
            }
        }
    }
}
