/*
 * Displays one text in a read-only Monaco editor. WriteHtml adds an inner editor div as a child
 * and renders it. It then writes a script that, on page ready, loads Monaco through require,
 * creates a model from the text and shows it in an editor attached to that div. A window resize
 * handler sets the wrapper height and re-lays out the editor.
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
    public class MonacoFileViewer : Div
    {
        public bool DarkMode { get; set; }
        public string Text { get; set; }
        public string FileName { get; set; }

        public MonacoFileViewer(string text, string fileName)
        {
            this.Text = text;
            this.FileName = fileName;
            // Height 0 selects the computed, window-filling height; the script targets elements by
            // ID, so an ID is required.
            this.Height = 0;
            this.IsIdRequired = true;
            this.Classes.Add("monaco-viewer-wrapper");
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return WebResources.Monaco.monacoCss;
            yield return WebResources.Monaco.monacoJs;
            yield return this.GetSideBySideStyleSheetResource();
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Controls.Add(new Div { ID = this.ID + "-editor", Class = "file-viewer" });
            base.WriteHtml(writer);

            writer.Write(@"<script type=""text/javascript"">");
            writer.Write(@"$(function(){");
            // The text is escaped for a single-quoted JavaScript literal, and Monaco takes the
            // language from the file name's URI.
            writer.Write($@"
    require.config({{paths: {{ vs: '/Resources/Monaco/vs' }} }});
    require(['vs/editor/editor.main'], function () {{
        
        var textModel = monaco.editor.createModel('{HttpUtility.JavaScriptStringEncode(this.Text ?? string.Empty)}', undefined, monaco.Uri.file('{HttpUtility.JavaScriptStringEncode(this.FileName)}'));

        var editor = monaco.editor.create(document.getElementById('{this.ID}-editor'), {{ automaticLayout: true, theme: '{(DarkMode ? "vs-dark" : "vs")}', readOnly: true }});
        editor.setModel(textModel);

        window.onresize = function () {{");
            // A positive Height fixes the pixel height. Otherwise the wrapper fills the window
            // minus the heights of the page's header bars and a small margin.
            if ((this.Height?.Value ?? 0) > 0)
                writer.Write($"$('#{ID}').height({Height?.Value ?? 0})");
            else
                writer.Write($"$('#{ID}').height($(window).outerHeight()  - $('.flex-action-button-container').outerHeight() - $('.script-header').outerHeight() - $('#notification-bar-wrapper').height() - ($('#cb{this.ID}-inline').height() - 5) - $('#navigation-bar').height() - $('#banner-wrapper').height() - 11);");
            // The resize is triggered once right away so the editor is sized as soon as it loads.
            writer.Write(@"
            editor.layout();
        };
        $(window).resize();
    });");
            writer.Write(@"});");
            writer.Write("</script>");
        }
    }
}
