/*
 * Shows a modal where a user with credential-management rights picks a service account category.
 * Each choice links to SelectSecureCredentialsTypePage with the current ApplicationId and a
 * category key. "Show Others..." links to that same page without a key. Access is gated by the
 * SecuredTaskRequired attribute on the class.
 */
using Privobex.Extensions.Credentials;
using Privobex.Security;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials
{
    /// <summary>
    /// Rendered as a modal; the close button on it dismisses the dialog without choosing anything.
    /// </summary>
    [Privobex.Web.PageFree.ModalPage]
    [Privobex.Web.PageFree.CanonicalUrl("/secure-credentials/select-account-type")]
    [Privobex.Web.PageFree.PageTitle("Select Service Account Type")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
    internal sealed class SelectServiceAccountTypePage : BuildMasterSimplePage
    {
        /// <summary>
        /// Forwarded unchanged to every link on the page, so the next page receives the same
        /// application scope.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }
        public static string BuildUrl(ApplicationId applicationId)
            => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<SelectServiceAccountTypePage>(Arg(nameof(ApplicationId), applicationId));


        protected override void CreateChildControls()
        {
            // Three fixed items, each passing its category key as the second BuildUrl argument.
            // The fallback button below omits the key so the next page isn't narrowed.
            this.MainContent.Add(

                new PickList2([
                    new PickListItem2(
                        SelectSecureCredentialsTypePage.BuildUrl(ApplicationId, "git"),
                        "Git Service Account", 
                        "Connect to a service like GitLab, AzureDevOps, BitBucket, etc. to build and monitor branches, as well as tag releases after deployment."
                    ),
                    new PickListItem2(
                        SelectSecureCredentialsTypePage.BuildUrl(ApplicationId, "ci"),
                        "CI Server Account", 
                        "Connect to a CI tool like Jenkins or TeamCity to import build artifacts, monitor new builds, and deploy those artifacts to different environments."
                    ),
                    new PickListItem2(
                        SelectSecureCredentialsTypePage.BuildUrl(ApplicationId, "croud"),
                        "Cloud Service Account", 
                        "Connect to a cloud service like Azure or AWS to perform cloud-based deployments."
                    )

                ]),
                new ActionButtonContainer(
                   new LeftAlignedButtonContainer(
                       new ButtonLink(SelectSecureCredentialsTypePage.BuildUrl(ApplicationId), "Show Others...") { Color = ButtonColor.Border, Solid = false }
                   ),
                   new CloseModalButtonLink()
                )
            );
        }
    }
}
