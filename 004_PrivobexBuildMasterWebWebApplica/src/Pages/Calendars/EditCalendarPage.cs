/*
 * Builds a modal form to create or edit a calendar: its name, its visibility (P, T or G) and the
 * user or group that owns it. canManage reflects the Admin_ConfigureBuildMaster task and is set
 * before any Validate call, because Validate reads it. When Validate fails it adds an error box
 * and returns false, and the caller stops building the form. It runs up to three times: against
 * the stored calendar, against the chosen type, and on save with the posted type and principal.
 */
using System.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Documentation;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars;

[PageTitle("Create Calendar")]
[ModalPage]
[CanonicalUrl("/calendars/edit")]
internal sealed class EditCalendarPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Set at the start of CreateChildControls. Validate reads it, and it decides whether the
    /// visibility fields are shown.
    /// </summary>
    private bool canManage;

    /// <summary>
    /// Both arguments are optional. A null CalendarId reaches the save call unchanged.
    /// </summary>
    public static string BuildUrl(int? calendarId = null, CalendarType? type = null) => HttpArgumentProvider.BuildUrl<EditCalendarPage>(Arg("CalendarId", calendarId), Arg("Type", type));

    [QueryStringArgument(IsOptional = true)]
    public int? CalendarId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public CalendarType? Type { get; set; }

    protected override void CreateChildControls()
    {
        // A non-null result takes the edit path. Otherwise the form starts empty.
        var calendar = Calendar.Create(this.CalendarId);

        this.canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);
        if (calendar != null)
        {
            // The generic title is set first so an error view still has an edit title. The name is
            // added only after validation passes.
            this.Title = "Edit Calendar";
            // Editing an existing calendar is checked against its stored type and owner, so a user
            // without Admin_ConfigureBuildMaster cannot open another user's or a shared calendar.
            if (!this.Validate(calendar.Data.CalendarType_Code, calendar.Data.Principal_Name))
                return;
            
            this.Title = $"Edit {calendar.Data.Calendar_Name} Calendar";
        }

        var txtName = new AhTextInput
        {
            Value = calendar?.Data.Calendar_Name,
            Required = true,
        };

        var ddlCalendarType = new SelectList(
            new SelectListItem("Personal", "P"),
            new SelectListItem("Team", "T"),
            new SelectListItem("Global", "G")
        )
        { ID = "ddlCalendarType" };
        // The selected type comes from the stored calendar's type, then the converted Type
        // argument, then "P".
        ddlCalendarType.SelectedValue = calendar?.Data.CalendarType_Code ?? Privobex.BuildMaster.Calendars.Calendar.ConvertType(this.Type) ?? "P";

        // The current user's name is used as principal, so a user without canManage passes only
        // when the selected type is "P".
        if (!Validate(ddlCalendarType.SelectedValue, WebUserContext.UserInfo.Name))
            return;

        var ddlUser = new Select2
        {
            GetOptionsAsync = (searchTerm, context) =>
            {
                // The search term is cut at '@'; for example "ab@cd" searches for "ab".
                if (searchTerm.Contains('@'))
                {
                    searchTerm = searchTerm.Substring(0, searchTerm.IndexOf('@'));
                }

                var users = WebSecurity.FindUsers(searchTerm).ToList();

                return users.Select(u => new Option(u.Name, u.Name)).ToAsyncEnumerable();
            },
            AllowMultiple = false,
            SelectedValue = calendar?.Data.CalendarType_Code == "P" ? calendar.Data.Principal_Name : null,
        };

        var ddlGroup = new Select2
        {
            GetOptionsAsync = (searchTerm, context) =>
            {
                if (searchTerm.Contains('@'))
                {
                    searchTerm = searchTerm.Substring(0, searchTerm.IndexOf('@'));
                }

                var groups = WebSecurity.FindGroups(searchTerm).ToList();

                return groups.Select(g => new Option(g.Name, g.Name)).ToAsyncEnumerable();
            },
            AllowMultiple = false,
            SelectedValue = calendar?.Data.CalendarType_Code == "T" ? calendar.Data.Principal_Name : null,
        };

        var saveButton = new PostBackButtonLink("Save Calendar", postback: () =>
        {
            var type = ddlCalendarType.SelectedValue;
            // For "P", the selected user is used, or the current user's name if none is chosen.
            // For "T", the selected group is used. For "G", the principal is null.
            var principal = type == "P" ? AH.CoalesceString(ddlUser.SelectedValue, WebUserContext.UserInfo.Name) : type == "T" ? ddlGroup.SelectedValue : null;
            // Validation is repeated on postback because the posted type and principal can differ
            // from what the page checked when it loaded.
            if (!this.Validate(type, principal))
                return;

            // The current user's name is passed as the last argument, along with the possibly null
            // CalendarId.
            DB.Calendars_CreateOrUpdateCalendar(txtName.Value, type, principal, this.CalendarId, WebUserContext.UserInfo.Name);
            this.CloseModalWindow(true);
        });

        var userField = new Hideable(new SlimFormField("User:", ddlUser));
        // The user field is shown only while the type list is "P"; the group field likewise only
        // for "T".
        userField.Add(Hideable.ShowIf(ddlCalendarType, "P"));

        var groupField = new Hideable(new SlimFormField("Group:", ddlGroup));
        groupField.Add(Hideable.ShowIf(ddlCalendarType, "T"));

        // Users without canManage never see the visibility fields. They save with the default "P"
        // and an empty user, which resolves to their own name.
        this.MainContent.Add(
            new SlimFormField("Name:", txtName),
            new Div(
                new SlimFormField("Visibility:", ddlCalendarType),
                userField,
                groupField
            ) { Visible = this.canManage },
            new ActionButtonContainer(saveButton, new CloseModalButtonLink())
        );
    }

    void IPrivilegesValidator.ValidatePrivileges() { }

    /// <summary>
    /// Checks run in order: type, then owner, then anonymous. The first failure adds its error and
    /// a close button and returns false.
    /// </summary>
    private bool Validate(string type, string principal)
    {
        if (!this.canManage && type != "P")
        {
            this.MainContent.Add(
                InfoBox.Error("You are not permitted to edit global or team calendars."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return false;
        }

        // Without Admin_ConfigureBuildMaster a user may only edit calendars owned by their own name.
        if (!this.canManage && principal != WebUserContext.UserInfo.Name)
        {
            this.MainContent.Add(
                InfoBox.Error("You are not permitted to edit this calendar."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return false;
        }


        // Anonymous users are rejected even when they have canManage.
        if (WebUserContext.IsAnonymous)
        {
            this.MainContent.Add(
                InfoBox.Error("You must log in to edit calendars."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return false;
        }

        return true;
    }
}
