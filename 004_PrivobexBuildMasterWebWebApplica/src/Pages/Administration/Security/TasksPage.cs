using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security
{
    [CanonicalUrl("/administration/security/tasks")]
    [PageTitle(PageTitle)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class TasksPage : SecurityPageBase
    {
        public const string PageTitle = "Tasks / Permissions";

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<TasksPage>();

        protected override MultiButtonLink GetTopRightMultiButtonLink()
        {
            return new MultiButtonLink(
                new A(EffectivePrivilegesPage.BuildUrl(null), "Test Privileges").ToModalLink(),
                new ActionHyperLink(ActionHandlerDirective.Create(ClearUserCache), "Clear Cache") { RefreshOnClose = true },
                new A(CustomizeTasksPage.BuildUrl(), "Customize Tasks"),
                new ModalHyperLink(ExportPrivilegesPage.BuildUrl(), "Export Tasks"),
                new ModalHyperLink(ImportPrivilegesPage.BuildUrl(), "Import Tasks")
            );
        }

        [AjaxMethod]
        public static void ClearUserCache() => WebSecurity.ClearCache();

        [AjaxMethod, SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
        private static async Task RemovePrivilege(int privilegeId)
        {
            await DB.Security_RemovePrivilegeAsync(privilegeId);
            WebSecurity.ClearCache();
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource("/pages/administration/security/taskspage.css");
        }

        internal static Element ToSpan(Element updateOnClose, Privileges_Extended privilege)
        {
            var span = new Span(privilege.Principal_Name, 
                new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, privilege.Privilege_Id))
                {
                    UpdateOnClose = updateOnClose
                }
            );
            if (privilege.PrincipalType_Code == "U")
                span.Classes.AddRange(new[] { "button", "solid", "grey", "default-hovered", "user" });
            else
                span.Classes.AddRange(new[] { "button", "solid", "purple", "default-hovered", "group" });

            if (privilege.PrivilegeType_Code == "D")
                span.Classes.Add("deny");

            return span;
        }
    }
}
