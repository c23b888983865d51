/*
 * Renders a reference to a script as a link. When no link can be made, it shows a badge instead.
 * The private constructor resolves the raft item id from the given load results or the name, loads
 * the item if no results were passed, and picks the link kind. Items with a template type get a
 * modal link to the template editor; all others get a pop-up link to the script editor. A hidden
 * plain-text copy of the label lets Enabled swap the link for text. CreateScriptLabel builds the
 * label and its icon.
 */
using System;
using System.Security;
using Privobex.Agents;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class OtterScriptHyperlink : SimplePageControl
    {
        private readonly Element link;
        private readonly Element name;

        private OtterScriptHyperlink(RaftItemLoadResults loadResults, string scriptName, ApplicationId? appContext)
        {
            // Loads an item by id through a new RaftItemSource, which is disposed once the item
            // has been loaded.
            RaftItemLoadResults getItemNoFetch(RaftItemId raftItemId)
            {
                using var source = new RaftItemSource();
                return source.GetItem(raftItemId);
            }

            // A name starting with '$' is a variable, so it is shown as a badge. The link stays
            // null, so Enabled reads true and its setter does nothing.
            if (scriptName?.StartsWith("$") == true)
            {
                this.Controls.Add(new InfoBlock(scriptName) { BlockType = InfoBlockType.XVal }.WithAttribute("title", "name will be resolved at runtime"));
                return;
            }

            // The context falls back to the loaded item's application, then to global.
            appContext ??= loadResults?.ApplicationId ?? ApplicationId.Global;

            var bareExtIndex = scriptName?.LastIndexOf('.') ?? -1;
            RaftItemId id;
            // Without a known item id, a name whose extension matches a known script language
            // becomes a Script item. Every other name becomes an OtterScript item. Names that fail
            // to parse go to the default raft.
            if (loadResults?.RaftItemId == null && bareExtIndex >= 0 && Scripting.GetLanguageInfo(scriptName.Substring(bareExtIndex)) != null)
            {
                id = RaftItemId.TryParse(RaftItemType.Script, appContext.Value, scriptName) ?? new RaftItemId(RaftId.DefaultRaftId, appContext.Value, RaftItemType.Script, scriptName);
            }
            else
            {
                id = loadResults?.RaftItemId ?? RaftItemId.TryParse(RaftItemType.OtterScript, appContext.Value, scriptName) ?? new RaftItemId(RaftId.DefaultRaftId, appContext.Value, RaftItemType.OtterScript, scriptName);
            }

            string scriptNameDisplay = id?.ToAppRelativeId(appContext) ?? scriptName;

            if (id == null)
            {
                this.Controls.Add(new InfoBlock(scriptNameDisplay ?? "UNKNOWN") { BlockType = InfoBlockType.XError }.WithAttribute("title", "invalid name"));
                return;
            }

            // Only when no load results were passed is the item fetched by the resolved id.
            if (loadResults == null)
            {
                loadResults = getItemNoFetch(id);
            }

            // A missing item shows an error badge whose tooltip is the load error, or "not found"
            // if there is none.
            if (loadResults?.Exists != true)
            {
                this.Controls.Add(new InfoBlock(loadResults?.Name ?? "UNKNOWN") { BlockType = InfoBlockType.XError }.WithAttribute("title", loadResults?.Error ?? "not found"));
                return;
            }

            // A template type decides between a modal link to the template editor and a pop-up
            // link to the script editor.
            if (!string.IsNullOrWhiteSpace(loadResults?.ScriptTemplateType.Value))
            {
                this.link = new A(CreateScriptLabel(loadResults, "basic-editor-icon " + loadResults?.ScriptTemplateType.Value))
                {
                    Href = EditScriptTemplatePage.BuildUrl(loadResults.ApplicationId, loadResults.RaftItemId)
                }.ToModalLink(true);
            }
            else
            {
                this.link = new A(CreateScriptLabel(loadResults))
                {
                    Href = ScriptEditorHandler.BuildUrl(id, null)
                }.ToPopUpLink();
            }
            // The span stays hidden until Enabled is set to false.
            this.name = new Span(CreateScriptLabel(loadResults)) { Visible = false };

            AhControls.Add(this.Controls, this.link, this.name);
        }

        public OtterScriptHyperlink(string scriptName, ApplicationId? applicationContext) : this(null, scriptName, applicationContext) { }
        public OtterScriptHyperlink(RaftItemLoadResults item, ApplicationId? applicationContext = null) : this(item, null, null) { }

        public bool Enabled
        {
            get => this.link?.Visible ?? true;
            set
            {
                if (this.link == null)
                    return;

                this.link.Visible = value;
                this.name.Visible = !value;
            }
        }

        internal static object CreateScriptLabel(RaftItemLoadResults script, string iconClass = null)
        {
            // A non-default raft prefixes the name, so item "deploy" in raft "ext" shows as
            // "ext::deploy".
            var raftId = script.RaftItemId.RaftId.IsDefault ? "" : script.RaftItemId.RaftId.Name + "::";
            string fullScriptName = raftId + script.ItemName;

            // An explicit icon class takes precedence over the type-based icons below.
            if (!string.IsNullOrWhiteSpace(iconClass))
            {
                return new Span(
                    new Span { Class = iconClass }, fullScriptName
                );
            }

            if (script.RaftItemId.ItemType == RaftItemType.BinaryFile)
            {
                return new Span(
                    new Span { Class = "script-icon", }.AddClass("file"), fullScriptName
                );
            }
            else if (script.RaftItemId.ItemType == RaftItemType.Project)
            {
                return new Span(
                    new Span { Class = "script-icon", }.AddClass("file"), fullScriptName
                );
            }
            else if (script.RaftItemId.ItemType == RaftItemType.VerificationScript)
            {
                return new Span(
                    new Span { Class = "script-icon", }.AddClass("otterscript"), fullScriptName
                );
            }
            else if (script.RaftItemId.ItemType == RaftItemType.Deployment)
            {
                return new Span(
                    new Span { Class = "script-icon", }.AddClass("otterscript"), fullScriptName
                );
            }
            else if (script.RaftItemId.ItemType == RaftItemType.Test)
            {
                return new Span(
                    new Span { Class = "script-icon", }.AddClass("otterscript"), fullScriptName
                );
            }
            else if (script.RaftItemId.ItemType == RaftItemType.ContainerBuild)
            {
                // Only container builds named Dockerfile, or ending in it in any case, get the
                // dockerfile icon. Other container builds fall through to the language check.
                if ((script.RaftItemId.ItemName == "Dockerfile") || (script.RaftItemId.ItemName.EndsWith("Dockerfile", StringComparison.OrdinalIgnoreCase)))
                {
                    return new Span(
                        new Span { Class = "script-icon", }.AddClass("dockerfile"), fullScriptName
                    );
                }
            }

            // The icon comes from the script language's file extension; with no language icon, the
            // label is the plain name.
            if (script.ScriptLanguage.Value?.Icon != null)
            {
                return new Span(
                    new Span { Class = "script-icon", }.WithStyle("background-image: url('" + ScriptIconHandler.BuildUrl(script.ScriptLanguage.Value?.FileExtension) + "')"), fullScriptName
                );
            }

            return new Span(fullScriptName);
        }
    }
}
