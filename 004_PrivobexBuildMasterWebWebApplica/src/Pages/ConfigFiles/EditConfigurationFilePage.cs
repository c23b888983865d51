/*
 * Provides the popup page for editing a configuration file together with its instances and
 * templates, plus the Ajax handler that saves changed instance texts as new versions.
 * CreateChildControls loads the file and its instances through one shared lazy query and drops
 * instances the user may not manage. It then hands everything, including the SaveConfigFile URL,
 * to the Knockout entry point BmInitializeEditConfigurationFilePage. SaveConfigFile re-reads the
 * file from the database and matches posted fields named i_ plus an instance name to existing
 * instances. It keeps only texts that differ line by line, checks the environment privilege for
 * each one, and stores them all as one XML batch in a single database call.
 */
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

[CanonicalUrl("/applications/configuration-files/edit")]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
internal sealed class EditConfigurationFilePage : BuildMasterSimplePage, ISecuredByApplicationShim
{
    private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;
    /// <summary>
    /// Holds every instance and template of the file, with no permission filtering;
    /// CreateChildControls applies the per-instance check.
    /// </summary>
    private readonly Lazy<IEnumerable<ConfigurationFileInstances_Extended>> getInstances;

    public EditConfigurationFilePage()
    {
        // One query feeds both lazy fields, so the file header and its instances come from a
        // single database call.
        var getConfigInfo = new Lazy<ConfigurationFiles_GetConfigurationFile>(
            () => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, YNIndicator.Yes));

        this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(
            () => getConfigInfo.Value.ConfigurationFiles_Extended.First()
        );

        this.getInstances = new Lazy<IEnumerable<ConfigurationFileInstances_Extended>>(
            () => getConfigInfo.Value.ConfigurationFileInstances_Extended
        );
    }

    [QueryStringArgument]
    public int ConfigurationFileId { get; set; }

    int? ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;

    public static string BuildUrl(int configurationFileId)
    {
        return HttpArgumentProvider.BuildUrl<EditConfigurationFilePage>(
            Arg(nameof(ConfigurationFileId), configurationFileId)
        );
    }

    protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        this.IncludeClientResource(Privobex.Web.ClientResources.PrivobexLibWebCR.knockout_mapping);
        this.IncludeClientResource(Privobex.Web.ClientResources.PrivobexLibWebCR.inedojq_frameddialog);
        this.IncludeClientResource(WebResources.dp_util_js);

        this.IncludeClientResource(WebResources.Monaco.monacoCss);
        this.IncludeClientResource(WebResources.Monaco.monacoJs);
    }

    protected override void CreateChildControls()
    {
        var file = this.getConfigFile.Value;

        // Each instance is checked against its own application and environment, so one in an
        // environment the user cannot manage is left out of both the instances and the templates
        // lists. This is a deferred query, so the check runs again every time the result is
        // enumerated.
        var instances = this.getInstances.Value.Where(i => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles, null, i.Application_Id, i.Environment_Id, null));
        this.Title = "Edit " + file.FilePath_Text;
        // Template_Indicator splits the permitted instances into the instances and templates
        // lists. Templates are built with isTemplate true, which forces their editor type to T.
        this.MainContent.Add(
            new KnockoutContainer(this)
            {
                EntryPoint = "BmInitializeEditConfigurationFilePage",
                InputArguments = new
                {
                    configurationFileId = this.ConfigurationFileId,
                    name = file.ConfigurationFile_Name,
                    filePath = file.FilePath_Text,
                    description = file.Description_Text,
                    configType = file.ConfigType_Code,
                    variableReplacement = file.VariableReplacement_Code,
                    active = file.Active_Indicator,
                    instances = instances.Where(i => !i.Template_Indicator).Select(i => GetConfigInstance(i)),
                    templates = instances.Where(i => i.Template_Indicator).Select(i => GetConfigInstance(i, true)),
                    createInstanceUrl = CreateOrEditConfigurationFileInstancePage.BuildUrl(this.ConfigurationFileId, false),
                    createTemplateUrl = CreateOrEditConfigurationFileInstancePage.BuildUrl(this.ConfigurationFileId, true),
                    editFileUrl = CreateOrEditConfigurationFilePage.BuildUrl(null, this.ConfigurationFileId),
                    saveUrl = SaveConfigurationFilePage.BuildUrl(this.ConfigurationFileId),
                    saveConfigFileUrl = Ajax.GetUrl((Action<AhHttpContext>)SaveConfigFile),
                    darkMode = UserConfig.DarkMode
                }
            }
        );
    }

    /// <summary>
    /// Builds the client-side view of one instance, turning missing latest-version bytes into an
    /// empty string and the YNIndicator into a bool. A non-template prefers the transform type,
    /// then the editor type, then T: a null transform type with editor type X yields X, and both
    /// null yield T. Templates always get T.
    /// </summary>
    private static object GetConfigInstance(ConfigurationFileInstances_Extended instance, bool isTemplate = false)
    {
        return new
        {
            name = instance.Instance_Name,
            configData = PrivobexLib.UTF8Encoding.GetString(instance.LatestVersion_File_Bytes ?? []),
            url = CreateOrEditConfigurationFileInstancePage.BuildUrl(instance.ConfigurationFile_Id, instance.Instance_Name),
            editorType = !isTemplate ? (instance.TransformType_Code ?? instance.EditorType_Code ?? "T") : "T",
            active = instance.Active_Indicator == YNIndicator.Yes,
            template = instance.Template_Instance_Name
        };
    }

    [AjaxMethod]
    [ForceManualTaskValidation]
    private static void SaveConfigFile(AhHttpContext context)
    {
        // int.Parse throws if configFileId is missing from the form or is not a number.
        int configFileId = int.Parse(context.Request.Form["configFileId"]!);
        var configInfo = DB.ConfigurationFiles_GetConfigurationFile(configFileId, YNIndicator.Yes);
        var configFile = configInfo.ConfigurationFiles_Extended.First();

        // This is an inner join on instance name: a posted key i_Production yields the name
        // Production. A key that is exactly i_ fails the Length check, and names matching no
        // existing instance are dropped. Only texts that differ from the stored latest version are
        // kept and then encoded as UTF-8. The whole chain is deferred and runs inside the writer
        // loop.
        var instancesToUpdate = configInfo.ConfigurationFileInstances_Extended
            .Join(
                context.Request.Form
                    .AllKeys
                    .Where(k => k.StartsWith("i_") && k.Length > 2)
                    .Select(k => new { Name = k[2..], Value = context.Request[k] }),
                i => i.Instance_Name,
                v => v.Name,
                (i, v) => new { i, v }
            )
            .Where(m => IsTextChanged(m.i.LatestVersion_File_Bytes, m.v.Value))
            .Select(m => new { Name = m.i.Instance_Name, EnvironmentId = m.i.Environment_Id, Value = PrivobexLib.UTF8Encoding.GetBytes(m.v.Value) });

        var notes = context.Request.Form["notes"];
        var releases = context.Request.Form["releases"];

        // Tracks whether any Version element was written, so a request with no changed instances
        // makes no database call.
        bool saved = false;
        var xml = new System.Text.StringBuilder();
        var settings = new System.Xml.XmlWriterSettings { Indent = false };
        using (var writer = System.Xml.XmlWriter.Create(xml, settings))
        {
            writer.WriteStartElement("ConfigFiles");
            foreach (var instance in instancesToUpdate)
            {
                // Checked for each changed instance against its own environment. If this check
                // throws, the exception leaves before the database call at the end, so nothing
                // from this request is stored.
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles, null, configFile.Application_Id, instance.EnvironmentId, null);
                saved = true;
                writer.WriteStartElement("Version");
                writer.WriteAttributeString("Instance_Name", instance.Name);
                // Blank or whitespace-only notes leave the attribute out entirely instead of
                // writing an empty value.
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    writer.WriteAttributeString("VersionNotes_Text", notes);
                }
                // The bytes are Base64-encoded so any file text fits safely inside an XML
                // attribute.
                writer.WriteAttributeString("File_Bytes", Convert.ToBase64String(instance.Value));
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        if (saved)
        {
            // All changed versions go in one call, with the releases form value passed through
            // unchanged, even when it is null.
            DB.ConfigurationFiles_CreateConfigurationFileVersions(configFileId, xml.ToString(), releases);
        }
    }

    /// <summary>
    /// Compares line by line rather than byte by byte, so line-ending and trailing-newline
    /// differences alone do not count as changes. Stored a\r\nb and posted a\nb both read as lines
    /// a and b and return false, as do a\n and a. StreamReader detects and skips a UTF-8 byte order
    /// mark, and null inputs are treated as empty.
    /// </summary>
    private static bool IsTextChanged(byte[]? bytes, string? text)
    {
        using var memory = new MemoryStream(bytes ?? [], false);
        using var file = new StreamReader(memory, System.Text.Encoding.UTF8);
        using var pageText = new StringReader(text ?? string.Empty);

        var fileLine = file.ReadLine();
        var pageLine = pageText.ReadLine();
        while (fileLine != null && pageLine != null)
        {
            if (fileLine != pageLine)
            {
                return true;
            }
            else
            {
                fileLine = file.ReadLine();
                pageLine = pageText.ReadLine();
            }
        }

        return fileLine != pageLine; // If only one is null (different number of lines) return true if changed
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/configfiles/editconfigurationfilepage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/configfiles/editconfigurationfilepage.cs.js"));
        if (IsDarkModeEnabled) this.IncludeClientResource(new StylesheetResource("/pages/configfiles/editconfigurationfilepage.cs.darkmode.css"));
    }
}
