using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.Credentials;

namespace Privobex.Extensibility.Operations
{
    /// <summary>
    /// An action that OtterScript runs by name (an extension's class with a <see cref="ScriptAliasAttribute"/>);
    /// what it logs is raised through <see cref="MessageLogged"/>.
    /// </summary>
    public abstract class Operation : ILogSink
    {
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public void Log(IMessage message)
            => this.MessageLogged?.Invoke(this, message as LogMessageEventArgs ?? new LogMessageEventArgs(message.Level, message.Message, message.Category, message.Details, message.Exception));

        /// <summary>
        /// The name of the log scope a run of the operation writes to: its display name, else the action's name as written.
        /// </summary>
        public static string GetLogScopeName(Type operationType, ActionStatement statement)
            => operationType?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? statement.ActionName.ToString();

        /// <summary>
        /// Describes an action statement of the operation: its display name (or preferred alias), with the values
        /// given to its properties beside it.
        /// </summary>
        public static ExtendedRichDescription GetDescription(Type operationType, ActionStatement statement, ICredentialResolutionContext context)
        {
            ArgumentNullException.ThrowIfNull(operationType);
            ArgumentNullException.ThrowIfNull(statement);

            var name = operationType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName
                ?? ScriptAliasAttribute.GetPreferredScriptAlias(operationType)?.Alias
                ?? statement.ActionName.Name;

            var positional = statement.PositionalArguments?.FirstOrDefault();
            var shortDescription = positional == null ? new RichDescription(name) : new RichDescription(name, " ", new Hilite(positional));
            var arguments = statement.Arguments?.Where(a => a.Value != null).ToList();
            var longDescription = arguments == null || arguments.Count == 0
                ? null
                : new RichDescription(string.Join(", ", arguments.Select(a => a.Key + ": " + a.Value)));

            return new ExtendedRichDescription(shortDescription, longDescription);
        }
    }

    /// <summary>
    /// The property must be given a value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class RequiredAttribute : Attribute
    {
    }

    /// <summary>
    /// What an empty value of the property means, shown where it is edited ("Use ...", "e.g. ...").
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class PlaceholderTextAttribute(string text) : Attribute
    {
        public string Text { get; } = text;
    }
}
