/*
 * Shows a modal pick list of four kinds of script to create, each linking to CreateScriptPage with
 * its raft item type and the optional application ID. The two Script-type entries also pass a file
 * extension, ".ps1" or ".sh", to tell them apart. Access is enforced in ValidatePrivileges rather
 * than by a SecuredTaskRequired attribute. Both visibility flags, here and in the validator, are
 * computed from Scripts_ManageScripts for the same application, so they are always equal: all four
 * entries show together, and a user without that right is refused.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts
{
    [ModalPage(MinimumHeight = 430)]
    [PageTitle("Select Script Type")]
    [CanonicalUrl("/scripts/select-type")]
    internal sealed class SelectScriptTypePage : BuildMasterSimplePage, IPrivilegesValidator, ISecuredByApplicationShim
    {
        /// <summary>
        /// The application ID defaults to null, so the page can be opened without naming an
        /// application.
        /// </summary>
        public static string BuildUrl(int? applicationId = null) => HttpArgumentProvider.BuildUrl<SelectScriptTypePage>(Arg(nameof(ApplicationId), applicationId));

        /// <summary>
        /// Optional, so this stays null when the query string has no ApplicationId.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }

        protected override void CreateChildControls()
        {
            // Both flags call the same check with the same arguments, so they always hold the same
            // value.
            var canUseBuilding = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, this.ApplicationId);
            var canUseStandard = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, this.ApplicationId);

            this.MainContent.Add(
                new PickList(
                    new PickListItem(
                        CreateScriptPage.BuildUrl(RaftItemType.OtterScript, null, default, (ApplicationId)this.ApplicationId),
                        "OtterScript",
                        "Build and deployment scripts written in OtterScript describe the steps, operations, or tasks used to build or deploy your applications."
                    )
                    {
                        Visible = canUseBuilding
                    },
                    new PickListItem(
                        CreateScriptPage.BuildUrl(RaftItemType.Module, null, default, (ApplicationId)this.ApplicationId),
                        "OtterScript Module",
                        "Modules are reusable, parameterized OtterScript functions that can be called from any other OtterScript plan or module."
                    )
                    {
                        Visible = canUseBuilding
                    },
                    new PickListItem(
                        CreateScriptPage.BuildUrl(RaftItemType.Script, null, default, (ApplicationId)this.ApplicationId, ".ps1"),
                        "PowerShell Script Asset",
                        "PowerShell script assets are PowerShell scripts (similar to PowerShell Modules) that can be executed via the PsCall operation in OtterScript."
                    )
                    {
                        Visible = canUseStandard
                    },
                    new PickListItem(
                        CreateScriptPage.BuildUrl(RaftItemType.Script, null, default, (ApplicationId)this.ApplicationId, ".sh"),
                        "Shell Script Asset",
                        "Shell script assets are Bash/sh scripts that can be executed via the ShCall operation in OtterScript."
                    )
                    {
                        Visible = canUseStandard
                    }
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// The page is allowed if either task is granted; the denial names Scripts_ManageScripts even
        /// when both are missing.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            // Recomputes the same two flags as CreateChildControls, so the refusal matches what
            // the pick list would show.
            var canUseBuilding = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, this.ApplicationId);
            var canUseStandard = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, this.ApplicationId);

            // Read before the check so the denial can carry the user's name.
            var user = WebUserContext.UserInfo;

            if (!canUseBuilding && !canUseStandard)
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.Scripts_ManageScripts, user.Name);
        }
    }
}
