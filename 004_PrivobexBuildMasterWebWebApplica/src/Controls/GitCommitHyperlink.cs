/*
 * A commit link that adds the git-commit-link class to itself just before its HTML is written.
 */
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed partial class GitCommitHyperlink : A
{
    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        this.Classes.Add("git-commit-link");
        base.WriteHtml(writer);
    }
}
