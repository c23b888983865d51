/*
 * Edits which deployables belong to one release. The page reads the release and its current
 * deployables from the inherited ReleaseModel and shows them in a picker. On Save, it sends the
 * picker's set to UpdateReleaseDeployables, keyed by the release's application id and release
 * number. It then closes the modal, either with true or with ReturnUrl. ReleaseDeployablesList
 * links here through BuildUrl.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using W = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    /// <summary>
    /// Modal page that replaces the set of deployables included in one release. Saving requires the
    /// Releases_ManageRelease task, which the attribute checks before the page runs.
    /// </summary>
    [ModalPage(Height = 500, Width = 750)]
    [CanonicalUrl("/releases/edit-release-deployables")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    internal sealed class EditReleaseDeployablesPage : ReleasePage
    {
        /// <summary>
        /// Optional: when it is absent or empty, Save closes the modal with true instead of passing
        /// a URL.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get;set; }

        /// <summary>
        /// Argument names come from nameof on the page's own properties, so the query-string keys
        /// stay bound to ReleaseId and ReturnUrl if those are renamed.
        /// </summary>
        public static string BuildUrl(int releaseId, string returnUrl = null) => HttpArgumentProvider.BuildUrl<EditReleaseDeployablesPage>(Arg(nameof(ReleaseId), releaseId), Arg(nameof(ReturnUrl), returnUrl));

        protected override void CreateChildControls()
        {
            var releaseModel = this.ReleaseModel;
            var release = releaseModel.Release;
            var releaseDeployables = releaseModel.ReleaseDeployables;

            this.Title = "Edit Release " + release.Release_Name + " Deployables";

            var ctlSave = new PostBackButtonLink { InnerText = "Save" };
            // The picker starts with the release's current deployables, and Save reads its state
            // back, so both must refer to this same instance.
            var ctlReleaseDeployables = new ReleaseDeployablesPicker(release, releaseDeployables);
            ctlSave.Click = () =>
            {
                // GetReleaseDeployables is called when Save is clicked, not at build time, so it
                // returns the user's edited selection.
                Privobex.BuildMaster.API.Releases.UpdateReleaseDeployables(release.Application_Id, release.Release_Number, ctlReleaseDeployables.GetReleaseDeployables());
                // Null and empty are treated alike here, so an empty ReturnUrl never reaches
                // CloseModalWindow as a URL.
                if (string.IsNullOrEmpty(this.ReturnUrl))
                {
                    this.CloseModalWindow(true);
                    return;
                }

                this.CloseModalWindow(this.ReturnUrl);
            };

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new W::P("Note that by changing the deployables that are included with this release, a new build may need to be created if there are artifacts missing for the newly-added deployable.")
                ),
                new SlimFormField("Release deployables:", ctlReleaseDeployables),
                new ActionButtonContainer(ctlSave, new CloseModalButtonLink())
            );
        }
    }
}
