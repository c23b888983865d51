/*
 * A Select2 dropdown of applications the current user may manage, ordered and grouped by
 * application group and then by name, with application ids as option values. An optional "global"
 * entry with value "0" can be toggled at the top, and multi-select passes straight through to the
 * Select2.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class ApplicationPicker : SimplePageControl
{
    private readonly Select2 ddlApplications;
    public ApplicationPicker()
    {
        ddlApplications = new Select2(
            from a in ApplicationCache.GetApplications(false)
            where WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: a.Application_Id)
            orderby a.ApplicationGroup_Name, a.Application_Name
            select new Option(a.Application_Name, a.Application_Id.ToString())
            {
                OptGroup = a.ApplicationGroup_Name
            }
        );

        this.Controls.Add(ddlApplications);
    }

    public bool AllowGlobal
    {
        // There is no separate flag: global mode is on exactly when the first option's value is
        // "0".
        get => ddlApplications.Items.FirstOrDefault()?.Value == "0";
        set
        {
            // Changes the items only when the state actually flips, so repeated sets neither add a
            // second global entry nor remove a real application.
            if (this.AllowGlobal && !value)
                ddlApplications.Items.RemoveAt(0);
            else if (!this.AllowGlobal && value)
                ddlApplications.Items.Insert(0, new Option("global (no application)", "0"));
        }
    }

    public bool AllowMultiple
    {
        get => ddlApplications.AllowMultiple;
        set => ddlApplications.AllowMultiple = value;
    }

    public ApplicationId SelectedApplicationId
    {
        // The selected string is parsed by AH.ParseInt and cast to ApplicationId, so choosing the
        // global entry yields the id parsed from "0".
        get => (ApplicationId)AH.ParseInt(ddlApplications.SelectedValue);
        set => ddlApplications.SelectedValue = value.Id.ToString();
    }
}
