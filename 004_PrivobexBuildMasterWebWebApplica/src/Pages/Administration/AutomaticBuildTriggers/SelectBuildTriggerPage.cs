/*
 * Modal that lists one pick-list item for each installed repository monitor component and then one
 * for each installed webhook component, in the order the extensions manager returns them. Each
 * item links to the editor for that component type and passes the optional application id through
 * unchanged, so the picked type is created for that application when an id is given.
 */
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Webhooks;
using Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers
{
    /// <summary>
    /// Modal page that picks the kind of build trigger to create: a repository monitor or a webhook of one of the
    /// installed types, for the application when one is given.
    /// </summary>
    [ModalPage]
    [PageTitle("Create Build Trigger")]
    [CanonicalUrl("/administration/automatic-build-triggers/create")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Monitors_ManageMonitors)]
    internal sealed class SelectBuildTriggerPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Optional, so the page opens without an application; the null is then forwarded to every
        /// editor URL built below.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }

        public static string BuildUrl(int? applicationId = null) => HttpArgumentProvider.BuildUrl<SelectBuildTriggerPage>(Arg(nameof(ApplicationId), applicationId));

        protected override void CreateChildControls()
        {
            // Concat keeps all repository monitors ahead of all webhooks, and neither sequence is
            // sorted here. The close button is the only other control.
            this.MainContent.Add(
                new PickList(
                    ExtensionsManager.GetComponentsByBaseClass<RepositoryMonitor>()
                        .Select(c => new PickListItem(EditRepositoryMonitorPage.BuildUrl(c.ComponentType, this.ApplicationId), c.Name, c.Description))
                        .Concat(ExtensionsManager.GetComponentsByBaseClass<Webhook>()
                            .Select(c => new PickListItem(EditWebhookPage.BuildUrl(c.ComponentType, this.ApplicationId), c.Name, c.Description)))
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
