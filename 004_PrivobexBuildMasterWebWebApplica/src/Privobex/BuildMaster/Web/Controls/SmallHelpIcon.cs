/*
 * Renders a help icon: on initialization it adds a container div holding an icon span and a dialog
 * div with the text and a data-title attribute, and it registers a script resource for them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Privobex.SDK;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.Controls;

public sealed class SmallHelpIcon : SimplePageControl
{
    public SmallHelpIcon(string text, bool encoded = true)
    {
        if (text == null)
            throw new ArgumentNullException(nameof(text));

        this.Text = new LiteralHtml(text, encoded);
    }

    public LiteralHtml Text { get; }
    public string DialogTitle { get; set; }

    /// <summary>
    /// Appended to the script URL as a query string, so the URL changes whenever ProductVersion
    /// does and browsers fetch the script again.
    /// </summary>
    private static string Identifier => ProductVersion.ToString();

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        return new[]
        {
            new JavascriptResource("/resources/JQuery/SmallHelpIcon.js?" + Identifier)
        };
    }

    protected override async Task InitializeAsync()
    {
        await base.InitializeAsync();

        var dialog = new Div(Text) { Class = "small-help-dialog" };
        // An unset DialogTitle is written as an empty attribute rather than left out.
        dialog.Attributes.Add("data-title", this.DialogTitle ?? "");

        this.Controls.Add(
            new Div(
                new Span() { Class = "small-help-icon" },
                dialog
            )
            {
                Class = "small-help-icon-container"
            }
        );
    }
}
