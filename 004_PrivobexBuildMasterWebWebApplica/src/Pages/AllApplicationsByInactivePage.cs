/*
 * Lists deactivated applications, sorted by name, each with a restore action. CreateChildControls
 * clears the application cache and then has Render read it, so the table is built from freshly
 * loaded data. Each row's restore link posts that row's id to RestoreApplication, which checks the
 * privilege and then reactivates the application in the database. Viewing the page and restoring
 * check the same privilege.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages;

[PageTitle("Applications (Deactivated)")]
[CanonicalUrl("/all-applications/inactive")]
internal sealed class AllApplicationsByInactivePage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AllApplicationsByInactivePage>();

    protected override void CreateChildControls()
    {
        // Runs before Render reads the cache, so the list is reloaded on every page build rather
        // than served from earlier cached entries.
        ApplicationCache.Invalidate();
        this.MainContent.Add(
            new Banner("Applications"),
            new ContentContainer(
                AllApplicationsPage.GetTabsAndButtonContainer(this),
                new BorderBox(Render.InactiveApplications())
            )
        );
    }

    [AjaxMethod]
    [ForceManualTaskValidation]
    private static Task RestoreApplication(int id)
    {
        // This call is the permission gate before reactivating; the attribute above defers
        // validation to this manual check.
        UserContext.Current.ValidatePrivileges(new(BuildMasterSecuredTask.Applications_ViewApplication));
        // The task is returned without being awaited, so the Ajax handler awaits the reactivation
        // itself.
        return DB.Applications_ReactivateApplicationAsync(id);
    }

    /// <summary>
    /// Requires the inactive-applications privilege to view the page; restoring is also checked
    /// separately in RestoreApplication.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        UserContext.Current.ValidatePrivileges(new(BuildMasterSecuredTask.Applications_ViewApplication));
    }

    private static class Render
    {
        public static Element InactiveApplications()
        {
            // Keeps only entries whose Active_Indicator is false.
            var applications = ApplicationCache.GetApplications(true)
                .Where(a => a.Active_Indicator == false)
                .OrderBy(a => a.Application_Name)
                .ToList();

            // An empty result shows a message instead of a table with only a header row.
            if (applications.Count == 0)
            {
                return new P("There are no inactive applications at this scope.");
            }

            // The blank third header is for the column that holds the restore link.
            var table = new AhTable(new AhTableHeaderRow("Name", "Deleted", ""));
            table.Classes.Add("inactive-applications");
            foreach (var application in applications)
            {
                // The "Deleted" column shows the last modifier and modification time, and each
                // restore link is bound to that row's Application_Id.
                table.AddRow(new AhTableRow(
                    new A(ApplicationOverviewPage.BuildUrl(application.Application_Id), application.Application_Name),
                    WUtil.FormatFriendlyUserActionTime(application.ModifiedBy_User_Name, application.ModifiedOn_Date),
                    new ActionButtonContainer(new ActionHyperLink(ActionHandlerDirective.CreateAsync<int>(RestoreApplication, application.Application_Id), "restore"))
                ));
            }

            return table;
        }
    }
}
