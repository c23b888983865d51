using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Extensions.Scripting;

namespace Privobex.Extensibility.ScriptLanguages
{
    /// <summary>
    /// A scripting language scripts in a raft may be written in: its name, file extension and editor syntax, its
    /// icon, the operation that runs a script of it, and how the summary and parameters a script declares are read.
    /// </summary>
    public sealed class ScriptLanguageInfo(string languageName, string fileExtension, string syntaxName, Type callOperationType, FileResource icon = null, Func<string, ScriptHeader> readHeader = null)
    {
        public string LanguageName { get; } = languageName;
        /// <summary>
        /// The extension of its script files, dot included (".ps1").
        /// </summary>
        public string FileExtension { get; } = fileExtension;
        /// <summary>
        /// The name of its syntax in the script editor.
        /// </summary>
        public string SyntaxName { get; } = syntaxName;
        public Type CallOperationType { get; } = callOperationType;
        public FileResource Icon { get; } = icon;
        /// <summary>True when the language reads a summary and parameters from a script's text.</summary>
        public bool ReadsHeader => readHeader != null;

        /// <summary>The script's summary and parameters, read from its text; none when the language declares no reader.</summary>
        public ScriptHeader ReadHeader(string scriptText) => readHeader?.Invoke(scriptText ?? string.Empty) ?? new ScriptHeader(null, []);

        /// <summary>
        /// The statement that calls the script through <see cref="CallOperationType"/>: the script's name as the
        /// operation's default argument and its parameters as named arguments, as in PSCall deploy.ps1 (Target: prod).
        /// </summary>
        public ActionStatement GetActionStatement(ScriptStatementInfo info, IReadOnlyDictionary<string, RuntimeVariableName> outArguments)
        {
            ArgumentNullException.ThrowIfNull(info);
            var type = info.CallOperationType ?? this.CallOperationType ?? throw new InvalidOperationException($"{this.LanguageName} scripts cannot be called.");
            var alias = ScriptAliasAttribute.GetPreferredScriptAlias(type)?.Alias ?? type.Name;
            return new ActionStatement(
                new QualifiedName(alias, ScriptNamespaceAttribute.GetScriptNamespace(type, true)),
                info.Parameters,
                null,
                outArguments,
                [info.FileName]
            );
        }
    }

    /// <summary>
    /// How an extension offers a script language: a public, non-abstract class with a parameterless constructor
    /// deriving from this one; the extensions manager finds it in the extension's assembly.
    /// </summary>
    public abstract class ScriptLanguage
    {
        public abstract ScriptLanguageInfo LanguageInfo { get; }
    }

    /// <summary>
    /// What a script declares at its top: a one-line summary and its parameters.
    /// </summary>
    public sealed class ScriptHeader(string summary, IEnumerable<ScriptParameterInfo> parameters)
    {
        public string Summary { get; } = summary;
        public IReadOnlyList<ScriptParameterInfo> Parameters { get; } = parameters?.ToList() ?? [];
    }

    /// <summary>
    /// A script to call, with the values of its parameters.
    /// </summary>
    public sealed class ScriptStatementInfo(string fileName, IReadOnlyDictionary<string, string> parameters, Type callOperationType)
    {
        public string FileName { get; } = fileName;
        public IReadOnlyDictionary<string, string> Parameters { get; } = parameters ?? new Dictionary<string, string>();
        public Type CallOperationType { get; } = callOperationType;
    }

    /// <summary>
    /// A parameter a script declares.
    /// </summary>
    public sealed class ScriptParameterInfo(string name, string description = null, string defaultValue = null)
    {
        public string Name { get; } = name;
        public string Description { get; } = description;
        public string DefaultValue { get; } = defaultValue;
    }

    /// <summary>
    /// A script of a raft as read for running or editing: its language, the parameters it declares, and why it could
    /// not be read, if it could not.
    /// </summary>
    public sealed class ScriptInfo(string fileName, ScriptLanguageInfo language, IEnumerable<ScriptParameterInfo> parameters, Exception loadError = null, string summary = null)
    {
        public string Summary { get; } = summary;
        public string FileName { get; } = fileName;
        public ScriptLanguageInfo Language { get; } = language;
        public IReadOnlyList<ScriptParameterInfo> Parameters { get; } = parameters?.ToList() ?? [];
        public Exception LoadError { get; } = loadError;
    }
}
