/*
 * Provides a markdown editor with Text and Preview tabs, plus the server-side conversion that
 * renders previews. InitializeAsync wraps the text area and the preview div in SimpleTabs and adds
 * a Knockout container. That container's client entry point gets the element IDs, the preview
 * tab's heading ID and an Ajax URL bound to GetPreview. ConvertToHtml is public and static, so
 * other code can render stored markdown with the same shared pipeline.
 */
#nullable disable

using System.Threading.Tasks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Markdig;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Layout;

internal sealed class MarkdownTextInput : SimplePageControl
{
    /// <summary>
    /// Built once and shared by all conversions: raw HTML in the input is not passed through,
    /// single line breaks become hard breaks, and links get rel="nofollow".
    /// </summary>
    private static readonly MarkdownPipeline markdownPipeline = new MarkdownPipelineBuilder()
        .DisableHtml()
        .UseSoftlineBreakAsHardlineBreak()
        .UseReferralLinks("nofollow")
        .Build();

    private readonly Privobex.Web.Controls.AhTextArea txtValue;
    private readonly Privobex.Web.Controls.SimpleHtml.Div ctlPreview;

    public MarkdownTextInput()
    {
        this.txtValue = new AhTextArea { Rows = 5, IsIdRequired = true };
        this.ctlPreview = new Div { IsIdRequired = true, Class = "markdown-preview" };
    }

    public string Text
    {
        get => this.txtValue.Value;
        set => this.txtValue.Value = value;
    }

    protected override async Task InitializeAsync()
    {
        await base.InitializeAsync();

        var ctlPreviewTab = new SimpleTab("Preview", new Div(this.ctlPreview));

        var container = new KnockoutContainer(typeof(MarkdownTextInput))
        {
            EntryPoint = "MarkdownTextInput.Init",
            GetInputArguments = c => new
            {
                previewTextUrl = Ajax.GetUrl(new Func<string, object>(GetPreview)),
                txtSource = this.txtValue.ID,
                ctlPreview = this.ctlPreview.ID,
                previewTab = ctlPreviewTab.HeadingTab.ID
            }
        };

        this.Controls.Add(
            new SimpleTabs(
                new SimpleTab("Text", new Div(this.txtValue)),
                ctlPreviewTab
            ),
            container
        );
    }

    public static string ConvertToHtml(string input)
    {
        // Null or empty input returns an empty string without running the pipeline.
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        return Markdown.ToHtml(input, markdownPipeline);
    }

    [AjaxMethod]
    [Privobex.Security.ForceManualTaskValidation]
    private static object GetPreview(string input)
    {
        // Callers who cannot perform any task are rejected with a SecurityException before any
        // markdown is rendered.
        if (!Privobex.Security.UserContext.Current.CanPerformAnyTask())
            throw new System.Security.SecurityException("User has no permissions.");

        return ConvertToHtml(input);
    }
}
