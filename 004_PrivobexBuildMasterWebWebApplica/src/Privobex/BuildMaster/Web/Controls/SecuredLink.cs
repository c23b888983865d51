using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.Controls;

/// <summary>
/// A link that only users allowed its tasks (in its application and environment) can follow; for others it is
/// rendered without its href, or hidden when <see cref="HideIfUnauthorized"/>.
/// </summary>
public class SecuredLink : A
{
    public enum TaskValidationMode
    {
        All,
        Any
    }

    public BuildMasterSecuredTask[] Tasks { get; set; }
    public TaskValidationMode TaskMode { get; set; }
    public int? ApplicationId { get; set; }
    public int? EnvironmentId { get; set; }
    public bool HideIfUnauthorized { get; set; }

    protected override async Task InitializeAsync()
    {
        await base.InitializeAsync();

        if (this.Tasks == null || this.Tasks.Length == 0 || !this.Visible)
            return;

        var allowed = WebUserContext.CanPerformTasks(this.Tasks.Select(t => new ScopedTask(t, this.ApplicationId, null, this.EnvironmentId)));
        if (this.TaskMode == TaskValidationMode.All ? allowed.All(b => b) : allowed.Any(b => b))
            return;

        this.Href = null;
        if (this.HideIfUnauthorized)
            this.Visible = false;
    }
}
