/*
 * Builds new-tab links to pages on the main website by joining a relative path to a fixed base
 * address and appending tracking query parameters. The two factories name support pages.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

public class PrivobexDotComLinks : A
{
    // docs URLs should not be forgotten and deprecated or ignored!!

    /* utm parameters:
     * source=buildmaster
     * medium=product
     * campaign=buildmaster22 (change this for major releases)
     */
    private const string utm_bits = "utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster22";

    /// <summary>
    /// Unlike the docs link class, this constructor splits off no "#" fragment, so paths passed
    /// here must not contain one.
    /// </summary>
    public PrivobexDotComLinks(string relativeDocsPath, string text, params object[] content)
        : base(content.Where(c => c is not null))
    {
        this.Href = $"https://www.vendor.example/{relativeDocsPath}?{utm_bits}";
        this.Target = "_blank";

        if (text != null)
            this.InnerText = text;
    }

    /// <summary>
    /// The content object is wrapped in a one-element array, so the default null becomes [null],
    /// which the constructor's filter removes.
    /// </summary>
    public static PrivobexDotComLinks LicenseSelfServiceKb1810(string text = "KB#1810 MyPrivobex: Self-Service Licensing and Renewal Guide", object content = null) => new("support/kb/1810", text, content);
    public static PrivobexDotComLinks HelpatPrivobex(string text = "Help at Privobex.com", object content = null) => new("support", text, content);

}
