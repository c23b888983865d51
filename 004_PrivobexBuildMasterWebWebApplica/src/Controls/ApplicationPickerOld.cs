/*
 * A plain select list of applications the current user may manage, grouped by application group
 * name, with numeric ids as values. The selection is exposed both as an array, read from a
 * comma-separated SelectedValue, and as a single nullable id.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class ApplicationPickerOld : SelectList, ISimplePostControl
{
    public ApplicationPickerOld()
    {
        this.Items.AddRange(
            from a in ApplicationCache.GetApplications(false)
            where WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: a.Application_Id)
            orderby a.ApplicationGroup_Name, a.Application_Name
            select new SelectListItem(
                a.Application_Name,
                a.Application_Id.ToString(),
                false,
                a.ApplicationGroup_Name
            )
        );
    }

    public ApplicationId[] SelectedApplicationIds
    {
        // A null value is treated as empty; entries that AH.ParseInt gives no value for are
        // dropped, so "3,7" yields ids 3 and 7.
        get => (this.SelectedValue ?? "").Split(',')
            .Select(s => AH.ParseInt(s))
            .Where(s => s.HasValue)
            .Select(i => new ApplicationId(i.Value))
            .ToArray();
        // A null array sets an empty string, which clears the selection.
        set => this.SelectedValue = string.Join(",", (value ?? []).Select(id => id.ToString()));
    }

    public int? SelectedApplicationId
    {
        get => AH.ParseInt(this.SelectedValue);
        // Null is stored as an empty string rather than null.
        set => this.SelectedValue = value?.ToString() ?? string.Empty;
    }
}
