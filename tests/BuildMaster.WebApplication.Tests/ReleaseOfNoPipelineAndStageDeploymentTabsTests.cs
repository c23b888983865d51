/*
 * Tests three pages around releases and builds: the overview and Git build page of a release made
 * without a pipeline, the overview of a rejected build with no pipeline, and the build tabs of a
 * deployment to a stage. Setup goes straight through DB, RaftItems, BuildModel and the API,
 * invalidating ApplicationCache and PipelineCache after writes so the pages read the new data.
 * Only the first test's release is made through a page's form, and each page is then fetched with
 * a client behind the licence check.
 */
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
    /// <summary>A release of no pipeline on the application's pages, and a stage deployment's build tabs.</summary>
    [Collection("WebApplication")]
    public sealed class ReleaseOfNoPipelineAndStageDeploymentTabsTests(TestHost host)
    {
        [Fact]
        public async Task AReleaseMadeWithNoPipelineShowsOnTheOverviewAndTheGitBuildPageAsksForABuildType()
        {
            // Uses ApplicationPagesTests' helper for a Git-backed application holding one file,
            // a.txt.
            var (app, _) = await new ApplicationPagesTests(host).GitApplicationAsync("No Pipeline App", new(), ("a.txt", "a"));
            using var client = host.CreateBehindLicenceCheckClient();

            // Only the version, 1.0.0, is filled in; the null Pipeline_Name asserted below shows
            // the release was made without a pipeline.
            await ApplicationPagesTests.PostFormAsync(client, CreateReleasePage.BuildUrl(app), "Create Release", "", "", "1.0.0", "");
            var overview = await client.GetAsync(ApplicationOverviewPage.BuildUrl(app.Id));
            var git = await client.GetAsync(CreateGitBuildPage.BuildUrl(app));

            Assert.Null(DB.Releases_GetReleasesSlim(app.Id, null, 1)[0].Pipeline_Name);
            Assert.Equal(HttpStatusCode.OK, overview.StatusCode);
            // The overview still answers 200 and marks the release with an error info block.
            Assert.Contains("<span class=\"info-block xerror solid\"", await overview.Content.ReadAsStringAsync());
            // With no pipeline, the Git build page redirects to choosing a build type instead of
            // building.
            Assert.StartsWith("/builds/git/create/select-type", git.Headers.Location?.OriginalString);
        }

        [Fact]
        public async Task ARejectedBuildOfNoPipelineShowsItsOverview()
        {
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication("Rejected No Pipeline", "MajorMinor", "Sequential").Value);
            ApplicationCache.Invalidate();
            // An ad hoc build with no release, pipeline or other arguments; its status is then set
            // to Rejected directly in the database.
            var build = await BuildModel.CreateAdHocBuildAsync(app.Id, null, null, null);
            DB.AdminEdit_UpdateBuildStatus(build.BuildId, "Rejected");
            using var client = host.CreateBehindLicenceCheckClient();

            var overview = await client.GetAsync(BuildOverviewPage.BuildUrl(DB.Builds_GetBuildById(build.BuildId)));

            Assert.Equal(HttpStatusCode.OK, overview.StatusCode);
        }

        [Fact]
        public async Task AStageDeploymentsBuildTabsOpenTheBuildsPages()
        {
            // The slug is set in the configuration XML because the build URLs are made from it, as
            // the StartsWith assertion shows with /applications/stage-tabs-app/builds/1.0/1/.
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication("Stage Tabs App", "MajorMinor", "Sequential", taskConfigurationXml: new ApplicationConfiguration { Slug = "stage-tabs-app" }.SerializeToPersistedObjectXml()).Value);
            ApplicationCache.Invalidate();
            // A pipeline with the single stage Integration; PipelineCache is invalidated so the
            // release and build made next see it.
            RaftItems.WriteItem(RaftItemType.Pipeline, app, "Main", new Pipeline { Stages = { new() { Name = "Integration" } } }.ToJson());
            PipelineCache.InvalidateAll();
            Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Main", "1.0");
            var build = await BuildModel.CreateBuildAsync(app.Id, "1.0", null, "Main", null, null);
            // Promoting the build to Integration and then deploying it gives the execution's ID,
            // whose mode code S is asserted below.
            var executionId = await build.DeployBuildAsync(await build.PromoteBuildAsync("Integration"));
            using var client = host.CreateBehindLicenceCheckClient();

            var details = await client.GetStringAsync(ExecutionDetailsPage.BuildUrl(executionId));

            Assert.Equal("S", DB.Executions_GetExecution(executionId).ExecutionMode_Code);
            Assert.StartsWith("/applications/stage-tabs-app/builds/1.0/1/", ListBuildArtifactsPage.BuildUrl(build.Build));
            // Each of the two build URLs must appear as a link in the execution details and answer
            // 200 when followed.
            foreach (var url in new[] { BuildOverviewPage.BuildUrl(build.Build), ListBuildArtifactsPage.BuildUrl(build.Build) })
            {
                Assert.Contains("href=\"" + url + "\"", details);
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(url)).StatusCode);
            }
        }
    }
}
