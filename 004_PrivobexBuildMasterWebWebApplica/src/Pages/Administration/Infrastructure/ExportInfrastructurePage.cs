/*
 * Shows every infrastructure item from the database as read-only JSON in a modal, and offers the
 * same data as a download. Page rendering and the download read the database separately. The
 * editor is filled synchronously when the controls are built. The Download button's Ajax URL calls
 * DownloadInfrastructureAsync, which queries again, serializes into memory and streams the result
 * as a JSON file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Users;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Infrastructure;

[ModalPage(Width = 600, Height = 500)]
[PageTitle("Export Infrastructure")]
[CanonicalUrl("/administration/infrastructure/export")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class ExportInfrastructurePage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ExportInfrastructurePage>();

    protected override void CreateChildControls()
    {
        var infrastructure = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());

        this.MainContent.Add(
            new SimpleCodeEditor
            {
                Text = infrastructure.ToString(),
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = 400,
                ReadOnly = true,
                DarkMode = UserConfig.DarkMode
            },
            new ActionButtonContainer(
                new ButtonLink(Ajax.GetUrl(DownloadInfrastructureAsync), "Download"),
                new CloseModalButtonLink()
            )
        );
    }

    [AjaxMethod]
    [SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
    private static async Task DownloadInfrastructureAsync(AhHttpContext context)
    {
        using (var buffer = new MemoryStream())
        {
            // leaveOpen is true, so disposing the writer flushes its text into the buffer without
            // closing it; the buffer must stay open to be rewound and transmitted.
            using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
            {
                var infrastructure = await DB.Infrastructure_GetInfrastructureAsync();
                new AllInfrastructureJsonModel(infrastructure).Write(writer, true);
            }

            // Writing leaves the position at the end of the stream; rewinding lets the response
            // read the whole document.
            buffer.Position = 0;

            await context.Response.TransmitStreamAsync(buffer, "BuildMasterInfrastructure.json", "application/json");
        }
    }
}
