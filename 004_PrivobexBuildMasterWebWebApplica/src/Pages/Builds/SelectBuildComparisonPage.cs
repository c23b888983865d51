/*
 * Modal page for picking a second build to compare code against the current one. The current build
 * is loaded lazily from BuildId. Candidate builds come from a Select2 search callback each time
 * options are requested. Only builds that have a Git commit are considered. Pressing Compare
 * closes the modal and passes both builds to the code comparison page's URL. FormatBuild supplies
 * the label text for each build.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

[ModalPage]
[CanonicalUrl("/builds/code/select")]
[PageTitle("Select Build to Compare")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
internal sealed class SelectBuildComparisonPage : BuildMasterSimplePage, ISecuredByApplication
{
    private readonly Lazy<Builds_Extended?> build;

    public static string BuildUrl(int buildId) => HttpArgumentProvider.BuildUrl<SelectBuildComparisonPage>(Arg(nameof(BuildId), buildId));

    [QueryStringArgument]
    public int BuildId { get; set; }

    ApplicationId ISecuredByApplication.ApplicationId => (ApplicationId)this.build.Value?.Application_Id;
    private ApplicationId ApplicationId => (ApplicationId)this.build.Value?.Application_Id;

    public SelectBuildComparisonPage()
    {
        this.build = new(() => DB.Builds_GetBuildById(this.BuildId));
    }

    protected override void CreateChildControls()
    {
        // The modal is asked to close when there is no build or it has no commit to compare.
        if (this.build.Value == null || this.build.Value.GitCommit == null)
        {
            this.CloseModalWindow();
        }

        var ddlBuildNumber = new Select2
        {
            GetOptionsAsync = (search, _) =>
            {
                bool foundCurrent = false;
                var options = new List<Option> { new Option("Select a build...", string.Empty) };

                // The current build always passes this filter so that it can act as a position
                // marker. A blank search keeps every build with a commit. Otherwise the search
                // must equal the build number exactly, ignoring case.
                var builds = DB.Builds_GetBuilds((int?)this.ApplicationId, null, null, null).Where(
                    b => b.GitCommit != null && (b.Build_Id == this.build.Value!.Build_Id || string.IsNullOrWhiteSpace(search) || b.Build_Number.Equals(search, StringComparison.OrdinalIgnoreCase))
                );

                // Only builds after the current one in the returned order are offered. For
                // example, if the order is 12, 11, 10 and the current build is 11, the options are
                // the placeholder and build 10.
                foreach (var b in builds)
                {
                    if (foundCurrent)
                        options.Add(new Option(FormatBuild(b), b.Build_Id.ToString()));
                    else if (b.Build_Id == this.build.Value!.Build_Id)
                        foundCurrent = true;
                }

                return options.ToAsyncEnumerable();
            }
        };

        this.MainContent.Add(
            new SlimFormField("Current Build:", FormatBuild(this.build.Value)),
            new SlimFormField("Other Build:", ddlBuildNumber),
            new ActionButtonContainer(
                new PostBackButtonLink("Compare", () => this.CloseModalWindow(BuildCodePage.BuildUrl(this.build.Value, AH.ParseInt(ddlBuildNumber.SelectedValue)))),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Example: with release name null, release number "1.2" and build "5", the label is "Release
    /// 1.2 Build 5 (Commit: …)". The commit is formatted with the "s" format string.
    /// </summary>
    internal static string FormatBuild(Builds_Extended build)
    {
        var buildString = string.Empty;
        if (build.Release_Id != null)
        {
            buildString += $"Release {build.Release_Name ?? build.Release_Number} ";
        }
        buildString += $"Build {build.Build_Number} (Commit: {build.GitCommit?.ToString("s")})";

        return buildString;
    }
}
