/*
 * Renders a modal script editor and serves the AJAX calls its client script makes. On render, it
 * resolves the script, redirects to the resolved id if that differs, and gathers variable names
 * and variable-function descriptors. It passes these, together with operation metadata, the
 * endpoint URLs and the current errors, to the Knockout entry point "EditScriptPage2.Init". The
 * client then calls GetSuggestionsAsync for completion values, SaveAsync to store the working copy
 * and optionally commit it, and LoadScriptAsync to read the working copy back. The working copy
 * and the original text live in EditScriptTemporaryFileHelper, keyed by the script id's string
 * form. OperationInfo and VariableInfo are the serialized shapes that describe operations and
 * variables to the editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts
{
	[ModalPage]
    [CanonicalUrl("/scripts/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
    internal sealed class EditScriptPage2 : EditScriptPageBase, ISecuredByApplicationShim
    {
        /// <summary>
        /// Builds this page's URL from the ScriptId and ReadOnly arguments.
        /// CreateChildControlsAsync also uses it to redirect to a resolved id.
        /// </summary>
        public static string BuildUrl(RaftItemId scriptId, bool? readOnly = null)
        {
            return HttpArgumentProvider.BuildUrl<EditScriptPage2>(Arg("ScriptId", scriptId), Arg("ReadOnly", readOnly));
        }
        protected override async Task CreateChildControlsAsync()
        {
            // A missing item is reported as 404, so nothing below runs for an unknown id.
            var raftItem = await RaftItems.GetItemAsync(this.ScriptId, null);
            if (!raftItem.Exists)
                throw new HttpException(404, "Invalid script ID.");

            // The lookup can return an item whose id differs from the requested one. Redirecting
            // makes the page, and the URLs it embeds for save, load, rename and commit, use the
            // resolved id. The return stops rendering after the redirect.
            if (raftItem.RaftItemId != this.ScriptId)
            {
                Context.Response.Redirect(BuildUrl(raftItem.RaftItemId, this.ReadOnly));
                return;
            }
            
            // Users who cannot manage scripts get a title without "Edit", matching the readOnly
            // flag sent to the client.
            this.Title = this.CanManage
                ? $"Edit {this.ScriptId.ItemName} {this.ScriptTypeName.Value} Script"
                : $"{this.ScriptId.ItemName} {this.ScriptTypeName.Value} Script";

            // System variable names are deduplicated case-insensitively. Each becomes a
            // VariableInfo through the name-only constructor, so it is typed "$" with no
            // arguments.
            var variables = from v in DB.Variables_GetVariables().Select(v => v.Variable_Name).Distinct(StringComparer.OrdinalIgnoreCase)
                            select new VariableInfo(v);

            // Application-scoped variables are added only for non-global scripts. Concat can
            // repeat a name already in the system set; the later Union removes such repeats
            // because VariableInfo compares names case-insensitively.
            if (this.ScriptId.ApplicationId.IsNotGlobal)
            {
                variables = variables.Concat(from v in DB.Variables_GetVariablesForScope(fromApplicationId: this.ScriptId.ApplicationId).Select(v => v.Variable_Name).Distinct(StringComparer.OrdinalIgnoreCase)
                                             select new VariableInfo(v));
            }

            // Only variable functions with a preferred script alias are offered, and the alias
            // becomes the name shown in the editor. Functions without an alias are dropped.
            var variableFunctions = from f in ExtensionsManager.GetComponentsByBaseClass<VariableFunction>()
                                    let a = ScriptAliasAttribute.GetPreferredScriptAlias(f.ComponentType)
                                    where a != null
                                    select new VariableInfo(f, a.Alias);

            // The editor mode is mapped from server-side names to client editor names, and any
            // unlisted mode passes through unchanged. hasUncommittedChanges compares the working
            // copy with the original. Each error is formatted as "[Level] Line N: message", with
            // -1 when there is no line number, the same format SaveAsync returns.
            this.MainContent.Add(
                new Element("form", 
                    new KnockoutContainer(this)
                    {
                        EntryPoint = "EditScriptPage2.Init",
                        Classes = { "flex-popup-editor" },
                        InputArguments = new
                        {
                            id = this.ScriptId.ToString(),
                            name = this.ScriptId.ItemName,
                            editorMode = this.CodeEditorMode.Value switch
                            {
                                "sh" => "shell",
                                "batchfile" => "bat",
                                "python" => "python",
                                "golang" => "go",
                                "perl6" => "perl",
                                "sqlserver" => "sql",
                                _ => this.CodeEditorMode.Value,
                            },
                            readOnly = !this.CanManage,
                            darkMode = UserConfig.DarkMode,
                            operations = ExtensionsManager.GetComponentsByBaseClass<Operation>().Select(o => new OperationInfo(o)),
                            variables = variables.Union(variableFunctions),
                            suggestionUrl = Ajax.GetUrl(GetSuggestionsAsync),
                            saveUrl = Ajax.GetUrl(SaveAsync),
                            loadUrl = Ajax.GetUrl(LoadScriptAsync),
                            renameUrl = RenameScriptPage.BuildUrl(this.ScriptId),
                            commitUrl = CommitScriptPage.BuildUrl(this.ScriptId),
                            visualPlanEditorUrl = VisualPlanEditor2Page.BuildUrl(this.ScriptId),
                            hasVisualPlanEditor = this.CanManage && this.ScriptTypeName.Value == "OtterScript",
                            hasUncommittedChanges = EditScriptTemporaryFileHelper.GetScript(this.ScriptId.ToString()) != EditScriptTemporaryFileHelper.GetOriginalScript(this.ScriptId.ToString()),
                            errorMessages = this.Errors.Value.Select(e => $"[{e.Level}] Line {e.LineNumber ?? -1}: {e.Message}").ToArray(),
                            errorDetails = this.Errors.Value
                        }
                    }
                )
            );
        }

        /// <summary>
        /// Stub configuration passed to suggestion providers. Every property lookup returns a new
        /// empty value, so providers compute suggestions without any configured property values,
        /// and EditorContext returns the stub itself.
        /// </summary>
        private sealed class SuggestionConfig : IComponentConfiguration
        {
            public ComponentConfigurationValue this[string propertyName] => new();
            public object EditorContext => this;
        }

        [AjaxMethod]
        [WriteExceptionsAsText]
        private static async Task GetSuggestionsAsync(AhHttpContext context)
        {
            var type = PrivobexExtensionsManager.GetPossiblyExtensibleType(context.Request.QueryString["type"]!);
            if (type == null || !typeof(ISuggestionProvider).IsAssignableFrom(type))
                throw new HttpException(400, "Invalid suggestion provider type.");

            // Activator.CreateInstance needs a parameterless constructor; a provider without one
            // throws here, and WriteExceptionsAsText determines how that reaches the client.
            var suggestionProvider = (ISuggestionProvider)Activator.CreateInstance(type)!;

            var values = await suggestionProvider.GetSuggestionsAsync(new SuggestionConfig(), context.CancellationToken).ToListAsync();

            context.Response.ContentType = "application/json";
            // Disposing the JsonTextWriter when the method ends flushes the array. With
            // Newtonsoft's default settings this also closes the underlying StreamWriter.
            using var writer = new JsonTextWriter(new StreamWriter(context.Response.OutputStream, PrivobexLib.UTF8Encoding));
            await writer.WriteStartArrayAsync();
            foreach (var suggestion in values)
                await writer.WriteValueAsync(suggestion);
            await writer.WriteEndArrayAsync();
        }

        [AjaxMethod]
        [WriteExceptionsAsText]
        [ForceManualTaskValidation]
        private static async Task SaveAsync(AhHttpContext context)
        {
            var scriptId = context.Request.QueryString["scriptId"]!;
            var itemId = RaftItemId.Parse(scriptId);

            // Saving checks Scripts_ManageScripts against the application in the script id, while loading
            // checks Scripts_ManageScripts. ForceManualTaskValidation leaves this check to the method body.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Scripts_ManageScripts, applicationId: itemId.ApplicationId);

            // A missing or unparsable "commit" or "force" value counts as false.
            var commit = bool.TryParse(context.Request.QueryString["commit"], out var doCommit) && doCommit;
            var force = bool.TryParse(context.Request.QueryString["force"], out var doForce) && doForce;

            using var reader = new StreamReader(context.Request.InputStream);
            var script = await reader.ReadToEndAsync();

            // The working copy is saved before compiling, so text that fails to compile is still
            // kept for LoadScriptAsync.
            EditScriptTemporaryFileHelper.SaveWorkingScript(scriptId, script);

            context.Response.ContentType = "application/json";
            using var writer = new StreamWriter(context.Response.OutputStream, PrivobexLib.UTF8Encoding);

            // This is computed before any commit. A commit that writes changed text therefore
            // still reports HasUncommitedChanges as true in this response.
            var hasUncommitedChanges = script != EditScriptTemporaryFileHelper.GetOriginalScript(scriptId);

            // Only OtterScript-based item types are compiled. A Template is compiled only when its
            // script info reports the OtterScript language; when that info or its language is
            // null, the template falls through to the branch without validation.
            if (itemId.ItemType == RaftItemType.OtterScript
                || itemId.ItemType == RaftItemType.ServerDeployCreationBehavior 
                || itemId.ItemType == RaftItemType.ServerDeployCreationScript 
                || itemId.ItemType == RaftItemType.ServerIssueResolutionBehavior
                || (itemId.ItemType == RaftItemType.Template && Scripting.GetScriptInfo(itemId)?.Language?.LanguageName == "OtterScript"))
            {
                EditScriptTemporaryFileHelper.EditScriptErrorInfo[] errors;
                // If the compiler itself throws, the exception becomes one Error entry with no
                // line number, which appears as "Line -1" in the messages.
                try
                {
                    errors = Compiler.CompileText(script).Errors.Select(e => (EditScriptTemporaryFileHelper.EditScriptErrorInfo)e).ToArray();
                }
                catch (Exception ex)
                {
                    errors = [
                        new EditScriptTemporaryFileHelper.EditScriptErrorInfo
                        {
                            Level = ScriptErrorLevel.Error,
                            Message = ex.Message
                        }
                    ];
                }

                // For example, commit=true, force=false with two compile errors writes nothing and
                // keeps the working copy, while force=true writes despite the errors.
                if (commit && (force || errors.Length == 0))
                {
                    // The item is written before the working copy is deleted, so a failed write
                    // leaves the working copy in place.
                    RaftItems.WriteItem(itemId, script);
                    EditScriptTemporaryFileHelper.DeleteWorkingScript(scriptId);
                }

                PrivobexLib.Util.JavaScript.WriteJson(writer, new
                {
                    HasUncommitedChanges = hasUncommitedChanges,
                    ErrorMessages = errors.Select(e => $"[{e.Level}] Line {e.LineNumber ?? -1}: {e.Message}").ToArray(),
                    ErrorDetails = errors
                });
            }
            else
            {
                // Non-OtterScript scripts are committed without any validation and always report
                // empty error lists.
                if (commit)
                {
                    RaftItems.WriteItem(itemId, script);
                    EditScriptTemporaryFileHelper.DeleteWorkingScript(scriptId);
                }

                PrivobexLib.Util.JavaScript.WriteJson(writer, new
                {
                    HasUncommitedChanges = hasUncommitedChanges,
                    ErrorMessages = Array.Empty<string>(),
                    ErrorDetails = Array.Empty<EditScriptTemporaryFileHelper.EditScriptErrorInfo>()
                });
            }
        }

        [AjaxMethod]
        [WriteExceptionsAsText]
        [ForceManualTaskValidation]
        private static async Task LoadScriptAsync(AhHttpContext context)
        {
            var scriptId = context.Request.QueryString["scriptId"]!;
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Scripts_ManageScripts, applicationId: RaftItemId.Parse(scriptId).ApplicationId);

            context.Response.ContentType = "application/text";
            using var writer = new StreamWriter(context.Response.OutputStream, PrivobexLib.UTF8Encoding);
            await writer.WriteAsync(EditScriptTemporaryFileHelper.GetScript(scriptId));
        }

        protected override void AddSideBySideResources()
        {
            // The page's own stylesheet and script are always included. The dark-mode stylesheet
            // is added after them, and only when dark mode is enabled.
            this.IncludeClientResource(new StylesheetResource("~/Pages/Scripts/editscriptpage2.cs.css"));
            this.IncludeClientResource(new JavascriptResource("~/Pages/Scripts/editscriptpage2.cs.js"));
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(new StylesheetResource("~/Pages/Scripts/editscriptpage2.cs.darkmode.css"));
            }
        }

        /// <summary>
        /// Describes one operation component to the editor for completion and snippet insertion.
        /// Every value is read from the component type's reflection metadata each time its property
        /// is accessed.
        /// </summary>
        private sealed class OperationInfo(ExtensionComponent c)
        {
            public string Name => ScriptAliasAttribute.GetPreferredScriptAlias(c.ComponentType)?.Alias;
            /// <summary>
            /// A namespace attribute on the type wins; otherwise the attribute on the type's
            /// assembly is used, and without either the value is null.
            /// </summary>
            public string Namespace => c.ComponentType.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace
                                        ?? c.ComponentType.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace;
            public string Description => c.Description;
            public string DisplayName => c.Name;
            /// <summary>
            /// Uses the same type-then-assembly lookup as Namespace. An operation with no namespace
            /// attribute is treated as not preferring unqualified names.
            /// </summary>
            public bool PreferUnqualified => (c.ComponentType.GetCustomAttribute<ScriptNamespaceAttribute>() ?? c.ComponentType.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>())?.PreferUnqualified ?? false;
            /// <summary>
            /// Yields only properties with a preferred script alias that is not marked obsolete.
            /// </summary>
            public IEnumerable<NamedParamInfo> NamedParams
            {
                get
                {
                    foreach (var p in this.GetScriptAliasProperties())
                    {
                        var alias = ScriptAliasAttribute.GetPreferredScriptAlias(p);
                        if (alias != null && !alias.Obsolete)
                            yield return new NamedParamInfo(p, alias);
                    }
                }
            }
            /// <summary>
            /// Builds an insertable call with numbered tab stops for the required parameters. For
            /// example, namespace "X" (qualified), name "Op" and required parameters A, with
            /// placeholder "path", and B, without one, give "X::Op", newline, "(", then "\tA:
            /// ${1:path}," and "\tB: ${2:B}", then ")" and ";". With no required parameters the
            /// result is just "X::Op;".
            /// </summary>
            public string Snippet
            {
                get
                {
                    int n = 1;
                    var sb = new StringBuilder();
                    var nsAttr = c.ComponentType.GetCustomAttribute<ScriptNamespaceAttribute>()
                                 ?? c.ComponentType.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>();
                    if (nsAttr != null && !nsAttr.PreferUnqualified)
                    {
                        sb.Append(nsAttr.Namespace);
                        sb.Append("::");
                    }
                    sb.Append(this.Name);
                    var requiredParams = this.NamedParams.Where(p => p.Required).ToList();
                    if (requiredParams.Count > 0)
                    {
                        sb.AppendLine();
                        sb.AppendLine("(");
                        bool first = true;
                        foreach (var param in requiredParams)
                        {
                            if (!first)
                                sb.AppendLine(",");
                            else
                                first = false;
                            sb.Append('\t');
                            sb.Append(param.Name);
                            sb.Append(": ${");
                            sb.Append(n++);
                            sb.Append(':');
                            sb.Append(param.Placeholder ?? param.Name);
                            sb.Append('}');
                        }
                        sb.AppendLine();
                        sb.Append(')');
                    }
                    sb.Append(';');
                    return sb.ToString();
                }
            }
            /// <summary>
            /// Wraps one aliased property. Apart from Name, each value re-reads the property's
            /// attributes on every access.
            /// </summary>
            public sealed class NamedParamInfo
            {
                private readonly PropertyInfo p;
                public NamedParamInfo(PropertyInfo p, ScriptAliasAttribute a)
                {
                    this.p = p;
                    this.Name = a.Alias;
                }
                public string Name { get; }
                public string DisplayName => this.p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
                public string Description => this.p.GetCustomAttribute<DescriptionAttribute>()?.Description;
                public string Placeholder => this.p.GetCustomAttribute<PlaceholderTextAttribute>()?.Text;
                public bool Required => this.p.IsDefined(typeof(RequiredAttribute));
                /// <summary>
                /// Returns either the assembly-qualified name of the declared suggestion provider
                /// type (a string) or a fixed string array. The array is "true"/"false" for bool or
                /// nullable bool, or the enum's names for an enum. Any other type gives null.
                /// </summary>
                public object Suggestions
                {
                    get
                    {
                        var type = this.p.GetCustomAttribute<SuggestableValueAttribute>()?.SuggestionProvider?.AssemblyQualifiedName;
                        if (type != null)
                            return type;
                        var propType = Nullable.GetUnderlyingType(this.p.PropertyType) ?? this.p.PropertyType;
                        if (propType == typeof(bool))
                            return (string[])["true", "false"];
                        if (propType.IsEnum)
                            return propType.GetEnumNames();
                        return null;
                    }
                }
            }
            /// <summary>
            /// When the component implements ITemplateContainer&lt;T&gt;, the parameters are read
            /// from T rather than from the component; the first matching interface is used.
            /// </summary>
            private IEnumerable<PropertyInfo> GetScriptAliasProperties()
            {
                var plan = c.ComponentType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ITemplateContainer<>))
                    is Type t ? t.GetGenericArguments()[0] : c.ComponentType;

                return plan.GetProperties().Where(p => Attribute.IsDefined(p, typeof(ScriptAliasAttribute)));
            }
        }
        /// <summary>
        /// Describes a variable or variable function for completion. Equality and hashing use only
        /// the name, ignoring case, which is what lets Union in CreateChildControlsAsync drop
        /// duplicates.
        /// </summary>
        private sealed class VariableInfo
        {
            public VariableInfo(ExtensionComponent c, string name)
            {
                this.Name = name;
                this.Description = c.Description;
                // Scalar functions are typed "$" and vector functions "@"; a function derived from
                // neither keeps a null Type.
                if (c.ComponentType.IsSubclassOf(typeof(ScalarVariableFunction)))
                {
                    this.Type = "$";
                }
                else if (c.ComponentType.IsSubclassOf(typeof(VectorVariableFunction)))
                {
                    this.Type = "@";
                }

                // The variadic parameter's name comes from the display name, then the script
                // alias, then the property name. It is marked optional and variadic. If the named
                // property does not exist, no variadic argument is added.
                ArgInfo variadicProp = null;
                var variadicPropertyName = c.ComponentType.GetCustomAttribute<VariadicVariableFunctionAttribute>()?.VariadicPropertyName;
                if (variadicPropertyName != null)
                {
                    var vi = c.ComponentType.GetProperty(variadicPropertyName);
                    if (vi != null)
                    {
                        variadicProp = new ArgInfo(
                            vi.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName
                                ?? ScriptAliasAttribute.GetPreferredScriptAlias(vi)?.Alias 
                                ?? vi.Name,
                            vi.GetCustomAttribute<DescriptionAttribute>()?.Description,
                            true, true);
                    }
                }

                // Parameters are ordered by their declared Index and named with the same fallback
                // chain as the variadic one. The query is deferred, so the reflection runs again
                // each time Arguments is enumerated.
                this.Arguments = c.ComponentType.GetProperties()
                    .Select(p => new { p, info = p.GetCustomAttribute<VariableFunctionParameterAttribute>() })
                    .Where(a => a.info != null)
                    .Select(a => new { a.p, a.info, n = a.p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? ScriptAliasAttribute.GetPreferredScriptAlias(a.p)?.Alias ?? a.p.Name})
                    .OrderBy(a => a.info.Index)
                    .Select(a => new ArgInfo(a.n, a.p.GetCustomAttribute<DescriptionAttribute>()?.Description, a.info.Optional, false));

                // The variadic argument is appended after all indexed parameters, so it is always
                // last.
                if (variadicProp != null)
                {
                    this.Arguments = this.Arguments.Concat([variadicProp]);
                }
            }
            /// <summary>
            /// Used for plain variable names. Arguments stays null here.
            /// </summary>
            public VariableInfo(string name)
            {
                this.Name = name;
                this.Description = "system variable";
                this.Type = "$";
            }

            public string Name { get; }
            public string Description { get; }
            public string Type { get; }
            public IEnumerable<ArgInfo> Arguments { get; }

            public override bool Equals(object obj) => (obj as VariableInfo) is var v && v != null && string.Equals(this.Name, v.Name, StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// A null name hashes like an empty string. This keeps hashing consistent with Equals,
            /// under which two null names are equal.
            /// </summary>
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);
            /// <summary>
            /// Serialized argument descriptor. Variadic is set only for the argument appended from
            /// the variadic attribute.
            /// </summary>
            public sealed class ArgInfo
            {
                public ArgInfo(string name, string description, bool optional, bool variadic)
                {
                    this.Name = name;
                    this.Description = description;
                    this.Optional = optional;
                    this.Variadic = variadic;
                }
                public string Name { get; }
                public string Description { get; }
                public bool Optional { get; }
                public bool Variadic { get; }
            }
        }
    }
}
