/*
 * Renders a deployment-timing dropdown with a date and time entry, and turns the posted choice
 * into a start time. A jQuery handler in the browser shows the hidden date-time container only
 * while "later" is selected. On the server, ExecuteImmediately and SelectedExecutionStartTime read
 * that selection.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class ExecutionTimePicker : SimplePageControl
{
    private AhDateInput txtDatePicker = new AhDateInput { Class = "date" };
    private TimePicker txtTimePicker = new TimePicker { Class = "time" };
    private SelectList ddlMode;

    public ExecutionTimePicker(bool showDoNotExecute)
    {
        this.ddlMode = new SelectList(
            new SelectListItem { Text = "Deploy immediately", Value = "now", Selected = true },
            new SelectListItem { Text = "Deploy at a specific time...", Value = "later" }
        )
        {
            // The script below finds both the dropdown and the container by their IDs.
            IsIdRequired = true
        };

        if (showDoNotExecute)
        {
            this.ddlMode.Items.Add(new SelectListItem("Do not deploy (advance to next stage only)", "never"));
        }

        // Starts hidden because "now" is selected by default and the script only reacts to later
        // changes.
        var ctlTimeContainer = new Div(this.txtDatePicker, " at ", this.txtTimePicker)
        {
            IsIdRequired = true,
            Style = "display: none;",
            Class = "date-time-picker"
        };
        this.Controls.Add(
            this.ddlMode,
            ctlTimeContainer,
            new RenderJQueryDocReadyDelegator(w => w.Write(
$"$('#{this.ddlMode.ID}').change(function() {{ var c = $('#{ctlTimeContainer.ID}'); if($(this).val() == 'later') c.show(); else c.hide(); }});"
            ))
        );
    }

    public bool ExecuteImmediately => this.ddlMode.SelectedValue == "now";
    /// <summary>
    /// "now" gives the current UTC time. "later" gives the entered date at the entered time, or at
    /// midnight if no time is entered, converted to UTC, or null if no date is entered. "never"
    /// gives null.
    /// </summary>
    public DateTime? SelectedExecutionStartTime
    {
        get
        {
            switch (this.ddlMode.SelectedValue)
            {
                case "now":
                    return DateTime.UtcNow;
                case "later":
                    return this.txtDatePicker.Value?.ToDateTime(this.txtTimePicker.Time ?? TimeOnly.MinValue).ToUniversalTime();
                default:
                    return null;
            }
        }
    }
}
