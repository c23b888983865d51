/*
 * Shows a modal pick list of every issue source type found in installed extensions, ordered by
 * name, with each item linking to the edit page to create that type. Optional ReturnUrl and
 * ApplicationId query arguments are passed on unchanged to every edit link. When no types exist, a
 * warning pointing to the Extensions page is shown and the pick list has no items.
 */
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;
using Privobex.Extensibility.IssueSources;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues
{
    [ModalPage, CanonicalUrl("/administration/issue-sources/select-type"), SecuredTaskRequired(BuildMasterSecuredTask.Issues_ManageIssues)]
    internal class SelectIssueSourceTypePage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public string? ReturnUrl { get; set; }

        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Each overload sets one optional argument, and the other stays at its default when the
        /// page is opened.
        /// </summary>
        public static string BuildUrl(string? returnUrl = null) => HttpArgumentProvider.BuildUrl<SelectIssueSourceTypePage>(Arg(nameof(ReturnUrl), returnUrl));
        public static string BuildUrl(ApplicationId applicationId) => HttpArgumentProvider.BuildUrl<SelectIssueSourceTypePage>(Arg(nameof(ApplicationId), applicationId));

        protected override void CreateChildControls()
        {
            this.Title = "Select Issue Source";

            // Materialized once, so the Any check and the pick list see the same set of
            // components.
            var issueSources = ExtensionsManager.GetComponentsByBaseClass<IssueSource>().ToList();

            // The warning's link uses target "_top", so the Extensions page loads in the top-level
            // window rather than inside the modal. Each pick list item passes its component type,
            // plus this page's ReturnUrl and ApplicationId, on to the edit page.
            AhControls.Add(this.MainContent,
                new InfoBox(
                    InfoBoxType.Warning,
                    [
                        "There are no issue sources in any currently installed extensions.",
                        new Element("br"),
                        "Visit the ",
                        new A(ExtensionsOverviewPage.BuildUrl(), "Extensions page")
                        {
                            Target = "_top"
                        },
                        " to install an extension that contains one."
                    ])
                {
                    Visible = !issueSources.Any()
                },
                new PickList(
                    issueSources
                        .OrderBy(c => c.Name)
                        .Select(
                            c => new PickListItem(EditIssueSourcePage.BuildUrl(type: c.ComponentType, returnUrl: this.ReturnUrl, applicationId: this.ApplicationId), c.Name, c.Description)
                        )
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
