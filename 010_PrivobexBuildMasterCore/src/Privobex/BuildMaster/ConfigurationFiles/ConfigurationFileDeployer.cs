/*
 * Turns a stored configuration file version into text ready to deploy. WriteAsync looks up the
 * requested version of an instance and decodes its bytes as UTF-8. ApplyTemplate then puts that
 * text into a key/value template when the instance is made from one. Finally the text is written
 * either as it is or after $variable evaluation, depending on the replacement code. Problems are
 * sent as error messages through MessageLogged rather than thrown, so a caller that must stop on
 * failure has to watch the message levels.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.ConfigurationFiles
{
    /// <summary>Which version of which configuration file instance to write, and how its variables are processed.</summary>
    public sealed class ConfigurationFileDeploymentOptions
    {
        public int ConfigurationFileId { get; set; }
        public string InstanceName { get; set; }
        /// <summary>The version to write; null for the instance's latest version.</summary>
        public int? VersionNumber { get; set; }
        /// <summary>N: the file as it is; S (or none): $variables replaced; A: advanced template processing.</summary>
        public string VariableReplacementCode { get; set; }
    }

    /// <summary>
    /// Writes the text of a configuration file version with its variables processed; problems are reported through
    /// <see cref="MessageLogged"/> as errors.
    /// </summary>
    public sealed class ConfigurationFileDeployer : ILogSink
    {
        private readonly ConfigurationFileDeploymentOptions options;

        /// <summary>
        /// Null options fail here at construction, so every later member reads them without
        /// checking.
        /// </summary>
        public ConfigurationFileDeployer(ConfigurationFileDeploymentOptions options) => this.options = options ?? throw new ArgumentNullException(nameof(options));

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        /// <summary>
        /// Messages logged through this sink, LogError below included, reach MessageLogged
        /// subscribers; a message that is already a LogMessageEventArgs is passed as it is, and any
        /// other is copied field by field into a new one.
        /// </summary>
        void ILogSink.Log(IMessage message)
            => this.MessageLogged?.Invoke(this, message as LogMessageEventArgs ?? new LogMessageEventArgs(message.Level, message.Message, message.Category, message.Details, message.Exception));

        public async Task WriteAsync(IBuildMasterContext context, IVariableEvaluationContext variableContext, TextWriter writer)
        {
            ArgumentNullException.ThrowIfNull(writer);
            // The rows are filtered again here: only the named instance (ignoring case) is kept,
            // and only the asked-for version number when one is given. Of what remains, the
            // highest version number wins, so a null VersionNumber yields the latest.
            var version = DB.ConfigurationFiles_GetConfigurationFileVersion(this.options.ConfigurationFileId, this.options.InstanceName, this.options.VersionNumber)
                .Where(v => string.Equals(v.Instance_Name, this.options.InstanceName, StringComparison.OrdinalIgnoreCase))
                .Where(v => this.options.VersionNumber == null || v.Version_Number == this.options.VersionNumber)
                .OrderByDescending(v => v.Version_Number)
                .FirstOrDefault();
            // A missing version is reported as an error, and nothing is written to the writer.
            if (version == null)
            {
                this.LogError($"Configuration file {this.options.ConfigurationFileId} has no version {this.options.VersionNumber?.ToString() ?? "(latest)"} of instance \"{this.options.InstanceName}\".");
                return;
            }

            // Stored null bytes become empty text instead of failing the decode.
            var text = version.File_Bytes == null ? string.Empty : PrivobexLib.UTF8Encoding.GetString(version.File_Bytes);
            // Template substitution runs before variable processing, so any $placeholder the
            // instance's pairs don't fill is still there for the default case to evaluate.
            text = this.ApplyTemplate(version.Instance_Name, text);
            switch (this.options.VariableReplacementCode)
            {
                case "N":
                    await writer.WriteAsync(text).ConfigureAwait(false);
                    break;

                // The A code is logged as an error, yet the raw text is still written; a caller
                // that treats errors as failure will reject the output.
                case "A":
                    this.LogError("Advanced processing (<%if ...%>, <%foreach ...%>) of configuration files is not available; the file is written without processing.");
                    await writer.WriteAsync(text).ConfigureAwait(false);
                    break;

                default:
                    // Only this case needs a variable context; any other code, S and null
                    // included, evaluates the text as a processed string.
                    ArgumentNullException.ThrowIfNull(variableContext);
                    try
                    {
                        var value = await ProcessedString.Parse(text).EvaluateValueAsync(variableContext).ConfigureAwait(false);
                        await writer.WriteAsync(value.AsString() ?? string.Empty).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // A failed evaluation is reported instead of thrown, and nothing is
                        // written; OutOfMemoryException is not caught and still propagates.
                        this.LogError("Error replacing variables: " + ex.Message, ex);
                    }
                    break;
            }
        }

        /// <summary>
        /// An instance made from a key/value template is the template's text (as of the version deployed) with its
        /// placeholders ($Key or ${Key}) filled from the instance's Key=Value lines; other instances are their own text.
        /// </summary>
        private string ApplyTemplate(string instanceName, string text)
        {
            // Finds the template named by this instance among the file's instances; with no
            // template, or one that isn't of the key/value type, the text comes back unchanged.
            var instances = DB.ConfigurationFiles_GetConfigurationFile(this.options.ConfigurationFileId, Privobex.Data.YNIndicator.No).ConfigurationFileInstances_Extended;
            var templateName = instances.FirstOrDefault(i => string.Equals(i.Instance_Name, instanceName, StringComparison.OrdinalIgnoreCase))?.Template_Instance_Name;
            var template = instances.FirstOrDefault(i => string.Equals(i.Instance_Name, templateName, StringComparison.OrdinalIgnoreCase));
            if (template?.TransformType_Code != Data.Domains.ConfigurationFileTransformTypeCodes.KeyValuePairs)
                return text;

            // The template's version is read with the same requested version number; when no row
            // comes back, the template text is empty.
            var templateVersion = DB.ConfigurationFiles_GetConfigurationFileVersion(this.options.ConfigurationFileId, template.Instance_Name, this.options.VersionNumber).FirstOrDefault();
            // Example: instance text "Port=80\r\nHost=web1" gives {Port: "80", Host: "web1"}. Keys
            // are trimmed and matched ignoring case, and values lose a trailing \r but keep
            // leading spaces. Lines without '=' or with an empty key are skipped, and a repeated
            // key takes its last value.
            var pairs = text.Split('\n').Select(l => l.Split('=', 2)).Where(p => p.Length == 2 && p[0].Trim().Length > 0)
                .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last()[1].TrimEnd('\r'), StringComparer.OrdinalIgnoreCase);
            var templateText = templateVersion?.File_Bytes == null ? string.Empty : PrivobexLib.UTF8Encoding.GetString(templateVersion.File_Bytes);
            // Example: with those pairs, "listen ${Host}:$Port $Other" becomes "listen web1:80
            // $Other". A placeholder with no matching key is left as it was, and $Key takes the
            // longest run of word characters, so $Ports looks up Ports.
            return Regex.Replace(templateText, @"\$(?:\{(\w+)\}|(\w+))", m => pairs.TryGetValue(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, out var value) ? value : m.Value);
        }
    }
}
