/*
 * Shows a script asset in a modal code editor whose syntax mode follows the file extension, and
 * lets users who may manage scripts save or rename it. The item named by ScriptId is loaded first;
 * a missing item ends in a 404, and a name not ending in .ps1 or .sh throws before any control is
 * built. The Scripts_ManageScripts check for the script's application is run separately for the
 * title, the read-only flag, the visibility of Save and Rename, and once more inside the Save
 * handler at postback.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Users;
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

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ScriptAssets
{
    [ModalPage]
    [CanonicalUrl("/scripts/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ViewScripts)]
    internal sealed class EditScriptPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Builds the page URL with ScriptId as the query argument that the ScriptId property is
        /// bound from on the next request.
        /// </summary>
        public static string BuildUrl(RaftItemId scriptId) => HttpArgumentProvider.BuildUrl<EditScriptPage>(Arg(nameof(ScriptId), scriptId));

        /// <summary>
        /// Bound from the query string and restricted to Script items, so other raft item types are
        /// not accepted as this page's ID.
        /// </summary>
        [RaftItemIdQueryStringArgument(ItemType = RaftItemType.Script)]
        public RaftItemId ScriptId { get; set; }

        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        /// <summary>
        /// Application-scoped security for this page uses the application stored in the script's
        /// own ID.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ScriptId.ApplicationId;

        protected override async Task CreateChildControlsAsync()
        {
            var scriptInfo = await RaftItems.GetItemAsync(this.ScriptId);
            // An unknown ID stops the page with a 404 instead of showing an empty editor.
            if (!scriptInfo.Exists)
                throw new HttpException(404, "Invalid script ID.");

            string scriptType;
            string editorMode;

            var item = scriptInfo.Item;
            // The extension test ignores case, so "Deploy.PS1" gets type "PowerShell" and editor
            // mode "powershell".
            if (item.ItemName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
            {
                scriptType = "PowerShell";
                editorMode = "powershell";
            }
            else if (item.ItemName.EndsWith(".sh", StringComparison.OrdinalIgnoreCase))
            {
                scriptType = "Shell";
                editorMode = "sh";
            }
            else
            {
                // Any other extension, for example ".bat", throws here, so only PowerShell and
                // shell scripts can be opened.
                throw new InvalidOperationException(item.ItemName + " is an unknown script type (expected .ps1 or .sh)");
            }

            // With manage rights the title reads, for example, "Edit build.sh Shell Script";
            // without them it is "build.sh Shell Script".
            if (UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, scriptInfo.ApplicationId))
            {
                this.Title = "Edit " + item.ItemName + " " + scriptType + " Script";
            }
            else
            {
                this.Title = item.ItemName + " " + scriptType + " Script";
            }

            // Users without manage rights get a read-only editor showing the same text.
            var txtScript = new SimpleCodeEditor
            {
                Mode = editorMode,
                Text = item.ReadAllText(),
                ReadOnly = !this.User.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, scriptInfo.ApplicationId),
                DarkMode = UserConfig.DarkMode
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                ClickAsync = async () =>
                {
                    // The right is checked again when the postback runs, so text posted by a user
                    // without manage rights is not written; the window still closes.
                    if (User.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, scriptInfo.ApplicationId))
                    {
                        await RaftItems.WriteItemAsync(scriptInfo.RaftItemId, txtScript.Text);
                    }

                    // Runs after the awaited write, so the modal only closes once the save has
                    // finished.
                    this.CloseModalWindow();
                },
                Visible = User.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, scriptInfo.ApplicationId)
            };

            // Renaming happens on a separate page reached by link, not by postback; hidden for
            // users who cannot manage scripts.
            var btnRename = new ButtonLink
            {
                InnerText = "Rename",
                Href = RenameScriptPage.BuildUrl(this.ScriptId),
                Visible = User.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, scriptInfo.ApplicationId)
            };

            // The Rename container grows to fill the row, which pushes Save and Close to the right
            // end.
            this.MainContent.Add(
                new FlexPopupEditor(
                    txtScript,
                    new FlexActionButtonContainer(
                        new LeftAlignedButtonContainer(btnRename) { Style = "flex-grow: 1;" },
                        btnSave,
                        new CloseModalButtonLink()
                    )
                )
            );
        }
    }
}
