/*
 * Lists every environment as an indented tree, using a DescendantEnvironmentsTable built without a
 * root. Above the table it shows the infrastructure tabs, plus create and resequence links for
 * users who may manage infrastructure while sync is off. Whether the table is visible decides
 * between showing the bordered table and showing a help box that explains environments.
 */
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;

[CanonicalUrl("/administration/environments")]
[PageTitle("Environments")]
internal sealed class ListEnvironmentsPage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl(int? serverRoleId = null) => BuildUrlBase<ListEnvironmentsPage>();

    protected override void CreateChildControls()
    {
        // With no root environment, the table falls back to the whole tree's root, so every
        // environment is listed.
        var tblEnvironments = new DescendantEnvironmentsTable();

        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                new InfrastructureSyncWarningBox(),
                new TabsAndButtonContainer(
                    new InfrastructureTabs(),
                    new MultiButtonLink(
                        new A(CreateOrEditEnvironmentPage.BuildUrl(), "Create Environment").ToModalLink(),
                        new A(ResequenceEnvironmentsPage.BuildUrl(), "Resequence Environments") { Visible = tblEnvironments.Visible }
                    )
                    {
                        // Both links are hidden together when the user lacks the infrastructure
                        // task or when infrastructure sync is enabled.
                        Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure) && !BuildMasterConfig.InfrastructureSync.Enabled
                    }
                ),
                new BorderBox(tblEnvironments) { Visible = tblEnvironments.Visible },
                new InfoBox(InfoBoxType.Information, [
                    "You must have at least one environment configured for BuildMaster to function properly. An environment is a logical grouping of Servers, and generally describes one stage of the development process. See our ",
                    PrivobexDocsLink.Environments("Environments Documentation"),
                    " for more information."
                ]) { Visible = !tblEnvironments.Visible }
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    protected override void AddSideBySideResources()
    {
        // The descendant-environments and depth-N classes that the table emits give this
        // stylesheet its hooks.
        this.IncludeClientResource(new StylesheetResource("/pages/infrastructure/environments/listenvironmentspage.cs.css"));
    }
}
