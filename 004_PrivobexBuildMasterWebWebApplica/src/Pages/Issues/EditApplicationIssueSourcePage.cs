/*
 * Modal page that sends an application to the right external issue source screen. It loads all
 * issue sources and keeps those whose Application_Id matches ApplicationId, then branches on how
 * many remain. With none, it lists installed issue source types as links to EditIssueSourcePage
 * for a new source. With one, it redirects straight to that source's editor. With several, it
 * shows a warning that points to the issue sources overview.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;
using Privobex.Extensibility;
using Privobex.Extensibility.IssueSources;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues
{
    /// <summary>
    /// Opens as a modal and requires the Issues_ManageIssues task before any branch below can
    /// render.
    /// </summary>
    [ModalPage, CanonicalUrl("/issues/external"), PageTitle("Configure External Issue Source")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Issues_ManageIssues)]
    internal sealed class EditApplicationIssueSourcePage : BuildMasterSimplePage, PageFree.IApplicationHandler
    {
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Builds a link to this page for the given application through the shared base URL helper.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId)
        {
            return BuildUrlBase<EditApplicationIssueSourcePage>(applicationId);
        }

        protected override void CreateChildControls()
        {
            // All sources are fetched and filtered in memory, so sources tied to another
            // application, or to no application, drop out of the count used below.
            var issueSources = DB.IssueSources_GetIssueSources(null)
                .Where(i => this.ApplicationId == i.Application_Id)
                .ToList();

            string url = EditIssueSourcePage.BuildUrl(issueSources.FirstOrDefault()?.IssueSource_Id, null, ListIssuesPage.BuildUrl(this.ApplicationId), this.ApplicationId);

            if (issueSources.Count == 0)
            {
                // Only components from installed extensions that derive from IssueSource are
                // offered, sorted by name for a stable pick list.
                var issueSourceTypes = ExtensionsManager.GetComponentsByBaseClass<IssueSource>(ExtensionComponentFilterOptions.Installed)
                    .OrderBy(c => c.Name)
                    .ToList();

                if (issueSourceTypes.Count == 0)
                {
                    this.MainContent.Add(
                        InfoBox.Info(
                            new P("There are no issue sources in any currently installed extensions."),
                            new P("Visit the ", new A(ExtensionsOverviewPage.BuildUrl(), "Extensions page"){Target = "_top"}, " to install an extension that contains one.")
                        )
                    );
                }
                else
                {
                    this.MainContent.Add(
                        new H2("Select Issue Source Type"),
                        new PickList(
                            from c in issueSourceTypes
                            select new PickListItem(EditIssueSourcePage.BuildUrl(null, c.ComponentType, null, this.ApplicationId), c.Name, c.Description)
                        )
                    );
                }
                    
            }
            else if (issueSources.Count == 1)
            {
                // The URL is rebuilt without a return URL, so after saving, the editor closes the
                // modal instead of redirecting to the issues list.
                url = EditIssueSourcePage.BuildUrl(issueSources.FirstOrDefault()?.IssueSource_Id, null, null, this.ApplicationId);

                this.Context.Response.Redirect(url);
            }
            else if (issueSources.Count > 1)
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        new P("This application has multiple issue sources configured; use the ", new A(IssueSourcesOverviewPage.BuildUrl(), "issue sources page"){ Target = "_top"}, " to configure these.")
                    )
                );
            }

            // The close button is added after whichever branch ran.
            this.MainContent.Add(new ActionButtonContainer(new CloseModalButtonLink()));
        }
    }
}
