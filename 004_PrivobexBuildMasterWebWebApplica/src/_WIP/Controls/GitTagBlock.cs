/*
 * Shows a Git tag as a span with its friendly name, falling back to the raw tag name, and links it
 * when a URL is given. For annotated tags, a tooltip combines the message, the tagger and the UTC
 * date.
 */
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication._WIP.Controls;

internal sealed class GitTagBlock : Span
{
    internal GitTagBlock(GitTagInfo tag, string url = null)
    {
        if (url == null)
            this.Controls.Add(tag.FriendlyName ?? tag.Name);
        else
            this.Controls.Add(new A(url, (tag.FriendlyName ?? tag.Name)));

        this.Class = "git-tag-block";

        if (tag.IsAnnotated)
        {
            // Builds the tooltip as "message by user on date", leaving out either suffix when its
            // value is missing.
            var title = tag.Annotation.Message;
            if (tag.Annotation.UserName != null) title += $" by {tag.Annotation.UserName}";
            if (tag.Annotation.AnnotatedOn != null) title += $" on {WUtil.FormatUtcDateTime(tag.Annotation.AnnotatedOn.Value.UtcDateTime)}";
            this.Title = title;
        }
    }
}
