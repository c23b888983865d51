/*
 * Shows every role-task assignment and privilege as read-only JSON in a code editor. The text is
 * built by AllPrivilegesJsonModel from two database reads. The Download button points to an Ajax
 * method that reads the data again and sends it as "BuildMasterRoles.json". Because of this second
 * read, the downloaded file shows the data as it is when Download is pressed, not as it was when
 * the page was drawn.
 */
using System.IO;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Privileges;

[CanonicalUrl("/administration/security/privileges/export")]
[PageTitle("Export Privileges and Restrictions")]
[ModalPage]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
internal sealed class ExportPrivilegesPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ExportPrivilegesPage>();

    protected override async Task CreateChildControlsAsync()
    {
        this.MainContent.Add(
            new SimpleCodeEditor
            {
                Text = new AllPrivilegesJsonModel(await DB.Security_GetRoleTasksAsync(), await DB.Security_GetPrivilegesAsync()).ToString(),
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = 400,
                ReadOnly = true,
                DarkMode = UserConfig.DarkMode,
                ShowLineNumbers = true
            },
            new ActionButtonContainer(
                new ButtonLink(Ajax.GetUrl(DownloadPrivilegesAsync), "Download"),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// The Ajax method has its own SecuredTaskRequired attribute because it is called through its
    /// own URL from Ajax.GetUrl, not during the page render.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    private static async Task DownloadPrivilegesAsync(AhHttpContext context)
    {
        using var buffer = new MemoryStream();
        // The leaveOpen flag is true, so disposing the writer flushes the text into buffer without
        // closing it, and buffer can still be rewound and sent.
        using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
        {
            new AllPrivilegesJsonModel(await DB.Security_GetRoleTasksAsync(), await DB.Security_GetPrivilegesAsync()).Write(writer, true);
        }
        // The stream is rewound to the start; without this, TransmitStreamAsync would begin at the
        // end of the written data.
        buffer.Position = 0;
        await context.Response.TransmitStreamAsync(buffer, "BuildMasterRoles.json", "application/json");
    }
}
