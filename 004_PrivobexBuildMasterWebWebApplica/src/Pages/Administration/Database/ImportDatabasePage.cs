/*
 * Builds a modal administration page for replacing the database with an export file, which is
 * either uploaded or named by a path on the server. The page renders the form and serializes Ajax
 * URLs and element IDs into a JSON argument for ImportDatabasePage.importDatabase, called from the
 * import button. The Import Ajax method checks the chosen source, puts the file on disk when
 * needed and answers with its path as JSON. The Restart Ajax method takes a path from the query
 * string and passes it to RestartMan.RestartProcessAndBeginImport.
 */
using System;
using System.IO;
using System.Text.Json;
using Privobex.Licensing;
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

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database;

[ModalPage]
[LicenseNotRequired]
[PageTitle("Import Database")]
[CanonicalUrl("/administration/database/import")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class ImportDatabasePage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportDatabasePage>();

    protected override void CreateChildControls()
    {
        var ddlImportSource = new Select([
            new Option("Upload file", "upload"),
            new Option("File on BuildMaster server", "file"),
        ])
        {
            ID = "ddlImportSource"
        };
        var ctlUpload = new AhFileUpload() { ID = "ctlUpload" };

        var txtFilename = new AhTextInput()
        {
            Placeholder = "location of .ahdbexp file",
            ID = "txtFileName",
        };

        var ctlErrorBlock = new InfoBox(InfoBoxType.Error) { Visible = false };

        // The client receives these IDs. The submit button and error block IDs are repeated as
        // literals on the controls below, so both places must change together.
        var ajaxData = new
        {
            importUrl = Ajax.GetUrl(Import),
            restartUrl = Ajax.GetUrl(Restart),
            selectID = ddlImportSource.ID,
            textInputID = txtFilename.ID,
            fileInputID = ctlUpload.ID,
            submitButtonID = "btn-import-button",
            errorBlockID = "error-block",
        };

        // Each Hideable is shown only while the dropdown holds its value. "upload" shows the file
        // input and "file" shows the path box.
        Privobex.Web.Controls.AhControls.Add(this.MainContent,
            InfoBox.Warning(
                new P("Importing will ", new B("completely and permanently"), " overwrite your current database.")
            ),
            InfoBox.Info(
                new P("You can also import a database export file using ", new Element("code", "buildmaster database import --file={database export file}"), ".")
            ),
            ctlErrorBlock,
            new SlimFormField((LiteralHtml)"Source:", ddlImportSource),
            new SlimFormField(
                (LiteralHtml)"Exported database:",
                new Hideable(ctlUpload) { Hideable.ShowIf(ddlImportSource, "upload") },
                new Hideable(txtFilename) { Hideable.ShowIf(ddlImportSource, "file") },
                new Div(new Div(new Div() { ID = "upload-status" }) { ID = "progress" }) { ID = "status", Style = "display:none;" },
                new InfoBlock(InfoBlockType.Code, string.Empty) { ID = "error-block", Solid = false, Style = "display:none;" }
            ),
            new ActionButtonContainer(
                new ButtonLink("javascript:ImportDatabasePage.importDatabase(" + JsonSerializer.Serialize<object>(ajaxData) + ");", "Import Database") { Color = ButtonColor.Green, ID = "btn-import-button" },
                new CloseModalButtonLink()
            )
        );
    }
    [AjaxMethod]
    public static void Import(AhHttpContext context)
    {
        string? path;
        // Any other value, including a missing field, takes the upload branch.
        if (context.Request.Form["uploadType"] == "file")
        {
            path = context.Request.Form["filename"] ?? string.Empty;
            // A path is accepted only if it is rooted and names an existing file. A relative name
            // such as "backup.ahdbexp" fails here.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || !File.Exists(path))
            {
                // Every validation failure is sent as HTTP 500 with a message. An empty path
                // produces the text " not found."
                throw new HttpException(500, $@"{path} not found.");
            }
        }
        else
        {
            var nativeFile = context.NativeContext.Request.Form.Files["file"];
            if (nativeFile == null || (nativeFile.Length == 0))
            {
                throw new HttpException(500, "Backup file is empty.");
            }

            // EndsWith is case-sensitive here, so a name ending in ".AHDBEXP" is rejected.
            if (!(nativeFile.FileName.EndsWith(".ahdbexp")))
            {
                throw new HttpException(500, $@"{nativeFile.FileName} is an unsupported file type.  An "".ahdbexp"" file is required.");
            }

            // GetTempFileName creates an empty file and returns its path. File.Create then
            // truncates that file and receives the upload. The file keeps the temp name rather
            // than the ".ahdbexp" extension.
            path = Path.GetTempFileName();
            // copy contents to a local path for use by the database import
            using (var stream = File.Create(path))
            {
                nativeFile.CopyTo(stream);
            }
        }

        context.Response.ContentType = "application/json";
        // Disposing the writer flushes the object {"filename": path} to the response.
        using (var writer = new Utf8JsonWriter(context.Response.OutputStream))
        {
            writer.WriteStartObject();
            writer.WriteString("filename", path);
            writer.WriteEndObject();
        }
    }

    [AjaxMethod]
    public static void Restart(AhHttpContext context)
    {
        // The path comes from the query string, not from the form fields that Import reads.
        var uploadedFile = context.Request.QueryString["path"];
        if (string.IsNullOrWhiteSpace(uploadedFile))
        {
            throw new HttpException(500, "Attempt to import database and restart failed because filename was not set");
        }

        Privobex.BuildMaster.RestartMan.RestartProcessAndBeginImport(uploadedFile);
    }
    
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/database/importdatabasepage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/administration/database/importdatabasepage.cs.js"));
        // The dark mode stylesheet is added after the base stylesheet, so both are included when
        // dark mode is on.
        if (IsDarkModeEnabled)
            this.IncludeClientResource(new StylesheetResource("/pages/administration/database/importdatabasepage.cs.darkmode.css"));
    }
}
