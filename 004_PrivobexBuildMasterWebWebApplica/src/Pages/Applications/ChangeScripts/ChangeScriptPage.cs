/*
 * Shows one database change script as a details table and a read-only SQL editor, and deletes it
 * through an Ajax call. CreateChildControls loads the script by the ScriptId query argument. If
 * the script belongs to a different application than the page's ApplicationId, it redirects to the
 * script's own URL before building anything. The edit button in the details heading and the delete
 * button are shown only to users who may manage change scripts for that application.
 * DeleteChangeScript checks that privilege again on the server, inside a transaction, before
 * deleting.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts
{
    /// <summary>
    /// Viewing needs only the view task; the manage task is checked per application for the buttons
    /// and for deletion.
    /// </summary>
    [CanonicalUrl("/change-scripts/script")]
    [SecuredTaskRequired(BuildMasterSecuredTask.DatabaseChangeScripts_ViewChangeScripts)]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.ConfigurationAndDatabases)]
    internal sealed class ChangeScriptPage: BuildMasterSimplePage, IApplicationHandler
    {
        [QueryStringArgument]
        public int ScriptId { get; set; }

        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(int applicationId, int scriptId)
        {
            // The int application id is cast to ApplicationId so the base URL builder can place
            // it, and ScriptId is added as a query argument.
            return BuildUrlBase<ChangeScriptPage>((ApplicationId)applicationId, Arg(nameof(ScriptId), scriptId));
        }

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            this.IncludeClientResource(PrivobexLibWebCR.AH);
        }

        protected override void CreateChildControls()
        {
            // An unknown id fails the request with an exception instead of rendering an empty
            // page.
            var changeScript = DB.DatabaseChangeScripts_GetChangeScript(this.ScriptId);
            if (changeScript == null)
            {
                throw new ArgumentException("Invalid script ID.");
            }
            else if (changeScript.Application_Id != this.ApplicationId)
            {
                // Redirecting keeps the banner, breadcrumb and links tied to the script's real
                // application; the return stops control building after the redirect.
                this.Context.Response.Redirect(BuildUrl(changeScript.Application_Id, changeScript.Script_Id));
                return;
            }

            this.Title = changeScript.Application_Name + " Database Change Script - " + changeScript.Script_Name;

            var app = ApplicationCache.GetApplication(changeScript.Application_Id);

            // A script with no release links with release id 0, since GetValueOrDefault turns a
            // null Release_Id into 0.
            var detailsTable = new StyledTable(
                new StyledTableRow("Release", new A(ReleaseOverviewPage.BuildUrl(changeScript.Application_Id, changeScript.Release_Id.GetValueOrDefault()), changeScript.Release_Name)),
                new StyledTableRow("Group", changeScript.Group_Name ),
                new StyledTableRow("Status", (bool)changeScript.Active_Indicator ? "Active" : "Inactive"),
                new StyledTableRow("Modified", WUtil.FormatFriendlyUserActionTime(changeScript.ModifiedBy_User_Name, changeScript.ModifiedOn_Date))
            );

            var detailsContainer = new TitledContainer(
                new TitledContainerHeading(
                    "Change Script Details",
                    new ActionButtonContainer(
                        new ModalHyperLink { InnerText = "edit", Href = CreateOrUpdateChangeScriptPage.BuildUrl(null, changeScript.Script_Id), RefreshOnClose = true, ModalWidth = 730, ModalHeight = 520 }
                    )
                    {
                        // The privilege is checked against the script's application, so a user may
                        // see this button in one application and not in another.
                        Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts, null, changeScript.Application_Id)
                    }
                ),
                detailsTable
            );

            // The editor text starts with a comment line carrying the script's GUID and numeric
            // id, then a blank line, then the stored SQL; for id 12 the first line ends in ";12".
            var scriptContainer = new TitledContainer(
                    new TitledContainerHeading(
                        "Script Text",
                        new ModalHyperLink
                        {
                            InnerText = "edit",
                            Href = CreateOrUpdateChangeScriptPage.BuildUrl(null, changeScript.Script_Id),
                            RefreshOnClose = true,
                            ModalWidth = 730,
                            ModalHeight = 520
                        }
                    ),
                    new Div(new SimpleCodeEditor
                    {
                        Text = $"--AH:ScriptId={changeScript.Script_Guid};{changeScript.Script_Id}\n\n{changeScript.Script_Text}",
                        ReadOnly = true,
                        Mode = "sqlserver",
                        Width = CssUnit.Percentage(100),
                        Height = 400,
                        DarkMode = UserConfig.DarkMode
                    })
            );

            // The banner title is cut to 50 characters plus "...", so a 60-character name shows as
            // 53 characters; shorter names are shown whole.
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, changeScript.Script_Name.Length > 50 ? changeScript.Script_Name.Substring(0, 50) + "..." : changeScript.Script_Name)
                    { { "Database Change Scripts", ChangeScriptsOverviewPage.BuildUrl(this.ApplicationId.Id) } },
                new ContentContainer(
                    detailsContainer,
                    scriptContainer,
                    new ActionButtonContainer(
                        new ActionButtonLink(ActionHandlerDirective.Create<int>(DeleteChangeScript, changeScript.Script_Id), "Delete Script")
                        {
                            Color = ButtonColor.Red,
                            Solid = true,
                            ConfirmationMessage = "Are you sure?\n\nThis cannot be undone.",
                            RedirectToOnClose = ChangeScriptsOverviewPage.BuildUrl(this.ApplicationId.Id),
                            Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts, null, changeScript.Application_Id)
                        }
                    )
                )
            );
        }

        /// <summary>
        /// The script's application is known only after loading it, so the privilege check is made
        /// by hand in the method body.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteChangeScript(int scriptId)
        {
            using (var context = new DB.Context())
            {
                // Load, check and delete all run in one transaction, and nothing is committed if
                // the lookup or the privilege check throws.
                context.BeginTransaction();

                var changeScript = context.DatabaseChangeScripts_GetChangeScript(scriptId);
                // A stale or invalid id from the client gives a 400 response.
                if (changeScript == null)
                    throw new HttpException(400, "Invalid script ID.");

                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts, null, changeScript.Application_Id);

                context.DatabaseChangeScripts_DeleteChangeScript(scriptId);
                // The commit is reached only after the privilege check and the delete have both
                // succeeded.
                context.CommitTransaction();
            }
        }
    }
}
