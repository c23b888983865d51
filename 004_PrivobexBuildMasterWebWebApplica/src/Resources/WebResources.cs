/*
 * Holds the stylesheets and scripts the web pages request, as static ClientResource properties
 * grouped into nested classes. Each resource is built from a path, either with this assembly or
 * from the path alone. Most scripts also receive other resources, such as shared libraries or
 * their own stylesheet, as further constructor arguments. Three lifetimes occur: the five
 * stylesheets at the top are created lazily once, RestartMan_js is created once at type
 * initialization, and every other property builds a new object on each read.
 */
using Privobex.Web.ClientResources;

namespace Privobex.BuildMaster.Web.WebApplication.Resources;

internal static class WebResources
{
    /// <summary>
    /// PublicationOnly lets racing first reads each run the factory, but only one result is stored,
    /// and every later read of the property returns that same instance.
    /// </summary>
    private static Lazy<ClientResource> buildmaster_cssLazy = new(() => new StylesheetResource(typeof(WebResources).Assembly, "/resources/stylesheets/buildmaster.css"), LazyThreadSafetyMode.PublicationOnly);
    public static ClientResource buildmaster_css => buildmaster_cssLazy.Value;

    private static Lazy<ClientResource> buildmaster_modal_cssLazy = new(() => new StylesheetResource(typeof(WebResources).Assembly, "/resources/stylesheets/buildmaster-modal.css"), LazyThreadSafetyMode.PublicationOnly);
    public static ClientResource buildmaster_modal_css => buildmaster_modal_cssLazy.Value;

    private static Lazy<ClientResource> darkmode_cssLazy = new(() => new StylesheetResource(typeof(WebResources).Assembly, "/resources/stylesheets/darkmode.css"), LazyThreadSafetyMode.PublicationOnly);
    public static ClientResource darkmode_css => darkmode_cssLazy.Value;

    private static Lazy<ClientResource> buildmaster_darkmode_cssLazy = new(() => new StylesheetResource(typeof(WebResources).Assembly, "/resources/stylesheets/darkmode.buildmaster.css"), LazyThreadSafetyMode.PublicationOnly);
    public static ClientResource buildmaster_darkmode_css => buildmaster_darkmode_cssLazy.Value;

    private static Lazy<ClientResource> buildmaster_modal_darkmode_cssLazy = new(() => new StylesheetResource(typeof(WebResources).Assembly, "/resources/stylesheets/darkmode.buildmaster-modal.css"), LazyThreadSafetyMode.PublicationOnly);
    public static ClientResource buildmaster_modal_darkmode_css => buildmaster_modal_darkmode_cssLazy.Value;


    /// <summary>
    /// Expression-bodied, so each read allocates a new JavascriptResource; code that compares
    /// resources by reference sees a different object every time.
    /// </summary>
    public static ClientResource inedobm_appnav2 => new JavascriptResource(typeof(WebResources).Assembly, "/Resources/jQuery/inedobm/inedobm_appnav2.js", PrivobexLibWebCR.select2);

    public static ClientResource diff_match_patch_js => new JavascriptResource(typeof(WebResources).Assembly, "/Resources/jQuery/diff_match_patch.js", []);
    public static ClientResource dp_util_js => new JavascriptResource(typeof(WebResources).Assembly,"/Resources/jQuery/dp.js", PrivobexLibWebCR.knockout);
    public static ClientResource stupidtable => new JavascriptResource(typeof(WebResources).Assembly, "/Resources/jQuery/stupidtable.js", PrivobexLibCR.jquery);
    /// <summary>
    /// A get-only auto-property with an initializer, so this one object is created during type
    /// initialization and reused; it is built from the path alone, without the assembly.
    /// </summary>
    public static ClientResource RestartMan_js { get; } = new JavascriptResource("/resources/scripts/restartman.js", []);

    /// <summary>
    /// The theme stylesheet is created inside the getter and passed alongside jqui, so it is
    /// rebuilt with each read of jstree.
    /// </summary>
    public static ClientResource jstree => new JavascriptResource("/Resources/jstree-3.3.1/jstree.min.js", PrivobexLibWebCR.jqui, new StylesheetResource("/Resources/jstree-3.3.1/themes/default/style.min.css"));

    public static class Uninclused
    {
        public static ClientResource jquery_cookie => new JavascriptResource(typeof(WebResources).Assembly, "/Resources/jQuery/jquery_cookie.js");
    }
    public static class fine_uploader
    {
        public static ClientResource fine_uploader_gallery_css => new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader-gallery.css");
        public static ClientResource fine_uploader_new_css => new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader-new.css");
        public static ClientResource fine_uploader_css => new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader.css");
        /// <summary>
        /// Only fine_uploader_new_css is passed along with the script; the gallery and plain
        /// stylesheets are separate properties.
        /// </summary>
        public static ClientResource fine_uploader_js => new JavascriptResource("/Resources/Scripts/fine-uploader/fine-uploader.js", fine_uploader_new_css);
        public static ClientResource require_js => new JavascriptResource("/Resources/Scripts/fine-uploader/require.js");
        public static ClientResource dnd_js => new JavascriptResource("/Resources/Scripts/fine-uploader/dnd.js");
        public static ClientResource jquery_fine_uploader_js => new JavascriptResource("/Resources/Scripts/fine-uploader/jquery.fine-uploader.js");
        public static ClientResource fine_uploader_core_js => new JavascriptResource("/Resources/Scripts/fine-uploader/fine-uploader.core.js");
    }
    public static class Monaco
    {
        /// <summary>
        /// The loader script carries the OtterScript language configuration script as its extra
        /// resource; the editor stylesheet is exposed separately as monacoCss.
        /// </summary>
        public static ClientResource monacoJs => new JavascriptResource("/Resources/Monaco/vs/loader.js", new JavascriptResource("/Resources/Monaco/Monaco.OtterScriptLanguageConfig.js"));
        public static ClientResource monacoCss => new StylesheetResource("/Resources/Monaco/vs/editor/editor.main.css");
    }
    public static class Marked
    {
        public static ClientResource marked_js => new JavascriptResource("/Resources/Scripts/marked.js", new StylesheetResource("/Resources/Scripts/marked.css"));
    }
}
