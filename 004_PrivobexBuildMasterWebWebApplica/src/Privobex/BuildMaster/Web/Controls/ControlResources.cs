/*
 * Declares the client-side script bundles that web controls use. Each bundle pairs a JavaScript
 * path with the scripts and stylesheets it depends on, so a control that asks for one resource
 * also gets its prerequisites. Every property is expression-bodied, so each read builds a new
 * resource object rather than returning a shared instance.
 */
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;

namespace Privobex.BuildMaster.Web.Controls
{
    [UndisclosedAttribute]
    public static class ControlResources
    {
        public static ClientResource inedobm_filetree => new JavascriptResource(
            "/Resources/jQuery/inedobm/inedobm_filetree.js",
            [
                PrivobexLibCR.jquery,
                PrivobexLibWebCR.jqui_core,
                new StylesheetResource("/Resources/jQuery/inedobm/inedobm_filetree.css")
            ]);
        public static ClientResource inedobm_sortableex => new JavascriptResource(
            "/Resources/jQuery/inedobm/inedobm_sortableex.js",
            [
                PrivobexLibCR.jquery,
                PrivobexLibWebCR.jqui_core
            ]);
        public static ClientResource jstree => new JavascriptResource(
            "/Resources/jstree-3.3.1/jstree.min.js",
            [
                PrivobexLibWebCR.jqui,
                new StylesheetResource("/Resources/jstree-3.3.1/themes/default/style.min.css")
            ]);
        /// <summary>
        /// Depends only on jstree, which in turn brings jQuery UI and the jstree theme stylesheet
        /// along.
        /// </summary>
        public static ClientResource ArtifactFileBrowserButton => new JavascriptResource(
            "/Resources/jQuery/ArtifactFileBrowserButton.js",
            [
                jstree
            ]);
        public static ClientResource ko_select2 => new JavascriptResource(
            "/Resources/AH/ko/select2.js",
            [
                PrivobexLibWebCR.knockout,
                PrivobexLibWebCR.select2
            ]);
    }
}
