/*
 * Modal page that saves an uploaded extension file into the configured extensions folder and then
 * triggers an extension reload. The file is stored under its uploaded name without any directory
 * part and replaces any file with that name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;

[ModalPage]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[CanonicalUrl("/administration/security/extensions/upload")]
[PageTitle("Upload Custom Extension")]
internal sealed class UploadExtensionPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UploadExtensionPage>();
    protected override void CreateChildControls()
    {
        var ctlUpload = new AhFileUpload();
        var button = new PostBackButtonLink
        {
            InnerText = "Upload",
            ClickAsync = async () =>
            {
                // Only the file-name part of the client's name is kept and combined with the
                // configured extensions folder.
                var path = PathEx.Combine(BuildMasterConfig.Extensions.ExtensionsPath, PathEx.GetFileName(ctlUpload.FileName!));
                // The existing file is deleted first, so the new one is written fresh under the
                // same name.
                if (FileEx.Exists(path))
                    FileEx.Delete(path);

                // FileShare.None keeps other openers out until the copy finishes and the stream is
                // disposed.
                using (var outputStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    await ctlUpload.UploadedFile!.CopyToAsync(outputStream).ConfigureAwait(false);
                }
                // Reloads only after the stream has been closed, so the reload sees the complete
                // file; a service in another process keeps the old extensions until it is told, as Reload Extensions tells it.
                ReloadExtensionsPage.ReloadExtensions();

                // The modal closes only after the reload call returns; an exception earlier in the
                // handler leaves it open.
                this.CloseModalWindow();
            }
        };

        this.MainContent.Add(
            new SlimFormField("Extension File:", ctlUpload),
            new ActionButtonContainer(button, new CloseModalButtonLink())
        );
    }
}
