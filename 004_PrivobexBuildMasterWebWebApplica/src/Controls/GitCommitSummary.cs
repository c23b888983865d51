/*
 * Shows a commit as a link, titled with the first line of its message, followed by the author and
 * a friendly time. An optional span then repeats that first line in parentheses; it stays hidden
 * until IncludeMessage is set.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class GitCommitSummary : SimplePageControl
{
    private readonly A a;
    private readonly Span message;

    public string Target
    {
        get => this.a.Target!;
        set => this.a.Target = value;
    }
    public bool IncludeMessage
    {
        get => ((SimplePageControl)this.message).Visible;
        set => ((SimplePageControl)this.message).Visible = value;
    }

    public GitCommitSummary(ApplicationId applicationId, string repositoryName, Git.GitCommitInfo commit, string? branch = null)
    {
        // Keeps the text before the first newline, trimmed, and returns null or empty input
        // unchanged; a single-line message comes back untrimmed. For "Fix bug\r\nDetails" the
        // result is "Fix bug", because Trim drops the \r.
        string? firstLine(string? s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var newLine = s.IndexOf('\n');
            return newLine < 0 ? s : s.AsSpan(0, newLine).Trim().ToString();
        }

        this.a = new GitCommitHyperlink(applicationId, repositoryName, commit.Hash, branch)
        {
            Title = firstLine(commit.Message)
        };

        this.message = new(" (", firstLine(commit.Message), ")")
        {
            Visible = false
        };


        this.Controls.Add(
            this.a,
            "  on " + WUtil.FormatFriendlyUserActionTime(commit.AuthorName, commit.Timestamp.UtcDateTime, DateTimeFormat.Composed),
            this.message
        );
    }
}
