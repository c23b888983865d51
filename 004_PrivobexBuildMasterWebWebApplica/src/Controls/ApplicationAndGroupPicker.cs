/*
 * Shows applications and application groups in one dropdown, with each option value made of a
 * prefix letter and a numeric id: "A" plus the id for an application, "G" plus the id for a group.
 * The two id properties read and write that one shared SelectedValue, so only one of them can be
 * non-null at a time. Instances are built through CreateAsync, which fills the items and, when
 * locking, keeps only entries the current user may manage.
 */
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class ApplicationAndGroupPicker : SelectList
{
    /// <summary>
    /// Private so callers must use CreateAsync, which is what fills the items.
    /// </summary>
    private ApplicationAndGroupPicker()
    {
    }

    public int? SelectedApplicationId
    {
        get
        {
            var selectedValue = this.SelectedValue;
            // Null when nothing is selected or a group is selected; for example "A12" gives 12,
            // "G5" gives null, and "Axyz" gives null because TryParse fails.
            if (selectedValue?.StartsWith("A") != true)
                return null;

            return int.TryParse(selectedValue[1..], out var id) ? id : null;
        }
        // Setting null clears the whole selection, including any selected group.
        set => this.SelectedValue = value.HasValue ? $"A{value}" : null;
    }

    public int? SelectedApplicationGroupId
    {
        get
        {
            var selectedValue = this.SelectedValue;
            if (selectedValue?.StartsWith("G") != true)
                return null;

            return int.TryParse(selectedValue[1..], out var id) ? id : null;
        }
        set => this.SelectedValue = value.HasValue ? $"G{value}" : null;
    }

    public static async Task<ApplicationAndGroupPicker> CreateAsync(bool lockApplications)
    {
        var ddlApplicationsAndGroups = new ApplicationAndGroupPicker();

        // Only unlocked pickers get the leading catch-all entry.
        if (!lockApplications)
            ddlApplicationsAndGroups.Items.Add(new SelectListItem("All applications and groups"));

        using (var db = new Context())
        {
            // Applications come from ApplicationCache, while the database context is used only for
            // the group query below.
            ddlApplicationsAndGroups.Items.AddRange(
                from a in ApplicationCache.GetApplications(false)
                where !lockApplications || WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: a.Application_Id)
                orderby a.Application_Name
                select new SelectListItem(a.Application_Name, $"A{a.Application_Id}", false, "Applications")
            );

            // Groups follow all applications and are sorted separately, under their own "Groups"
            // option group.
            ddlApplicationsAndGroups.Items.AddRange(
                from g in await db.ApplicationGroups_GetApplicationGroupsAsync()
                where !lockApplications || WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ManageApplication, applicationGroupId: g.ApplicationGroup_Id)
                orderby g.ApplicationGroup_Name
                select new SelectListItem(g.ApplicationGroup_Name, $"G{g.ApplicationGroup_Id}", false, "Groups")
            );
        }

        return ddlApplicationsAndGroups;
    }
}
