/*
 * Shows two texts in a read-only Monaco diff editor, side by side or inline. WriteHtml adds a
 * checkbox and an inner editor div as children and renders them. It then writes a script that runs
 * on page ready: the script loads Monaco through require, disposes every existing Monaco model,
 * creates models for both texts and attaches the diff editor to the inner div. The checkbox
 * switches inline mode, and a window resize handler sets the wrapper height and re-lays out the
 * editor.
 */
using System.Collections.Generic;
using System.Web;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public class MonacoDiffEditor : Div
    {
        public bool DarkMode { get; set; }
        public bool SideBySide { get; set; } = true;
        public string OriginalText { get; set; }
        public string ModifiedText { get; set; }
        public string FileName { get; set; }

        public MonacoDiffEditor(string originalText, string modifiedText)
        {
            this.OriginalText = originalText;
            this.ModifiedText = modifiedText;
            // A height of 0 selects the computed, window-filling height in the resize handler.
            this.Height = 0;
            // The script finds the checkbox and the editor div by IDs built from this ID, so an ID
            // is required.
            this.IsIdRequired = true;
            this.Classes.Add("monaco-diff-wrapper");
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return WebResources.Monaco.monacoCss;
            yield return WebResources.Monaco.monacoJs;
            yield return this.GetSideBySideStyleSheetResource();
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The checkbox is checked when the view is not side by side, and its change handler
            // sets renderSideBySide to the opposite of its state.
            Controls.Add(
                new AhCheckboxInput("Show diff inline")
                {
                    Checked = !this.SideBySide,
                    ID = "cb" + this.ID + "-inline"
                }
            );
            this.Controls.Add(new Div { ID = this.ID + "-editor", Class = "diff-editor" });
            base.WriteHtml(writer);

            writer.Write(@"<script type=""text/javascript"">");
            writer.Write(@"$(function(){");
            // Texts are escaped for single-quoted JavaScript literals. Monaco takes the language
            // from the file URI. The "Working_" prefix gives the modified model a URI different
            // from the original model's, and disposing all models first avoids clashing with
            // models from an earlier render.
            writer.Write($@"
    require.config({{paths: {{ vs: '/Resources/Monaco/vs' }} }});
    require(['vs/editor/editor.main'], function () {{
        monaco.editor.getModels().forEach(model => model.dispose());
        var originalModel = monaco.editor.createModel('{HttpUtility.JavaScriptStringEncode(this.OriginalText ?? string.Empty)}', undefined, monaco.Uri.file('{HttpUtility.JavaScriptStringEncode(this.FileName)}'));
        var modifiedModel = monaco.editor.createModel('{HttpUtility.JavaScriptStringEncode(this.ModifiedText ?? string.Empty)}', undefined, monaco.Uri.file('{HttpUtility.JavaScriptStringEncode("Working_" + this.FileName)}'));

        var diffEditor = monaco.editor.createDiffEditor(document.getElementById('{this.ID}-editor'), {{ automaticLayout: true, theme: '{(DarkMode ? "vs-dark" : "vs")}',renderSideBySide: {this.SideBySide.ToString().ToLower()}, readOnly: true }});
        diffEditor.setModel({{original: originalModel, modified: modifiedModel}});

        $('#cb{this.ID}-inline').change(function(){{
            diffEditor.updateOptions({{renderSideBySide: !$(this).is(':checked')}});
        }});

        window.onresize = function () {{");
            // A positive Height fixes the pixel height. Otherwise the height is the window height
            // minus the heights of the surrounding page bars, the checkbox and 11 pixels.
            if ((this.Height?.Value ?? 0) > 0)
                writer.Write($"$('#{ID}').height({Height?.Value ?? 0})");
            else
                writer.Write($"$('#{ID}').height($(window).outerHeight()  - $('.flex-action-button-container').outerHeight() - $('.script-header').outerHeight() - $('#notification-bar-wrapper').height() - ($('#cb{this.ID}-inline').height() - 5) - $('#navigation-bar').height() - $('#banner-wrapper').height() - 11);");
            // Triggering resize once right away sizes the editor when it first loads.
            writer.Write(@"
            diffEditor.layout();
        };
        $(window).resize();
    });");
            writer.Write(@"});");
            writer.Write("</script>");
        }
    }
}
