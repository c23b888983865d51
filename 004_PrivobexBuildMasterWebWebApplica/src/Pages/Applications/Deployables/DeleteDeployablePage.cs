/*
 * Shows a modal confirmation form for permanently deleting one deployable, and purges it on
 * post-back. The deployable row is loaded once, through a lazy value that both the application
 * security check and control building read, so the query-string DeployableId must be bound before
 * either reads it. Three checkboxes and an optional change-script group text box decide what
 * related data the purge call removes, and then the modal closes.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables
{
    [ModalPage, CanonicalUrl("/deployables/delete"), SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class DeleteDeployablePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Defers the lookup until first use and then caches it, so the security shim and
        /// CreateChildControls share one database query. First throws InvalidOperationException
        /// when the id matches no deployable.
        /// </summary>
        private readonly System.Lazy<Deployables_Extended> getDeployable;

        [QueryStringArgument]
        public int DeployableId { get; set; }

        public DeleteDeployablePage()
        {
            // The lambda reads DeployableId when Value is first accessed, not here. In the
            // constructor the query-string property still holds its default of 0.
            this.getDeployable = new(() => DB.Applications_GetDeployable(DeployableId).First());
        }

        /// <summary>
        /// Lets the application-scoped security layer check Applications_ManageApplication against the
        /// deployable's own application.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getDeployable.Value.Application_Id;

        public static string BuildUrl(int deployableId) => HttpArgumentProvider.BuildUrl<DeleteDeployablePage>(Arg(nameof(DeployableId), deployableId));

        protected override void CreateChildControls()
        {
            var deployable = this.getDeployable.Value;

            this.Title = "Delete " + deployable.Deployable_Name + " Deployable";

            var chkIncludeChangeScripts = new AhCheckboxInput { Checked = true };
            var chkIncludeConfigFiles = new AhCheckboxInput { Checked = true };
            var chkIncludeArtifacts = new AhCheckboxInput { Checked = true };
            // Autocomplete offers each distinct non-blank group name from the application's change
            // scripts. For groups "A", "", "A" and "B" it offers "A" and "B".
            var txtChangeScriptGroup = new AhTextInput
            {
                IsIdRequired = true,
                MaxLength = 50,
                AutoCompleteValues = DB.DatabaseChangeScripts_GetChangeScripts(deployable.Application_Id)
                    .Select(cs => cs.Group_Name)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct()
            };
            var btnDelete = new PostBackButtonLink(
                "Delete Deployable",
                () =>
                {
                    // The group is sent only when change scripts are kept. With the box checked it
                    // is null, which matches the Hideable below that hides the group field
                    // whenever the box is checked.
                    DB.Applications_PurgeDeployableData(DeployableId, chkIncludeChangeScripts.Checked, chkIncludeConfigFiles.Checked, chkIncludeArtifacts.Checked, chkIncludeChangeScripts.Checked ? null : txtChangeScriptGroup.Value);
                    this.CloseModalWindow(true);
                }
            );

            AhControls.Add(
                this.MainContent,
                Privobex.Web.Controls.InfoBox.Warning(
                    new P("Deleting a deployable is permanent."),
                    new P("This will remove the deployable as well as deployment plans, configuration files, and change scripts associated with the deployable. Are you sure you want to delete this deployable?")
                ),
                new TitledContainer(
                    "Related Components",
                    new SlimFormField("Delete Database Change Scripts", chkIncludeChangeScripts),
                    new Hideable(
                        new SlimFormField("Change Script Group", txtChangeScriptGroup)
                    )
                    {
                        Hideable.HideIfChecked(chkIncludeChangeScripts)
                    },

                    new SlimFormField("Delete Configuration Files", chkIncludeConfigFiles),

                    new SlimFormField("Delete Build Artifacts", chkIncludeArtifacts)
                ),
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
            );
        }
    }
}
