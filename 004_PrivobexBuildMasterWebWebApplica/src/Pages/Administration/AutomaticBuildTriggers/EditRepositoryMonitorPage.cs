/*
 * Builds a modal form that creates a repository monitor or edits an existing one, then saves it
 * through a single create-or-update database call. CreateChildControlsAsync loads the stored
 * monitor when an id is given, checks privileges for the application in context, builds every
 * input, and fills them from the record. The monitor's own settings come from an extension editor
 * chosen by the monitor's runtime type. Its RepositoryMonitorPropertiesAttribute decides which
 * schedule, branch and action fields appear. ctlEdit_JS, rendered as a document-ready script,
 * reads the control IDs and the properties field to show and hide fields, keep the cron text and
 * the friendly schedule pickers in step, and fill the name placeholder. The Save handler turns the
 * control values into the stored columns.
 */
using System.Reflection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Quartz;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers
{
    [ModalPage(MinimumHeight = 500)]
    [PageTitle("Create Repository Monitor")]
    [CanonicalUrl("/administration/repository-monitors/edit")]
    internal sealed class EditRepositoryMonitorPage : BuildMasterSimplePage, Privobex.BuildMaster.Web.Security.IPrivilegesValidator
    {
        /// <summary>
        /// Quartz cron with a leading seconds field: second 0 of every fourth minute from minute 0,
        /// so it fires at :00, :04, :08 and so on. It is both the value that marks a stored
        /// schedule as "default" and the value saved when "default" is chosen.
        /// </summary>
        private const string DefaultSchedule = "0 0/4 * * * ?";

        /// <summary>
        /// These fields are set in CreateChildControlsAsync and read later by the Save handler and
        /// by ctlEdit_JS, which writes their client IDs into script, so they must be assigned
        /// before rendering.
        /// </summary>
        private SelectList ddlServer;
        private SelectList ddlAction;
        private AhCheckboxInput chkCreateVariables;
        private AhTextInput txtReleaseFilter;
        private SimpleHtml.Div fldActionReleaseCustom;
        private SlimFormField fldActionBuild;
        private AhTextInput txtPlan;
        private SlimFormField fldActionPlan;
        private AhTextInput txtBranchFilter;
        private ExtensionEditor ctlEditor;
        /// <summary>
        /// Taken from the monitor type's attribute, or a default instance when absent. It decides
        /// whether the daily/weekly/monthly schedule UI, the branch field and the build action are
        /// offered.
        /// </summary>
        private RepositoryMonitorPropertiesAttribute properties;
        private ApplicationAndGroupPicker ddlApplicationsAndGroups;

        /// <summary>
        /// When present, the page edits that monitor and the type comes from its stored
        /// configuration. When absent, RepositoryMonitorType picks the type of a new monitor.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? RepositoryMonitorId { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type RepositoryMonitorType { get; set; }
        /// <summary>
        /// Preselects and fixes the application for a new monitor; when given, the application
        /// picker is hidden.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }

        /// <summary>
        /// Link for editing an existing monitor; the type is recovered from the saved
        /// configuration, so only the id is passed.
        /// </summary>
        public static string BuildUrl(int repositoryMonitorId) => HttpArgumentProvider.BuildUrl<EditRepositoryMonitorPage>(Arg(nameof(RepositoryMonitorId), repositoryMonitorId));
        /// <summary>
        /// Link for creating a monitor of the given type, optionally tied to an application.
        /// </summary>
        public static string BuildUrl(Type repositoryMonitorType, int? applicationId = null) => HttpArgumentProvider.BuildUrl<EditRepositoryMonitorPage>(Arg(nameof(RepositoryMonitorType), repositoryMonitorType), Arg(nameof(ApplicationId), applicationId));

        protected override async Task CreateChildControlsAsync()
        {
            // Stays null when creating; later steps use that null to tell create from edit.
            var repositoryMonitor = default(Data.Tables.RepositoryMonitors_Extended);
            if (this.RepositoryMonitorId != null)
            {
                var repositoryMonitors = await DB.RepositoryMonitors_GetRepositoryMonitorAsync(this.RepositoryMonitorId);
                repositoryMonitor = repositoryMonitors.RepositoryMonitors_Extended.FirstOrDefault();
                // An id with no matching record closes the dialog instead of showing an empty
                // form.
                if (repositoryMonitor == null)
                {
                    this.CloseModalWindow();
                    return;
                }
                // The type stored with the monitor replaces any type passed in the query string.
                if (!string.IsNullOrWhiteSpace(repositoryMonitor.RepositoryMonitor_Configuration))
                    this.RepositoryMonitorType = Privobex.Serialization.Persistence.DeserializeFromPersistedObjectXml<Privobex.Extensibility.RepositoryMonitors.RepositoryMonitor>(repositoryMonitor.RepositoryMonitor_Configuration, true).GetType();
            }

            // The query-string application takes precedence over the record's. A global context
            // requires the monitor-management privilege, while an application context requires the
            // manage-application privilege for that application.
            var appInContext = (Privobex.BuildMaster.ApplicationId)(this.ApplicationId ?? repositoryMonitor?.Application_Id);
            if (appInContext.IsGlobal)
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors);
            else
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, null, (int?)appInContext);

            var txtName = new AhTextInput
            {
                IsIdRequired = true,
                Required = true,
                MaxLength = 255,
                ServerValidate = v =>
                {
                    // Checks the candidate name against all monitors, ignoring case, but skips the
                    // monitor being edited so it can keep its own name. When creating,
                    // RepositoryMonitorId is null, so every existing monitor takes part in the
                    // check.
                    var repositoryMonitors = DB.RepositoryMonitors_GetRepositoryMonitors(true);
                    bool isNameTaken = repositoryMonitors.Any(m => m.RepositoryMonitor_Id != this.RepositoryMonitorId && string.Equals(m.RepositoryMonitor_Name, v, StringComparison.OrdinalIgnoreCase));
                    return !isNameTaken ? Privobex.Web.ValidationResults.Valid : new ValidationResults(false, "Repository monitor names must be unique.");
                }
            };

            // These starting items are reworked further down when the type asks for the schedule
            // UI.
            var ddlSchedule = new SelectList
            {
                IsIdRequired = true,
                Items =
                {
                    new SelectListItem("Default (every 4 minutes)", "default"),
                    new SelectListItem("Custom", "custom")
                }
            };
            var txtCron = new AhTextInput
            {
                IsIdRequired = true,
                ID = "txtCron",
                Value = DefaultSchedule,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v =>
                {
                    if (ddlSchedule.SelectedValue == "default")
                        return Privobex.Web.ValidationResults.Valid;

                    try
                    {
                        // Quartz throws on an invalid expression, and its message becomes the
                        // validation error shown to the user.
                        CronExpression.ValidateExpression(v.Trim());
                        return Privobex.Web.ValidationResults.Valid;
                    }
                    catch (Exception ex)
                    {
                        return new ValidationResults(false, ex.Message);
                    }
                }
            };

            // Offers days 1 through 31; the script writes the chosen number into the day-of-month
            // cron field.
            var ddlScheduleDay = new SelectList(Enumerable.Range(1, 31).Select(i => new SelectListItem(i.ToString(), i.ToString()))) { IsIdRequired = true };
            var ctlDayWarning = new InfoBox(
                InfoBoxType.Warning,
                new object[] { "This will ", new Privobex.Web.Controls.SimpleHtml.I("not"), " run every month because not all months have those many days; consider using 1-28 if you this to run each month." }
            )
            {
                // Starts hidden; the script shows it whenever the chosen day is above 28.
                IsIdRequired = true,
                Style = "display: none;"
            };
            var fldScheduleMonthly = new SlimFormField("Run on day:", ddlScheduleDay, ctlDayWarning) { IsIdRequired = true };

            var ddlScheduleWeekdays = new TagTextBox(new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" })
            {
                // Requires at least one weekday only when "weekly" is the selected schedule, and
                // that option exists only under the schedule UI.
                IsIdRequired = true,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = s => ddlSchedule.SelectedValue != "weekly" || !string.IsNullOrEmpty(s) ? Privobex.Web.ValidationResults.Valid : new ValidationResults(false, "At least one weekday must be selected.")
            };
            var fldScheduleWeekly = new SlimFormField("Run on days:", ddlScheduleWeekdays) { IsIdRequired = true };

            // Defaults to midnight; the script moves it to match the seconds, minutes and hours of
            // the cron text.
            var txtScheduleTime = new TimePicker { ID = "txtScheduleTime", TimeFromMidnight = TimeSpan.Zero };
            var fldScheduleTime = new SlimFormField("Run at time:", txtScheduleTime) { IsIdRequired = true };

            var fldScheduleCustom = new SlimFormField("Schedule (cron format):", txtCron)
            {
                IsIdRequired = true,
                Category = "Advanced",
                HelpText = new LiteralHtml("This cron expression determines when the repository will be checked for changes. See the <a target=\"_blank\" href=\"https://www.quartz-scheduler.net/documentation/quartz-3.x/tutorial/crontrigger.html\">Quartz Documentation</a> for information about this format as well as examples.")
            };

            // The "(local)" option has an empty value, and the server ids that follow are stored
            // as strings that AH.ParseInt converts on save.
            this.ddlServer = new SelectList(new SelectListItem("(local)", ""));
            var items = this.ddlServer.Items;
            var servers = await DB.Servers_GetServersAsync();
            items.AddRange(from s in servers orderby s.Server_Name select new SelectListItem(s.Server_Name, s.Server_Id.ToString()));

            // The chosen value decides what is saved: "disabled" saves the monitor inactive,
            // "plan" keeps the script name, and "build" allows the variables flag.
            this.ddlAction = new SelectList
            {
                IsIdRequired = true,
                Items =
                {
                    new SelectListItem("Create new build", "build"),
                    new SelectListItem("Execute a custom script", "plan"),
                    new SelectListItem("Nothing (disabled)", "disabled")
                }
            };

            // "all" and "latest" are copied into txtReleaseFilter by the script; "custom" reveals
            // the release number box instead.
            var ddlCreateInRelease = new SelectList
            {
                IsIdRequired = true,
                Items =
                {
                    new SelectListItem("All active releases", "all"),
                    new SelectListItem("Latest release", "latest"),
                    new SelectListItem("Specific release…", "custom")
                }
            };

            this.chkCreateVariables = new AhCheckboxInput
            {
                LabelText = "Create $Branch and related variables on build"
            };
            // Only these two type names get a more specific label; every other type keeps the
            // generic wording.
            if (this.RepositoryMonitorType?.FullName == "Privobex.Extensions.Subversion.RepositoryMonitors.SvnRepositoryMonitor")
                this.chkCreateVariables.LabelText = "Create $Branch and $RevisionNumber variables on build";
            else if (this.RepositoryMonitorType?.FullName == "Privobex.Extensions.Git.RepositoryMonitors.GitRepositoryMonitor")
                this.chkCreateVariables.LabelText = "Create $Branch and $CommitHash variables on build";

            var ctlCreateOptsDetail = new SimpleHtml.Div(
                new SimpleHtml.Div(),
                new SimpleHtml.Div(this.chkCreateVariables)
            );
            var ctlCreateInRelease = new SimpleHtml.Div(
                new SimpleHtml.Div("Create in release:"),
                new SimpleHtml.Div(ddlCreateInRelease)
            );
            // Starts at "all" so it matches the first release option; this text box, not the
            // dropdown, is what gets saved.
            this.txtReleaseFilter = new AhTextInput { IsIdRequired = true, Value = "all" };
            this.fldActionReleaseCustom = new SimpleHtml.Div(
                new SimpleHtml.Div("Release number:"),
                new SimpleHtml.Div(this.txtReleaseFilter)
            )
            {
                IsIdRequired = true
            };
            this.fldActionBuild = new SlimFormField("Build options:", ctlCreateOptsDetail, ctlCreateInRelease, this.fldActionReleaseCustom)
            {
                IsIdRequired = true
            };

            // Autocomplete source for the script box: it lists the execution plans visible in the
            // application context as app-relative ids, and the item source is disposed once
            // enumeration ends.
            async IAsyncEnumerable<string> getPlanNames(string val, AhHttpContext ctx)
            {
                using (var raftItems = new RaftItemSource(false))
                {
                    var planinfos = await raftItems.GetAllItemsForContextAsync(appInContext, RaftItemType.ExecutionPlan);
                    foreach (var i in planinfos)
                        yield return i.RaftItemId.ToAppRelativeId(appInContext);
                }
            }
            this.txtPlan = new AhTextInput
            {
                GetAutoCompleteValues = getPlanNames,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = s => string.IsNullOrEmpty(s) && this.ddlAction.SelectedValue == "plan" ? new ValidationResults(false, "Script name is required.") : Privobex.Web.ValidationResults.Valid
            };
            this.fldActionPlan = new SlimFormField("Script:", this.txtPlan)
            {
                IsIdRequired = true,
                HelpText = "Enter the name of a global or application-scoped script to execute when a new commit is detected in the repository. This may be left blank if the hook is scoped to a specific application."
            };

            this.txtBranchFilter = new AhTextInput
            {
                MaxLength = 255,
                Placeholder = "all branches",
                ServerValidate = v =>
                {
                    // A blank filter means all branches and is accepted.
                    if (string.IsNullOrWhiteSpace(v))
                        return Privobex.Web.ValidationResults.Valid;

                    try
                    {
                        // The Regex is built only to test the pattern; a parse error's message
                        // becomes the validation error.
                        new Regex(v);
                        return Privobex.Web.ValidationResults.Valid;
                    }
                    catch (Exception ex)
                    {
                        return new ValidationResults(false, ex.Message);
                    }
                }
            };

            if (this.RepositoryMonitorId != null)
            {
                // The configuration is deserialized again so the editor matching the runtime type
                // can be bound to the stored values.
                var monitor = Privobex.Serialization.Persistence.DeserializeFromPersistedObjectXml<Privobex.Extensibility.RepositoryMonitors.RepositoryMonitor>(repositoryMonitor.RepositoryMonitor_Configuration, true);
                this.ctlEditor = RepositoryMonitorEditor.GetEditor(monitor.GetType());
                this.ctlEditor.BindToInstance(monitor);

                this.RepositoryMonitorType = monitor.GetType();

                txtName.Value = repositoryMonitor.RepositoryMonitor_Name;
                txtCron.Value = repositoryMonitor.CronExpression_Text;
                // Only an exact match with DefaultSchedule counts as default; any other
                // expression, even an equal one written differently, shows as custom.
                if (txtCron.Value == DefaultSchedule)
                    ddlSchedule.SelectedValue = "default";
                else
                    ddlSchedule.SelectedValue = "custom";

                // Inactive wins over a stored script name, so an inactive monitor with a plan
                // shows as "disabled"; an active one without a plan shows as "build".
                if (!repositoryMonitor.Active_Indicator)
                    ddlAction.SelectedValue = "disabled";
                else if (!string.IsNullOrEmpty(repositoryMonitor.Plan_Name))
                    ddlAction.SelectedValue = "plan";
                else
                    ddlAction.SelectedValue = "build";

                // An empty stored filter falls back to "all". A stored "latest" selects that
                // option, while a value like "3.2" matches no option and selects "custom", which
                // leaves the number in the text box.
                txtReleaseFilter.Value = AH.CoalesceString(repositoryMonitor.ReleaseNumberFilter_Text, "all");
                if (ddlCreateInRelease.Items.Any(i => i.Value == txtReleaseFilter.Value))
                    ddlCreateInRelease.SelectedValue = txtReleaseFilter.Value;
                else
                    ddlCreateInRelease.SelectedValue = "custom";
                txtPlan.Value = repositoryMonitor.Plan_Name;
                chkCreateVariables.Checked = repositoryMonitor.CreateVariables_Indicator;
                // A null server id becomes the empty string, which selects "(local)".
                this.ddlServer.SelectedValue = repositoryMonitor.ExecuteOn_Server_Id?.ToString() ?? string.Empty;
                this.txtBranchFilter.Value = repositoryMonitor.BranchFilter_Text;
            }
            else
            {
                this.ctlEditor = RepositoryMonitorEditor.GetEditor(this.RepositoryMonitorType);
            }
            // Gives the extension editor the application context for resolving secure resources.
            this.ctlEditor.EditorContext = new Privobex.Extensibility.SecureResources.ResourceResolutionContext((int?)appInContext);

            this.properties = this.RepositoryMonitorType.GetCustomAttribute<RepositoryMonitorPropertiesAttribute>() ?? new RepositoryMonitorPropertiesAttribute();
            if (this.properties.UseScheduleUI)
            {
                // Under the schedule UI the form always has fields of its own, so the editor's "no
                // properties" notice is hidden.
                this.ctlEditor.HideNoPropertiesMessage = true;
                fldScheduleCustom.Category = null;
                // Swaps "default" for daily, weekly and monthly, leaving those three plus
                // "custom". A new monitor starts at midnight daily, and the stored cron is
                // categorized to pick the matching option in lower case.
                ddlSchedule.Items.RemoveAll(i => i.Value == "default");
                ddlSchedule.Items.InsertRange(0, new SelectListItem[]
                {
                    new SelectListItem("Daily", "daily"),
                    new SelectListItem("Weekly", "weekly"),
                    new SelectListItem("Monthly", "monthly")
                });
                if (repositoryMonitor == null)
                    txtCron.Value = "0 0 0 * * ?";

                ddlSchedule.SelectedValue = WUtil.CategorizeCronExpression(txtCron.Value).ToLowerInvariant();
            }
            else
            {
                // Without the schedule UI, only the default/custom choice and the cron box remain.
                fldScheduleMonthly.Visible = false;
                fldScheduleWeekly.Visible = false;
                fldScheduleTime.Visible = false;
            }

            // A system-only type always needs the monitor-management privilege and cannot create
            // builds, so the build action is removed.
            if (this.properties.SystemOnly)
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors);
                this.ddlAction.Items.RemoveAll(i => i.Value == "build");
            }

            var readOnly = false;
            // A user without the monitor-management privilege must hold manage-application rights
            // for the record's application or group; if so, the application picker is made
            // read-only.
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Monitors_ManageMonitors))
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, repositoryMonitor?.ApplicationGroup_Id, repositoryMonitor?.Application_Id);
                readOnly = true;
            }

            // Uses the type's display name when it has one, otherwise the bare class name. The
            // same text feeds the title, the name placeholder and the prefix that the script uses.
            var repositoryMonitorTypeName = this.RepositoryMonitorType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.RepositoryMonitorType.Name;
            if (this.RepositoryMonitorId != null)
                this.Title = "Edit " + repositoryMonitor.RepositoryMonitor_Name;
            else
                this.Title = "Create " + repositoryMonitorTypeName;
            if (!this.properties.UseScheduleUI)
                this.Title += " Repository Monitor";

            // Records the name loaded from the record, empty for a new monitor; the script fills
            // in a generated name only while this attribute is empty.
            txtName.Attributes["data-user-value"] = txtName.Value;
            txtName.Attributes["data-default-prefix"] = repositoryMonitorTypeName;
            txtName.Placeholder = repositoryMonitorTypeName;

            var appPicker = await ApplicationAndGroupPicker.CreateAsync(readOnly);
            this.ddlApplicationsAndGroups = appPicker;
            // A new monitor takes the query-string application. An existing one takes its
            // application first and its group only when no application is set.
            if (repositoryMonitor == null && this.ApplicationId != null)
                this.ddlApplicationsAndGroups.SelectedApplicationId = this.ApplicationId;
            else if (repositoryMonitor?.Application_Id != null)
                this.ddlApplicationsAndGroups.SelectedApplicationId = repositoryMonitor.Application_Id;
            else if (repositoryMonitor?.ApplicationGroup_Id != null)
                this.ddlApplicationsAndGroups.SelectedApplicationGroupId = repositoryMonitor.ApplicationGroup_Id;

            // Order here is the form layout. The picker is hidden when the application is fixed or
            // the type is system-only. The schedule field copies the cron field's category, so it
            // is Advanced only without the schedule UI.
            this.MainContent.Add(
                new SlimFormField("Run for application/group:", appPicker)
                {
                    Visible = this.ApplicationId == null && !this.properties.SystemOnly
                },
                this.ctlEditor.EditorControl,
                new SlimFormField("Branch:", this.txtBranchFilter)
                {
                    HelpText = "Leave this blank to monitor all branches. Specify a regular expression to only monitor matching branches.",
                    Visible = this.properties.HasBranches
                },
                new SlimFormField("Schedule:", ddlSchedule) { Category = fldScheduleCustom.Category },
                fldScheduleMonthly,
                fldScheduleWeekly,
                fldScheduleTime,
                fldScheduleCustom,
                new SlimFormField("Action:", ddlAction),
                this.fldActionBuild,
                this.fldActionPlan,
                new SlimFormField("Run on server:", this.ddlServer)
                {
                    HelpText = "When specified, the repository monitor will use this server to connect to the remote repository.",
                    Category = "Advanced"
                },
                new SlimFormField("Name:", txtName),
                new RenderJQueryDocReadyDelegator(w => { this.ctlEdit_JS(w, txtName, ddlAction, ddlSchedule, ddlCreateInRelease, fldScheduleMonthly, fldScheduleWeekly, fldScheduleTime, fldScheduleCustom, txtCron, txtScheduleTime, ddlScheduleDay, ddlScheduleWeekdays, ctlDayWarning); }),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Save",
                        ClickAsync = async () =>
                        {
                            // A fresh instance of the type receives the editor's values and is
                            // then serialized, so the saved configuration holds only what the
                            // editor writes.
                            var monitor = Activator.CreateInstance(this.RepositoryMonitorType);
                            this.ctlEditor.WriteToInstance(monitor);

                            // Name and cron are trimmed, and "default" saves DefaultSchedule. The
                            // monitor is active unless disabled. The script name is kept only for
                            // "plan" and the variables flag only for "build", with blank text
                            // saved as null. A null RepositoryMonitorId creates a new row.
                            await DB.RepositoryMonitors_CreateOrUpdateRepositoryMonitorAsync(
                                txtName.Value.Trim(),
                                this.ddlApplicationsAndGroups.SelectedApplicationId,
                                this.ddlApplicationsAndGroups.SelectedApplicationGroupId,
                                Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(monitor),
                                ddlSchedule.SelectedValue == "default" ? DefaultSchedule : txtCron.Value.Trim(),
                                ddlAction.SelectedValue != "disabled",
                                AH.ParseInt(this.ddlServer.SelectedValue),
                                ddlAction.SelectedValue == "plan" ? AH.NullIf(this.txtPlan.Value?.Trim(), string.Empty) : null,
                                AH.NullIf(this.txtBranchFilter.Value?.Trim(), string.Empty),
                                ddlAction.SelectedValue == "build" && chkCreateVariables.Checked,
                                this.txtReleaseFilter.Value,
                                this.RepositoryMonitorId);
                            this.CloseModalWindow();
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Privilege checks for this page run in CreateChildControlsAsync, where the application in
        /// context is known.
        /// </summary>
        void Privobex.BuildMaster.Web.Security.IPrivilegesValidator.ValidatePrivileges()
        {
        }

        /// <summary>
        /// Writes the document-ready jQuery for the form. It embeds the client IDs of the controls
        /// passed in and of the page fields, so it depends on those controls having been created.
        /// </summary>
        private void ctlEdit_JS(TextWriter w, AhTextInput txtName, SelectList ddlAction, SelectList ddlSchedule, SelectList ddlCreateInRelease, SlimFormField fldScheduleMonthly, SlimFormField fldScheduleWeekly, SlimFormField fldScheduleTime, SlimFormField fldScheduleCustom, AhTextInput txtCron, TimePicker ctlTime, SelectList ddlScheduleDay, TagTextBox ddlScheduleWeeks, InfoBox ctlWarning)
        {
            // fieldToggle shows or hides a field and, while hidden, gives it a unique timestamp
            // category so it is not grouped with visible fields, restoring the remembered category
            // when shown. Editing the name stores it as the user's value. Each handler is
            // triggered once to set the initial layout, and an action change re-fires the release
            // handler.
            w.Write(@"
function fieldToggle(field, visible) {
    var $field = $(field);
    var category = $field.toggle(visible).data('category') || 'General';
    var originalCategory = $field.data('original-category') || ($field.data('original-category', category), category);
    if (visible) {
        $field.data('category', originalCategory);
    } else {
        $field.data('category', Date.now()); // just needs to be able to avoid collisions
    }
}
var name = $('#" + txtName.ID + @"').on('change', function() {
    $(this).attr('data-user-value', this.value);
});
var action = $('#" + ddlAction.ID + @"').on('change', function() {
    fieldToggle('#" + this.fldActionBuild.ID + @"', this.value == 'build');
    fieldToggle('#" + this.fldActionPlan.ID + @"', this.value == 'plan');
    $('#" + ddlCreateInRelease.ID + @"').trigger('change');
}).trigger('change');
$('#" + ddlCreateInRelease.ID + @"').on('change', function() {
    var build = action.val() == 'build';
    var custom = this.value == 'custom';
    fieldToggle('#" + this.fldActionReleaseCustom.ID + @"', build && custom);
    if (!custom) {
        $('#" + this.txtReleaseFilter.ID + @"').val(this.value);
    }
}).trigger('change');
");
            // Under the schedule UI, the cron box and the pickers update each other. For example,
            // "0 30 2 * * ?" sets the time to 0 + 60 × (30 + 60 × 2) = 9000 seconds; the day is
            // skipped because "*" is not a number; and "?" clears the weekdays. skipChange stops
            // the reverse handler from rewriting the cron during that sync.
            if (this.properties.UseScheduleUI)
            {
                // The reverse handler rebuilds the cron from the pickers. At 02:30 it gives "0 30
                // 2 * * ?" for daily, "0 30 2 ? * MON,FRI" for Monday and Friday, and "0 30 2 15 *
                // ?" for day 15. Weekly with no days leaves the cron unchanged, and the warning
                // follows the day picker.
                w.Write(@"$('#" + ddlSchedule.ID + @"').on('change', function() {
    fieldToggle('#" + fldScheduleMonthly.ID + @"', this.value == 'monthly');
    fieldToggle('#" + fldScheduleWeekly.ID + @"', this.value == 'weekly');
    fieldToggle('#" + fldScheduleTime.ID + @"', this.value != 'custom');
    fieldToggle('#" + fldScheduleCustom.ID + @"', this.value == 'custom');
}).trigger('change');
var weekdayNames = {
    SUN: 'Sunday',
    MON: 'Monday',
    TUE: 'Tuesday',
    WED: 'Wednesday',
    THU: 'Thursday',
    FRI: 'Friday',
    SAT: 'Saturday'
};
var weekdayNamesRev = {
    Sunday: 'SUN',
    Monday: 'MON',
    Tuesday: 'TUE',
    Wednesday: 'WED',
    Thursday: 'THU',
    Friday: 'FRI',
    Saturday: 'SAT'
};
var skipChange = false;
$('#" + txtCron.ID + @"').on('change', function() {
    var parts = this.value.split(/\s+/g);
    var seconds = parseInt(parts[0], 10);
    var minutes = parseInt(parts[1], 10);
    var hours = parseInt(parts[2], 10);
    if (!isNaN(seconds) && !isNaN(minutes) && !isNaN(hours)) {
        $('#" + ctlTime.ID + @"').timepicker('setTime', seconds + 60 * (minutes + 60 * hours));
    }
    var day = parseInt(parts[3], 10);
    if (!isNaN(day) && day >= 1 && day <= 31) {
        $('#" + ddlScheduleDay.ID + @"').val(day);
    }
    var weekdays = parts[5].split(',').map(function(d) {
        return weekdayNames[d];
    });
    if (parts[5] == '?') {
        weekdays = [];
    }
    if (weekdays.every(Boolean)) {
        skipChange = true;
        $('#" + ddlScheduleWeeks.ID + @"').val(weekdays).trigger('change');
        skipChange = false;
    }
}).trigger('change');
$('#" + ddlSchedule.ID + ", #" + ctlTime.ID + ", #" + ddlScheduleDay.ID + ", #" + ddlScheduleWeeks.ID + @"').on('change', function() {
    if (skipChange) {
        return;
    }

    var time = $('#" + ctlTime.ID + @"').timepicker('getTime');
    time = time.getSeconds() + ' ' + time.getMinutes() + ' ' + time.getHours();
    switch ($('#" + ddlSchedule.ID + @"').val()) {
    case 'daily':
        $('#" + txtCron.ID + @"').val(time + ' * * ?');
        break;
    case 'weekly':
        var weekdays = $('#" + ddlScheduleWeeks.ID + @"').val();
        if (weekdays.length) {
            $('#" + txtCron.ID + @"').val(time + ' ? * ' + weekdays.split(',').map(function(d) {
                return weekdayNamesRev[d];
            }));
        }
        break;
    case 'monthly':
        $('#" + txtCron.ID + @"').val(time + ' ' + $('#" + ddlScheduleDay.ID + @"').val() + ' * ?');
        break;
    }

    $('#" + ctlWarning.ID + @"').toggle(parseInt($('#" + ddlScheduleDay.ID + @"').val(), 10) > 28);
});
");
                // When the application can be picked, the name placeholder becomes the application
                // and schedule names for values starting with "A", otherwise the schedule name
                // alone. A name is filled in only while the user has not typed one.
                if (this.ApplicationId == null && !this.properties.SystemOnly)
                {
                    w.Write(@"$('#" + ddlSchedule.ID + ", #" + this.ddlApplicationsAndGroups.ID + @"').on('change', function() {
    var scheduleName = $('#" + ddlSchedule.ID + @" option:selected').text();
    var shouldReplace = !name.attr('data-user-value');
    if ($('#" + this.ddlApplicationsAndGroups.ID + "\').val().startsWith('A')) {\n        var appName = $('#" + this.ddlApplicationsAndGroups.ID + @" option:selected').text();
        name.attr('placeholder', appName + '-' + scheduleName);
        if (shouldReplace) {
            name.val(name.attr('placeholder')).trigger('blur');
        }
    } else {
        name.attr('placeholder', scheduleName);
        if (shouldReplace) {
            name.val('').trigger('input').trigger('blur');
        }
    }
});
");
                }
            }
            else
            {
                // Without the schedule UI, only the custom cron field is shown or hidden.
                w.Write(@"$('#" + ddlSchedule.ID + @"').on('change', function() {
    fieldToggle('#" + fldScheduleCustom.ID + @"', this.value == 'custom');
}).trigger('change');
");
                if (this.ApplicationId == null && !this.properties.SystemOnly)
                {
                    // Here the placeholder uses the type's display name as prefix, for example
                    // "prefix-appName" for an application, and the bare prefix for any value not
                    // starting with "A".
                    w.Write(@"$('#" + this.ddlApplicationsAndGroups.ID + @"').on('change', function() {
    var prefix = name.attr('data-default-prefix');
    var shouldReplace = !name.attr('data-user-value');
    if (this.value.startsWith('A')) {
        var appName = $('option:selected', this).text();
        name.attr('placeholder', prefix + '-' + appName);
        if (shouldReplace) {
            name.val(name.attr('placeholder')).trigger('blur');
        }
    } else {
        name.attr('placeholder', prefix);
        if (shouldReplace) {
            name.val('').trigger('input').trigger('blur');
        }
    }
});
");
                }
            }
        }
    }
}
