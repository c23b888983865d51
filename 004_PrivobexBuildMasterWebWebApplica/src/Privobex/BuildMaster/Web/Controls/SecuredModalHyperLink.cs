/*
 * Checks the current user's permissions when the modal hyperlink initializes: each configured task
 * is scoped to ApplicationId and EnvironmentId and checked through WebUserContext. A failed check
 * sets the disabled attribute, and with HideIfUnauthorized also hides the link. Enabled and
 * ToolTip are kept as the HTML disabled and title attributes.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls;

public class SecuredModalHyperLink : ModalHyperLink
{
    public enum TaskValidationMode
    {
        RequireAll,
        RequireAny
    }

    public SecuredModalHyperLink()
    {
    }

    public BuildMasterSecuredTask[] Tasks { get; set; }
    public TaskValidationMode TaskMode { get; set; }
    public int? EnvironmentId { get; set; }
    public int? ApplicationId { get; set; }
    public int? ApplicationGroupId { get; set; }
    /// <summary>
    /// If true, this control is hidden if the user lacks permissions to the resource being managed. If false, the control is disabled.
    /// </summary>
    public bool HideIfUnauthorized { get; set; }

    protected override async Task InitializeAsync()
    {
        await base.InitializeAsync();

        if (this.Tasks == null || this.Tasks.Length == 0)
            return;

        if (!this.Visible)
            return;

        var hasPermission = WebUserContext.CanPerformTasks(this.Tasks.Select(t => new ScopedTask(t, this.ApplicationId, null, this.EnvironmentId)));
        // RequireAll passes only if every check is true, RequireAny if at least one is; e.g.
        // results [true, false] fail under RequireAll and pass under RequireAny.
        var pass = TaskMode == TaskValidationMode.RequireAll ? hasPermission.All(b => b) : hasPermission.Any(b => b);

        if (!pass)
        {
            this.Enabled = false;
            if (this.HideIfUnauthorized)
                this.Visible = false;
        }
    }

    public string ToolTip
    {
        get { return this.Attributes["title"]; }
        set { this.Attributes["title"] = value; }
    }
    public bool Enabled
    {
        // Reads as enabled unless the attribute holds exactly "disabled".
        get { return this.Attributes["disabled"] != "disabled"; }
        set
        {
            if (!value)
            {
                this.Attributes["disabled"] = "disabled";
            }
            else
            {
                this.Attributes.Remove("disabled");
            }
        }
    }
}
