/*
 * A link to an application's overview page, showing the application name, optionally preceded by
 * its 16-pixel icon.
 */
using System.Web;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class ApplicationHyperlink : A
{
    public ApplicationHyperlink(ApplicationId applicationId, bool includeIcon = false)
        : base(ApplicationOverviewPage.BuildUrl(applicationId.Id), applicationId.Name)
    {
        this.Classes.Add("application-link");
        if (includeIcon)
        {
            // Inserting at index 0 places the icon before the name text supplied to the base
            // constructor.
            this.Controls.Insert(0, new ApplicationIcon(applicationId, ApplicationIconSize.Icon16));
        }
    }
}
