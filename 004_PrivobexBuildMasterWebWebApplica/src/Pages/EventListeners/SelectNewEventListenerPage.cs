/*
 * Lists the event listener components a user may create, each item linking to the create form for
 * its type. Obsolete types are skipped and the rest are sorted by name. Users who cannot configure
 * the product see only types whose EventListenerPropertiesAttribute explicitly sets
 * RequiresManageAllPrivileges to false. This matches the edit page, which treats a missing
 * attribute as requiring those rights.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.Extensibility;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.EventListeners
{
    [ModalPage(Width = 750, Height = 600)]
    [PageTitle("Create New Event Listener")]
    [CanonicalUrl("/event/listeners/new")]
    internal sealed class SelectNewEventListenerPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectNewEventListenerPage>();

        protected override void CreateChildControls()
        {
            var auth = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);
            // For a type without the attribute, the comparison is null == false, which is false,
            // so such types appear only for users who can configure the product.
            this.MainContent.Add(
                new PickList(
                    ExtensionsManager.GetComponentsByBaseClass<EventListenerBase>()
                        .Where(c => !Attribute.IsDefined(c.ComponentType, typeof(ObsoleteAttribute)))
                        .Where(c => auth || c.ComponentType.GetCustomAttribute<EventListenerPropertiesAttribute>()?.RequiresManageAllPrivileges == false)
                        .OrderBy(c => c.Name)
                        .Select(c => new PickListItem(CreateOrEditEventListenerPage.BuildUrl(c.ComponentType), c.Name, c.Description))
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Only requires a signed-in, non-anonymous user; which types are offered is narrowed by
        /// the filter in CreateChildControls.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (WebUserContext.UserInfo == null || WebUserContext.UserInfo == UserDirectory.AnonymousUser)
            {
                throw new SecurityException("You must be logged in to view this page.");
            }
        }
    }
}
