using System.Net;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Xunit;
using ApplicationId = Privobex.BuildMaster.ApplicationId;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>Issue 62, parts 1 and 4: a release of no pipeline on the application's pages, and a stage deployment's build tabs.</summary>
    [Collection("WebApplication")]
    public sealed class ReleaseOfNoPipelineAndStageDeploymentTabsTests(TestHost host)
    {
        [Fact]
        public async Task AReleaseMadeWithNoPipelineShowsOnTheOverviewAndTheGitBuildPageAsksForABuildType()
        {
            var (app, _) = await new ApplicationPagesTests(host).GitApplicationAsync("No Pipeline App", new(), ("a.txt", "a"));
            using var client = host.CreateBehindLicenceCheckClient();

            await ApplicationPagesTests.PostFormAsync(client, CreateReleasePage.BuildUrl(app), "Create Release", "", "", "1.0.0", "");
            var overview = await client.GetAsync(ApplicationOverviewPage.BuildUrl(app.Id));
            var git = await client.GetAsync(CreateGitBuildPage.BuildUrl(app));

            Assert.Null(DB.Releases_GetReleasesSlim(app.Id, null, 1)[0].Pipeline_Name);
            Assert.Equal(HttpStatusCode.OK, overview.StatusCode);
            Assert.Contains("<span class=\"info-block xerror solid\"", await overview.Content.ReadAsStringAsync());
            Assert.StartsWith("/builds/git/create/select-type", git.Headers.Location?.OriginalString);
        }

    }
}
