/*
 * Loads a text template by its raft item ID and shows its text in a popup editor, writing the
 * edited text back to the same item when Save is posted. Unlike script assets, no extension is
 * checked and no syntax mode is set on the editor.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ScriptAssets
{
    /// <summary>
    /// Text template editor; anyone with Scripts_ViewScripts may open it, but saving and editing need
    /// Scripts_ManageScripts for the template's application.
    /// </summary>
    [ModalPage(MinimumWidth = 800, MinimumHeight = 650)]
    [CanonicalUrl("/scripts/edit-text-template")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ViewScripts)]
    internal sealed class EditTextTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [RaftItemIdQueryStringArgument(ItemType = RaftItemType.TextTemplate)]
        public RaftItemId ScriptId { get; set; }

        /// <summary>
        /// The null-conditional means a missing ScriptId gives no application ID instead of
        /// throwing.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ScriptId?.ApplicationId;

        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        /// <summary>
        /// Builds the page URL carrying ScriptId, which the query-string binding above reads back.
        /// </summary>
        public static string BuildUrl(RaftItemId scriptId) => HttpArgumentProvider.BuildUrl<EditTextTemplatePage>(Arg(nameof(ScriptId), scriptId));

        protected override async Task CreateChildControlsAsync()
        {
            var scriptInfo = await RaftItems.GetItemAsync(this.ScriptId);
            // A template that does not exist ends the request with a 404.
            if (!scriptInfo.Exists)
                throw new HttpException(404, "Invalid script ID.");

            var item = scriptInfo.Item;
            // The title check goes through WebUserContext, while the editor and Save checks below
            // go through this.User.
            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, scriptInfo.ApplicationId))
            {
                this.Title = "Edit " + item.ItemName + " Text Template";
            }
            else
            {
                this.Title = item.ItemName + " Text Template";
            }

            // No Mode is assigned, so the text is edited without a language mode.
            var txtScript = new SimpleCodeEditor
            {
                Text = item.ReadAllText(),
                ReadOnly = !this.User.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, scriptInfo.ApplicationId),
                DarkMode = UserConfig.DarkMode
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                ClickAsync = async () =>
                {
                    // Rechecked at postback; without manage rights nothing is written and the
                    // modal just closes.
                    if (this.User.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, scriptInfo.ApplicationId))
                    {
                        await RaftItems.WriteItemAsync(scriptInfo.RaftItemId, txtScript.Text);
                    }

                    this.CloseModalWindow();
                },
                Visible = this.User.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, scriptInfo.ApplicationId)
            };

            // Only Save and Close are offered; this page has no rename button.
            this.MainContent.Add(
                new FlexPopupEditor(
                    txtScript,
                    new FlexActionButtonContainer(
                        btnSave,
                        new CloseModalButtonLink()
                    )
                )
            );
        }
    }
}
