/*
 * Modal page showing one configuration file version for one instance as it would be deployed, with
 * its variables replaced. The version record is loaded lazily. The application and environment
 * security checks read their ids from it. The deployer's output is written into a temporary stream
 * before rendering. A render delegate then copies it line by line, HTML-encoded, into a pre block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Security;
using Privobex.ExecutionEngine.Variables;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

[ModalPage]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles)]
[CanonicalUrl("/applications/configuration-files/view")]
internal sealed class ViewConfigurationFilePage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
{
    private readonly Lazy<ConfigurationFileVersions_Extended> configVersion;

    public ViewConfigurationFilePage()
    {
        // Version may be null in the query string. First() throws when nothing matches the file,
        // instance and version.
        this.configVersion = new Lazy<ConfigurationFileVersions_Extended>(() => DB.ConfigurationFiles_GetConfigurationFileVersion(this.ConfigurationFileId, this.InstanceName, this.Version).First());
    }

    int? ISecuredByApplicationShim.ApplicationId => this.configVersion.Value.Application_Id;

    int? ISecuredByEnvironment.EnvironmentId => this.configVersion.Value.Environment_Id;

    [QueryStringArgument]
    public int ConfigurationFileId { get; set; }
    [QueryStringArgument]
    public string InstanceName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? Version { get; set; }

    public static string BuildUrl(int configurationFileId, string instanceName, int? version = null)
    {
        return HttpArgumentProvider.BuildUrl<ViewConfigurationFilePage>(Arg(nameof(ConfigurationFileId), configurationFileId), Arg(nameof(InstanceName), instanceName), Arg(nameof(Version), version));
    }

    protected override void CreateChildControls()
    {
        var configFile = this.configVersion.Value;
        // Uses the loaded record's version and instance, so the title follows what was found, for
        // example "web.config v3 (Prod)".
        this.Title = $"{configFile.FilePath_Text} v{configFile.Version_Number} ({configFile.Instance_Name})";

        var deployer = new ConfigurationFileDeployer(
            new ConfigurationFileDeploymentOptions
            {
                ConfigurationFileId = this.ConfigurationFileId,
                InstanceName = configFile.Instance_Name,
                VersionNumber = configFile.Version_Number,
                VariableReplacementCode = configVersion.Value.VariableReplacement_Code
            });

        // This is the hackiest solution ever thought of, but it does let us use TextWriter to render HTML instead of string replacement. 

        var context = new SimpleBuildMasterContext(configVersion.Value.ApplicationGroup_Id, configVersion.Value.Application_Id, null, configVersion.Value.Environment_Id, null, null, null, null, null);
        // Only the application group, application and environment are set, so variables are
        // resolved against those scopes alone.
        var variableContext = new BuildMasterVariableEvaluationContext(context, null);
        var buffer = new TemporaryStream();
        var bufferWriter = new StreamWriter(buffer, Encoding.UTF8);
        // Blocks on the async write, because CreateChildControls is synchronous.
        deployer.WriteAsync(context, variableContext, bufferWriter).GetAwaiter().GetResult();
        // Flushes the writer's buffer into the stream so the reader sees every byte. Without it
        // the tail of the file could be missing.
        bufferWriter.Flush();
        // Rewinds to the start, so reading begins at the first byte and not at the end of the
        // write.
        buffer.Position = 0;

        // Reading happens at render time. Disposing the StreamReader also disposes the buffer, so
        // this delegate can read it only once.
        this.MainContent.Add(new RenderDelegator(w =>
        {
            w.Write("<pre>");

            using (var reader = new StreamReader(buffer, Encoding.UTF8))
            {
                string line = reader.ReadLine();
                // The flag puts a newline between lines but none after the last. ReadLine drops
                // both \r\n and \n, so "a\r\nb\n" renders as "a", newline, "b".
                bool first = true;
                while (line != null)
                {
                    if (first)
                        first = false;
                    else
                        w.WriteLine(string.Empty);

                    // Encoding makes markup in the file, such as XML tags, show as text inside the
                    // pre block.
                    w.Write(System.Web.HttpUtility.HtmlEncode(line));
                    line = reader.ReadLine();
                }
            }

            w.Write("</pre>");
        }));
    }
}
