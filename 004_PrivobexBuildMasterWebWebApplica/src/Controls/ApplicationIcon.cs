/*
 * Renders an application's icon inside a span, chosen from the configured IconUrl. A value that is
 * exactly one text element, such as a single emoji, is shown as text; any other non-blank value is
 * used as an image source; otherwise an inline SVG badge shows letters taken from the application
 * name. The size enum's name becomes a CSS class next to "application-image".
 */
using System.Globalization;
using System.Web;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class ApplicationIcon : Span
{
    public ApplicationIcon(ApplicationId applicationId, ApplicationIconSize size = ApplicationIconSize.Icon64)
        : this(ApplicationCache.GetApplication(applicationId), size)
    {
    }
    public ApplicationIcon(Applications_Extended app, ApplicationIconSize size = ApplicationIconSize.Icon64)
    {
        var iconUrl = app?.ApplicationConfiguration?.IconUrl;
        // Length > 1 with one text element picks out multi-char graphemes: a surrogate-pair emoji
        // has Length 2 but one text element and is shown as text, whereas a single ASCII character
        // fails Length > 1 and falls through to the image branch.
        if (!string.IsNullOrEmpty(iconUrl) && iconUrl.Length > 1 && new StringInfo(iconUrl).LengthInTextElements == 1)
        {
            this.Controls.Add(new Span(iconUrl));
        }
        else if (!string.IsNullOrWhiteSpace(iconUrl))
        {
            // A whitespace-only IconUrl skips this branch and gets the default badge.
            this.Controls.Add(new Img(iconUrl, app?.Application_Name));
        }
        else
        {
            this.Controls.Add(new DefaultIcon(app?.Application_Name));
        }

        this.Classes.Add("application-image");
        // For example ApplicationIconSize.Icon16 adds the class "Icon16".
        this.Classes.Add(size.ToString());
    }

    /// <summary>
    /// Writes the fallback badge as raw SVG markup, with the initials placed in its centred text
    /// element.
    /// </summary>
    private sealed class DefaultIcon : ISimpleControl
    {
        private readonly string name;

        public DefaultIcon(string applicationName)
        {
            this.name = applicationName;
        }

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.Write("""
<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 36 36">
<style>
	.st0{fill:#282B3A;}
	.st1{fill:#F3F3F3;}
</style>
<g>
	<path class="st0" d="M33,7.9L19.5,0.4c-0.9-0.5-2-0.5-2.9,0L3,7.9c-0.9,0.5-1.5,1.5-1.5,2.6v14.9c0,1.1,0.6,2.1,1.5,2.6l13.5,7.5 c0.9,0.5,2,0.5,2.9,0L33,28.1c0.9-0.5,1.5-1.5,1.5-2.6V10.5C34.5,9.5,33.9,8.5,33,7.9z"/>
	<path class="st1" d="M 30.272715,9.5820082 19.227285,3.3372385 c -0.736371,-0.4163179 -1.63638,-0.4163179 -2.372751,0 L 5.7272715,9.5820082 C 4.9909086,9.9983262 4.5,10.830962 4.5,11.746862 v 12.406276 c 0,0.9159 0.4909086,1.748536 1.2272715,2.164854 l 11.0454435,6.24477 c 0.736371,0.416318 1.63638,0.416318 2.372751,0 L 30.272715,26.401255 C 31.009086,25.984937 31.5,25.152301 31.5,24.236402 v -12.48954 c 0,-0.832636 -0.490914,-1.665272 -1.227285,-2.1648538 z" />
	<text class="st0" x="50%" y="55%" font-family="system-ui, sans-serif" dominant-baseline="middle" text-anchor="middle">
""");

            // With no name at all, the badge shows "XX".
            if (string.IsNullOrEmpty(this.name))
            {
                writer.Write("XX");
            }
            else if (this.name.Length == 1)
            {
                writer.Write(this.name);
            }
            else
            {
                // Collects upper-case ASCII letters; the count is checked after each write, so up
                // to three are kept, e.g. "BuildMasterWebApp" gives B, M, W and then stops.
                var charsWritten = 0;
                foreach (var ch in this.name)
                {
                    if (char.IsAsciiLetterUpper(ch))
                    {
                        writer.Write(ch);
                        charsWritten++;
                    }
                    if (charsWritten > 2)
                    {
                        break;
                    }
                }
                // full on fallback if we didn't find any  upper-case letters
                if (charsWritten == 0)
                {
                    // Reached only when the name has at least two characters, so for example
                    // "demo" shows "de".
                    writer.Write(this.name.AsSpan(0, 2));
                }
            }

            writer.Write("</text></g></svg>");
        }
    }
}
