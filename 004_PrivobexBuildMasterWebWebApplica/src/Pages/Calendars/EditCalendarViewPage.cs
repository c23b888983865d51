/*
 * Shows a modal form that creates a calendar view or edits one of a calendar's views, and saves it
 * back to the database. The page loads the calendar from the query string, checks that the current
 * user may manage it, and picks the view by its position in the calendar's view list when
 * ViewIndex is given. It fills the inputs from that view, or leaves them empty for a new one. The
 * save button's callback copies the inputs onto the view, serializes it to XML, stores it, and
 * closes the modal. A nested picker turns item-type flags into checkboxes and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Calendars.Filters;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars;

/// <summary>
/// Adds or edits a custom calendar view.
/// </summary>
[PageTitle("Create Calendar View")]
[ModalPage(Height = 600, Width = 800)]
[CanonicalUrl("/calendars/views/edit")]
internal sealed class EditCalendarViewPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// The argument names match the two query-string properties below, so a URL built here binds
    /// back to them.
    /// </summary>
    public static string BuildUrl(int calendarId, int? viewIndex = null) => HttpArgumentProvider.BuildUrl<EditCalendarViewPage>(Arg("CalendarId", calendarId), Arg("ViewIndex", viewIndex));

    [QueryStringArgument]
    public int CalendarId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? ViewIndex { get; set; }

    protected override void CreateChildControls()
    {
        // A missing calendar answers 404, and a user who cannot manage it gets 403, before any
        // control is built.
        var calendar = Calendar.Create(this.CalendarId) ?? throw new HttpException(404, "Calendar not found.");
        if (!calendar.IsManangeableByUser(UserContext.Current))
            throw new HttpException(403, "You are not permitted to manage this calendar.");

        // ViewIndex is a position in calendar.Views, not a view id; without it, view stays null
        // and the form starts empty.
        var view = this.ViewIndex is null ? null : calendar.Views[this.ViewIndex.Value];

        var txtName = new AhTextInput
        {
            Required = true,
            Value = view?.Name
        };
        var ddlApplication = new ApplicationPickerOld
        {
            SelectedApplicationId = view?.Scope.ApplicationId
        };
        // An item with an empty value goes first in the list to stand for no application filter.
        ddlApplication.Items.Insert(0, new SelectListItem("all applications", ""));
        var txtPipeline = new AhTextInput
        {
            Value = view?.Scope.PipelineName,
            Placeholder = "all pipelines"
        };
        var txtPipelineStage = new AhTextInput
        {
            Value = view?.Scope.PipelineStageName,
            Placeholder = "all pipeline stages"
        };
        // The environment whose id matches the view's scope is preselected; for a new view the
        // comparison is never true, so none is.
        var ddlEnvs = new SelectList(
            from e in DB.Environments_GetEnvironments()
            select new SelectListItem(e.Environment_Name, e.Environment_Id.ToString(), view?.Scope.EnvironmentId == e.Environment_Id)
        );
        ddlEnvs.Items.Insert(0, new SelectListItem("all environments", ""));
        var txtBackgroundColor = new ColorPicker
        {
            Value = view?.BackgroundColor,
            IsIdRequired = true
        };
        var txtForegroundColor = new ColorPicker
        {
            Value = view?.ForegroundColor,
            Placeholder = "Automatic",
            IsIdRequired = true
        };
        var ctlViewItems = new ViewItemsPicker(view?.ItemType);

        var btnOk = new PostBackButtonLink("Save View", () =>
        {
            // A new View object is created only when saving and no existing view was loaded.
            view ??= new View();

            view.Name = txtName.Value;
            // Blank inputs become null through NullIf, so an empty color or pipeline is stored as
            // unset rather than as an empty string.
            view.BackgroundColor = AH.NullIf(txtBackgroundColor.Value, string.Empty);
            view.ForegroundColor = AH.NullIf(txtForegroundColor.Value, string.Empty);
            view.Scope.ApplicationId = ddlApplication.SelectedApplicationId;
            view.Scope.PipelineName = AH.NullIf(txtPipeline.Value, string.Empty);
            view.Scope.PipelineStageName = AH.NullIf(txtPipelineStage.Value, string.Empty);
            view.Scope.EnvironmentId = AH.ParseInt(ddlEnvs.SelectedValue);
            view.ItemType = ctlViewItems.Value;

            // The whole view is persisted as XML, keyed by the calendar id and the view's own Id.
            DB.CalendarViews_CreateOrUpdateCalendarView(this.CalendarId, Persistence.SerializeToPersistedObjectXml(view), view.Id);

            this.CloseModalWindow();
        });

        this.MainContent.Add(
            new SlimFormField("Name:", txtName),
            new SlimFormField("Application:", ddlApplication),
            new SlimFormField("Pipeline:", txtPipeline),
            new SlimFormField("Pipeline stage:", txtPipelineStage),
            new SlimFormField("Environments:", ddlEnvs),
            new SlimFormField("Background color:", txtBackgroundColor),
            new SlimFormField("Foreground color:", txtForegroundColor),
            new SlimFormField("Items in view:", ctlViewItems),
            new ActionButtonContainer(
                btnOk,
                new CloseModalButtonLink()
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    private sealed class ViewItemsPicker : SimplePageControl
    {
        /// <summary>
        /// One checkbox per view item type, each keyed by its flag value.
        /// </summary>
        private readonly Dictionary<ViewItemType, AhCheckboxInput> items = new()
        {
            [ViewItemType.PastDeployments] = new() { LabelText = "Past deployments" },
            [ViewItemType.ScheduledDeployments] = new() { LabelText = "Scheduled deployments" },
            [ViewItemType.GateWindowDates] = new() { LabelText = "Gate deployment windows" },
            [ViewItemType.ReleaseTargetDates] = new() { LabelText = "Release target dates" }
        };

        public ViewItemType Value
        {
            // Combines the flags of every checked box with bitwise OR, starting from zero; with
            // past deployments and gate windows checked, the result is PastDeployments |
            // GateWindowDates.
            get => this.items.Aggregate((ViewItemType)0, (a, p) => p.Value.Checked ? a | p.Key : a);
            set
            {
                foreach (var item in this.items)
                {
                    // A box is checked when its flag bit is present in the value; boxes whose bit
                    // is absent are not changed here.
                    if ((value & item.Key) != 0)
                        item.Value.Checked = true;
                }
            }
        }


        public ViewItemsPicker(ViewItemType? selected)
        {
            foreach (var item in this.items.Values)
            {
                this.Controls.Add(new Div(item));
            }

            // A null selection becomes zero, which matches no flag and checks nothing.
            this.Value = selected ?? 0;
        }
    }
}
