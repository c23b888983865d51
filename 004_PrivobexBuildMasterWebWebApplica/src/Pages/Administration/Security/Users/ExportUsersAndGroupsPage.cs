/*
 * Shows the built-in directory's users, group memberships and groups as read-only JSON in a modal,
 * and offers the same content as a file download. The page and the download handler each load the
 * three lists and build the JSON model. The HidePasswordBytes flag decides whether password bytes
 * are left out. The flag travels in the query string: the toggle link reloads the page with it
 * flipped, and the download link appends it for the handler to parse.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Data;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Users
{
    [ModalPage]
    [PageTitle("Export Users And Groups")]
    [CanonicalUrl("/administration/security/users/export")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class ExportUsersAndGroupsPage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public bool HidePasswordBytes { get; set; }

        public static string BuildUrl(bool hidePassword = false) => HttpArgumentProvider.BuildUrl<ExportUsersAndGroupsPage>(Arg(nameof(HidePasswordBytes), hidePassword));

        protected override async Task CreateChildControlsAsync()
        {
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, "This only includes users and groups for the Built-In user directory."),
                new SimpleCodeEditor()
                {
                    Text = new AllUsersJsonModel(
                        await DB.Users_GetUsersAsync(),
                        await DB.Users_GetUserGroupsAsync(),
                        await DB.Users_GetGroupsAsync(),
                        this.HidePasswordBytes).ToString(),
                    Mode = "json",
                    Width = CssUnit.Percentage(100),
                    Height = 400,
                    ReadOnly = true,
                    DarkMode = UserConfig.DarkMode,
                    ShowLineNumbers = true
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(!this.HidePasswordBytes), (this.HidePasswordBytes ? "Show" : "Hide") + " Password Bytes") { Color = ButtonColor.Black, Solid = false }),
                    new ButtonLink(Ajax.GetUrl(DownloadUsersAndGroupsAsync) + $"?HidePasswordBytes={this.HidePasswordBytes}", "Download"),
                    new CloseModalButtonLink()
                )
            );
        }

        [AjaxMethod, SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
        private static async Task DownloadUsersAndGroupsAsync(AhHttpContext context)
        {
            using (var buffer = new MemoryStream())
            {
                // The writer leaves the memory stream open. Disposing the writer at the end of
                // this block flushes the JSON into the buffer, and the buffer stays readable for
                // the response.
                using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
                {
                    // A missing or unparsable value leaves hidePasswordBytes false, so password
                    // bytes are included. The page sends bool.ToString output, "True" or "False",
                    // which TryParse reads without regard to case.
                    _ = bool.TryParse(context?.Request?.QueryString?["HidePasswordBytes"], out var hidePasswordBytes);

                    new AllUsersJsonModel(
                            await DB.Users_GetUsersAsync(),
                            await DB.Users_GetUserGroupsAsync(),
                            await DB.Users_GetGroupsAsync(),
                            hidePasswordBytes)
                        .Write(writer, true);
                }
                // Rewinds the buffer, because writing left it at the end and streaming from there
                // would send nothing.
                buffer.Position = 0;
                await context.Response.TransmitStreamAsync(buffer, "ProGetUsersAndGroups.json", "application/json");
            }
        }
    }
}
