using System;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>The script languages that extensions provide, found by file extension.</summary>
    public static class Scripting
    {
        /// <summary>The language of files with the extension (with or without its dot); null when no extension provides one.</summary>
        public static ScriptLanguageInfo GetLanguageInfo(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return null;
            var ext = extension.TrimStart('.');
            return ExtensionsManager.GetScriptLanguages().FirstOrDefault(l => string.Equals(l.FileExtension?.TrimStart('.'), ext, StringComparison.OrdinalIgnoreCase));
        }
        public static ScriptLanguageInfo GetLanguageInfo(RaftItemId id) => GetLanguageInfo(Path.GetExtension(id?.ItemName));

        /// <summary>
        /// The script's language and what it declares (summary, parameters); a script whose language no extension
        /// provides, or that cannot be read, comes with its <see cref="ScriptInfo.LoadError"/>.
        /// </summary>
        public static ScriptInfo GetScriptInfo(RaftItemId id)
        {
            ArgumentNullException.ThrowIfNull(id);
            var item = RaftItems.GetItem(id);
            return item.Exists ? GetScriptInfo(item.Item) : new ScriptInfo(id.ItemName, GetLanguageInfo(id), [], new FileNotFoundException($"The script {id} was not found.", id.ItemName));
        }
        public static ScriptInfo GetScriptInfo(RaftItemLoadResults script)
        {
            ArgumentNullException.ThrowIfNull(script);
            return script.Exists ? GetScriptInfo(script.Item) : new ScriptInfo(script.ItemName, GetLanguageInfo(script.RaftItemId), [], new FileNotFoundException($"The script {script.RaftItemId} was not found.", script.ItemName));
        }
        public static ScriptInfo GetScriptInfo(RaftItem2 item)
        {
            ArgumentNullException.ThrowIfNull(item);
            var language = GetLanguageInfo(Path.GetExtension(item.ItemName));
            if (language == null)
                return new ScriptInfo(item.ItemName, null, [], new NotSupportedException($"No installed extension provides a script language for {Path.GetExtension(item.ItemName)} files."));
            if (!language.ReadsHeader)
                return new ScriptInfo(item.ItemName, language, []);

            try
            {
                var header = language.ReadHeader(item.ReadAllText());
                return new ScriptInfo(item.ItemName, language, header.Parameters, null, header.Summary);
            }
            catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException)
            {
                return new ScriptInfo(item.ItemName, language, [], ex);
            }
        }

        /// <summary>The operation name that calls a script of the language (e.g. PSCall).</summary>
        public static string GetCallOperationAlias(ScriptLanguageInfo language) =>
            language?.CallOperationType == null ? null : ScriptAliasAttribute.GetPreferredScriptAlias(language.CallOperationType)?.Alias ?? language.CallOperationType.Name;
    }
}

namespace Privobex.BuildMaster.Rafts
{
    partial class RaftItemLoadResults
    {
        private Lazy<ScriptLanguageInfo> scriptLanguage;

        /// <summary>The language of a script item, by its file extension; null when neither the core nor an extension offers one for it.</summary>
        public Lazy<ScriptLanguageInfo> ScriptLanguage => this.scriptLanguage ??= new(() => Scripting.GetLanguageInfo(this.RaftItemId));
    }
}
