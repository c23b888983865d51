/*
 * Rejects a build in a modal page, with an optional note. A lazily loaded build record is shared
 * by the security shim's ApplicationId, the title and the reject handler, so it is read from the
 * database at most once through that field. The handler trims the note, passes null when it is
 * empty, and closes the modal.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [Privobex.Web.PageFree.ModalPage]
    [Privobex.Web.PageFree.CanonicalUrl("/builds/reject-build")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_DeployBuild)]
    internal sealed class RejectBuildPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Lazy defers the lookup until Value is first read, after BuildId is bound; in the
        /// constructor BuildId is still 0.
        /// </summary>
        private readonly Lazy<Builds_Extended?> build;

        public RejectBuildPage()
        {
            this.build = new Lazy<Builds_Extended?>(() => DB.Builds_GetBuildById(this.BuildId));
        }

        [QueryStringArgument]
        public int BuildId { get; set; }

        /// <summary>
        /// Yields null when no build exists for BuildId.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.build.Value?.Application_Id;

        public static string BuildUrl(int buildId)
        {
            return BuildUrl<RejectBuildPage>(
                Arg(nameof(BuildId), buildId)
            );
        }

        protected override void CreateChildControls()
        {
            // The null-forgiving read assumes a build exists for BuildId once controls are
            // created.
            var build = this.build.Value!;
            this.Title = $"Reject Build {build.Build_Number}";

            var txtRejectionComments = new AhTextArea() { Rows = 4, ID = "txtRejectionComments" };
            PostBackButtonLink rejectButton = new PostBackButtonLink("Reject Build", async () =>
            {
                // Trim then NullIf turns an empty or whitespace-only note into null; for example,
                // "  " becomes "" and then null.
                await BuildModel.RejectAsync(this.build.Value, AH.NullIf(txtRejectionComments.Value.Trim(), ""));
                this.CloseModalWindow(true);
            })
            { Color = ButtonColor.Red };

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("Rejecting this build will prevent it from advancing to any further stages.")
                ),
                new SlimFormField("Rejection note:", txtRejectionComments),
                new ActionButtonContainer(
                    rejectButton,
                    new CloseModalButtonLink()
                )
            );
        }

    }
}
