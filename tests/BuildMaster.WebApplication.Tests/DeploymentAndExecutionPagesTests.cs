/*
 * Drives the deploy, promotion, schedule, approval and execution pages through clients from the
 * shared host, and checks what they store and which runner messages they send. Most tests start
 * from CreateTwoBuildsAsync, whose pipeline deploys the Deploy script to Integration and gates
 * Production on an approval and a required Ticket variable. RunTargetAsync then writes an
 * execution and its log scopes straight to the database, as the service would. SubmitAsync fills
 * and posts a page's form from its HTML the way a browser does, and ExecutionIdIn reads the
 * execution id out of the modal-closing script that a post returns. ServiceListener swaps the
 * message queue's handler for one that records runner names until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Messaging;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Builds.Promotions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Deploy;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api;
using Privobex.Diagnostics;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Xunit;
using ApplicationId = Privobex.BuildMaster.ApplicationId;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>
    /// Deploying and promoting builds, their promotions and approvals, and the executions' pages behind the licence check.
    /// No service runs on the tests' host: where a page wakes the service, the test's own listener takes the message.
    /// </summary>
    [Collection("WebApplication")]
    public sealed class DeploymentAndExecutionPagesTests(TestHost host)
    {
        [Fact]
        public async Task DeployingToAStageWritesAPendingStageExecutionWakesTheDispatcherAndOpensItsProgress()
        {
            var (app, first, second) = await CreateTwoBuildsAsync("Deploy App");
            using var client = host.CreateBehindLicenceCheckClient();
            // The listener is set before any post, so each message the deploys send is recorded.
            using var service = new ServiceListener();

            // text0 is the page's first text input, here the deploy comment, which the promotion
            // stores as its comments.
            var closed = await SubmitAsync(client, PromoteBuildPage.BuildUrl(first.BuildId, "Integration"), "Deploy to Integration", ("text0", "first deploy"));
            await SubmitAsync(client, PromoteBuildPage.BuildUrl(second.BuildId, "Integration"), "Deploy to Integration");

            // ExecutionIdIn takes the digits after ExecutionId= in the AhModal.Close call, and
            // int.Parse throws when the answer has none, so a post that does not close the window
            // fails here.
            var execution = DB.Executions_GetExecution(ExecutionIdIn(closed));
            Assert.Contains(ExecutionInProgressPage.BuildUrl(execution.Execution_Id), closed);
            Assert.Equal(("S", "P", app.Id), (execution.ExecutionMode_Code, execution.ExecutionRunState_Code, execution.Application_Id));
            Assert.Equal("first deploy", (await new DB.Context().Builds_GetPromotionsAsync(first.BuildId)).Single().Comments_Text);
            // Each of the two deploys sends one "Execution Dispatcher" message, so two are
            // recorded, in order.
            Assert.Equal(["Execution Dispatcher", "Execution Dispatcher"], service.Runners);
        }

        [Fact]
        public async Task ABlockedStageOffersNoDeployButForcingPromotesAndDeploys()
        {
            var (_, build, _) = await CreateTwoBuildsAsync("Force App");
            using var client = host.CreateBehindLicenceCheckClient();
            using var service = new ServiceListener();

            // Production requires Integration first, so its promote page says why and offers no
            // deploy link.
            var blocked = await client.GetStringAsync(PromoteBuildPage.BuildUrl(build.BuildId, "Production"));
            // On the force page, text0 is the comment and text1 the required Ticket variable.
            var closed = await SubmitAsync(client, ForceBuildPage.BuildUrl(build.BuildId, "Production"), "Force Promotion", ("text0", "hotfix"), ("text1", "T-1"));

            Assert.Contains("The build must first be deployed to Integration.", blocked);
            Assert.DoesNotContain("Deploy to Production</a>", blocked);
            var promotion = (await new DB.Context().Builds_GetPromotionsAsync(build.BuildId)).Single();
            Assert.Equal(("Production", true, "hotfix"), (promotion.PipelineStage_Name, (bool)promotion.Forced_Indicator, promotion.Comments_Text));
            Assert.Equal("S", DB.Executions_GetExecution(ExecutionIdIn(closed)).ExecutionMode_Code);
            // Forcing sends only the stage validator message; no dispatcher message is recorded.
            Assert.Equal(["Pipeline Stage Validator"], service.Runners);
        }

        [Fact]
        public async Task OverridingAPromotionCompletesItAndOpensTheNextStage()
        {
            var (_, build, _) = await CreateTwoBuildsAsync("Override App");
            // The promotion to Integration is made directly rather than through a page, and its id
            // is what the override page takes.
            var promotionId = await build.PromoteBuildAsync("Integration");
            using var client = host.CreateBehindLicenceCheckClient();

            await SubmitAsync(client, OverrideStatusPage.BuildUrl(promotionId), "Override Deployment as Completed", ("text0", "done by hand"));
            var details = await client.GetStringAsync(PromotionDetailsPage.BuildUrl(promotionId));
            var next = await client.GetStringAsync(PromoteBuildPage.BuildUrl(build.BuildId, "Production"));

            var promotion = DB.Builds_GetPromotion(promotionId);
            Assert.Equal(("Completed", "done by hand"), (promotion.PromotionStatus_Name, promotion.StatusOverriddenReason_Text));
            Assert.Contains("done by hand", details);
            // With Integration completed, Production's page now shows its gate: none of the one
            // approval it needs has been given.
            Assert.Contains("0/1 manual approvals received.", next);
        }

        [Fact]
        public async Task AManualApprovalGivenBeforeTheStagesVariablesIsListedAndUnblocksTheStage()
        {
            var (_, build, _) = await CreateTwoBuildsAsync("Approval App");
            var promotionId = await build.PromoteBuildAsync("Integration");
            DB.Builds_CompletePromotion(promotionId, "Completed", null);
            var url = PromoteBuildPage.BuildUrl(build.BuildId, "Production");
            using var client = host.CreateBehindLicenceCheckClient();
            using var service = new ServiceListener();

            // The first hidden input named ahc plus digits is the control that takes the approval.
            // Its name serves both as the event target and as a field set to 0 in the post below.
            var index = Regex.Match(await client.GetStringAsync(url), "<input type=\"hidden\" name=\"(ahc\\d+)\"").Groups[1].Value;
            // No button is pressed; the post raises the control's "add" event with the comment as
            // its argument. The event fields do not look like text0 keys, and the ahc name is let
            // through although it does, so all of them are sent as given.
            await SubmitAsync(client, url, null, ("__AhEventTarget", index), (index, "0"), ("__AhEventName", "add"), ("__AhEventArgument", "looks good"));
            var page = await client.GetStringAsync(url);
            // text2 is the third text input, here the Ticket variable, which ends up in the
            // promotion's variables XML.
            var closed = await SubmitAsync(client, url, "Deploy to Production", ("text2", "T-7"));
            var promotion = DB.Builds_GetPromotion(DB.Executions_GetPipelineStageDeploymentExecution(ExecutionIdIn(closed)).Promotion_Id);
            var details = await client.GetStringAsync(PromotionDetailsPage.BuildUrl(promotion.Promotion_Id));

            Assert.Contains("Ready for Deployment to Production", page);
            Assert.Contains("looks good", details);
            Assert.Equal("<Variables><Variable Name=\"Ticket\" Value=\"T-7\" /></Variables>", promotion.Variables_Xml);
            // The approval sends the scheduled promotion message and the deploy sends the
            // execution message, in that order.
            Assert.Equal(["Scheduled Promotion Dispatcher", "Execution Dispatcher"], service.Runners);
        }

        [Fact]
        public async Task AScheduleWaitsUntilCancelledARedeployLaterOpensOnItsDetailsAndOneNowOnItsProgress()
        {
            var (_, build, other) = await CreateTwoBuildsAsync("Schedule App");
            var promotionId = await other.PromoteBuildAsync("Integration");
            // Tomorrow as yyyy-MM-dd in local time, the format the date inputs are filled with.
            var tomorrow = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
            using var client = host.CreateBehindLicenceCheckClient();
            using var service = new ServiceListener();

            await SubmitAsync(client, SchedulePromotionPage.BuildUrl(build.BuildId, "Integration"), "Schedule Promotion", ("date0", tomorrow), ("time0", "09:30"), ("text0", "at nine"));
            var promote = await client.GetStringAsync(PromoteBuildPage.BuildUrl(build.BuildId, "Integration"));
            // Choosing "later" with a date and time schedules the other build's redeploy execution
            // for tomorrow at 10:00.
            var closed = await SubmitAsync(client, ScheduleExecutionPage.BuildUrl(promotionId), "Deploy to Integration", ("select0", "later"), ("date0", tomorrow), ("time0", "10:00"));
            var executionId = DB.Builds_GetStageExecutions(other.BuildId).Single().Execution_Id;
            // The Location header is read off this answer, which works only if the client does not
            // follow redirects; a scheduled execution's progress page sends it to the details
            // page.
            var progress = await client.GetAsync(ExecutionInProgressPage.BuildUrl(executionId));
            // Choosing "now" deploys at once, and that execution's progress page answers OK.
            var now = await SubmitAsync(client, ScheduleExecutionPage.BuildUrl(promotionId), "Deploy to Integration", ("select0", "now"), ("time0", "00:00"));
            var scheduled = new BuildModel(build.BuildId).ScheduledBuildPromotions.Select(p => (p.PipelineStage_Name, p.Comments_Text)).Single();
            // The schedule is read just before this Ajax call cancels it by build id and stage
            // name, so both states can be asserted.
            await client.PostAsync($"{Ajax<PromoteBuildPage>("CancelSchedulePromotion")}?buildId={build.BuildId}&stageName=Integration", null);

            Assert.Equal(("Integration", "at nine"), scheduled);
            Assert.Empty(new BuildModel(build.BuildId).ScheduledBuildPromotions);
            Assert.Contains("cancel</a>", promote);
            Assert.Contains("AhModal.Close", closed);
            // The start is stored in UTC: tomorrow at 10:00 local, converted with ToUniversalTime,
            // so on a host at UTC+2 it is 08:00 UTC.
            Assert.Equal(DateTime.Parse(tomorrow + " 10:00").ToUniversalTime(), DB.Executions_GetExecution(executionId).Start_Date);
            Assert.Equal(ExecutionDetailsPage.BuildUrl(executionId), progress.Headers.Location?.OriginalString);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(ExecutionInProgressPage.BuildUrl(ExecutionIdIn(now)))).StatusCode);
        }

        [Fact]
        public async Task AnAdHocDeployRunsTheChosenScriptOnTheServerAndMarkingDeployedEndsTheBuild()
        {
            var app = CreateApplication("Ad Hoc App");
            // Two ad hoc builds: one is deployed by running a script, the other is only marked
            // deployed.
            var build = await BuildModel.CreateAdHocBuildAsync(app.Id, null, null, null);
            var marked = await BuildModel.CreateAdHocBuildAsync(app.Id, null, null, null);
            RaftItems.WriteItem(RaftItemType.Script, app, "DeployWeb.otter", "Log-Information \"deploying\";");
            var serverId = DB.Servers_CreateOrUpdateServer("adhoc-web", new LocalAgent().SerializeToPersistedObjectXml(), true, false, null, null, null, null).Value;
            using var client = host.CreateBehindLicenceCheckClient();
            using var service = new ServiceListener();

            var options = await client.GetStringAsync(DeployBuildPage.BuildUrl(build.Build));
            // The deploy page's link to the script option carries DeployScriptId in its query;
            // HtmlDecode turns &amp; in the href back into &.
            var scriptUrl = WebUtility.HtmlDecode(Regex.Match(options, "href=\"([^\"]*DeployScriptId[^\"]*)\"").Groups[1].Value);
            var closed = await SubmitAsync(client, scriptUrl, "Deploy Build", ("select0", serverId.ToString()));
            // A DeployBuildPage of the Builds namespace, named in full; pressing Deploy Build on
            // it leaves the build Deployed, as checked below.
            await SubmitAsync(client, Privobex.BuildMaster.Web.WebApplication.Pages.Builds.DeployBuildPage.BuildUrl(marked.BuildId), "Deploy Build");

            Assert.Contains("Run &quot;DeployWeb.otter&quot; Script", options);
            var execution = DB.Executions_GetBuildExecution(ExecutionIdIn(closed));
            Assert.Equal((build.BuildId, serverId), (execution.Build_Id, execution.Server_Id));
            Assert.Equal("Deployed", DB.Builds_GetBuildById(marked.BuildId).BuildStatus_Name);
            Assert.Equal(["Event Listener Dispatcher"], service.Runners);
        }

        [Fact]
        public async Task AnActiveBuildOfNoPipelineIsOfferedItsApplicationsDeployOtterScriptOrDockerImageScript()
        {
            var app = CreateApplication("Deploy Offer App");
            // A second application whose configuration targets Docker, given as serialized XML at
            // creation; the cache is cleared afterwards so the pages know both applications.
            var docker = new ApplicationId(new DB.Context().Applications_CreateApplication("Docker Offer App", "MajorMinor", "Sequential", taskConfigurationXml: new ApplicationConfiguration { Target = ApplicationTarget.Docker }.SerializeToPersistedObjectXml()).Value);
            ApplicationCache.Invalidate();
            foreach (var (a, name) in new[] { (app, "Deploy"), (docker, "Deploy"), (docker, "BuildDockerImage") })
                RaftItems.WriteItem(RaftItemType.OtterScript, a, name, "Log-Information deploying;");
            using var client = host.CreateBehindLicenceCheckClient();

            // Each ad hoc build's overview must offer its application's action, "Deploy Build" or
            // "Build Image". The deploy page must then offer the matching script: Deploy for the
            // plain application and BuildDockerImage for the Docker one.
            foreach (var (a, offer, script) in new[] { (app, "Deploy Build", "Deploy"), (docker, "Build Image", "BuildDockerImage") })
            {
                var build = await BuildModel.CreateAdHocBuildAsync(a.Id, null, null, null);
                var overview = await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Builds.BuildOverviewPage.BuildUrl(build.Build));
                Assert.Contains("is active and eligible for deployment", overview);
                Assert.Contains(">" + offer + "</a>", overview);
                Assert.Contains("<img src=\"/handlers/script-icon?ScriptExtension=.otter\" /><h3>Run &quot;" + script + "&quot; Script", await client.GetStringAsync(DeployBuildPage.BuildUrl(build.Build)));
            }
        }

        [Fact]
        public async Task AnAdHocBuildIsAddedToTheReleaseOrThePipelineChosenOnTheDeployPage()
        {
            var (app, _, _) = await CreateTwoBuildsAsync("Ad Hoc Pipeline App");
            // A second pipeline, Other, with a single Test stage, on which a release 1.0 named
            // First is created.
            RaftItems.WriteItem(RaftItemType.Pipeline, app, "Other", new Pipeline { Stages = { new() { Name = "Test" } } }.ToJson());
            PipelineCache.InvalidateAll();
            Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Other", "1.0", "First");
            var toPipeline = await BuildModel.CreateAdHocBuildAsync(app.Id, null, null, null);
            var toRelease = await BuildModel.CreateAdHocBuildAsync(app.Id, null, null, null);
            using var client = host.CreateBehindLicenceCheckClient();

            // The button text runs from the link's start to its heading text. SubmitAsync finds
            // the link whose inner markup begins with the text and is followed by a tag or by its
            // closing </a>.
            await SubmitAsync(client, DeployBuildPage.BuildUrl(toPipeline.Build), "<img src=\"/resources/images/icons/22/pipeline.png\" /><h3>Add to &quot;Main&quot; Pipeline");
            await SubmitAsync(client, DeployBuildPage.BuildUrl(toRelease.Build), "<img src=\"/resources/images/icons/22/release.png\" /><h3>Add Build to Release First (1.0)");

            // A build added to a pipeline takes Main and no release; one added to the release
            // takes that release's pipeline, Other, and its number.
            Assert.Equal(("Main", null), (DB.Builds_GetBuildById(toPipeline.BuildId).Pipeline_Name, DB.Builds_GetBuildById(toPipeline.BuildId).Release_Number));
            Assert.Equal(("Other", "1.0"), (DB.Builds_GetBuildById(toRelease.BuildId).Pipeline_Name, DB.Builds_GetBuildById(toRelease.BuildId).Release_Number));
        }

        [Fact]
        public async Task AnExecutionInProgressShowsItsLogAndAsksOnlyForLinesAfterTheLastOneSeen()
        {
            var (_, build, _) = await CreateTwoBuildsAsync("Progress App");
            // complete: false leaves the scopes and the execution open, so the progress page
            // treats the execution as running.
            var executionId = await RunTargetAsync(build, complete: false);
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(ExecutionInProgressPage.BuildUrl(executionId));
            // A line is added after the page was read, as an error in the scope numbered 1.
            DB.Executions_AddLogEntry(executionId, 1, (int)MessageLevel.Error, Encoding.UTF8.GetBytes("a later line"), DateTime.UtcNow);
            // Asks for the entries from sequence 3 on, with debug lines. The answer must hold the
            // new line with class error and not the first line that RunTargetAsync wrote.
            var update = await client.GetStringAsync($"{Ajax<ExecutionInProgressPage>("GetProgress")}?executionId={executionId}&nextLogSequence=3&showDebug=true");
            var missing = await client.GetAsync(ExecutionInProgressPage.BuildUrl(int.MaxValue));

            Assert.Contains("ExecutionInProgressPage.Init(", page);
            Assert.Contains("copying files", page);
            Assert.DoesNotContain("\"Execution\":", page);
            Assert.Contains("No executions can occur when the BuildMaster service is not running.", page);
            Assert.Contains("{\"Message\":\"a later line\",\"Class\":\"error\"}", update);
            Assert.DoesNotContain("copying files", update);
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        }

        [Fact]
        public async Task CancellingAPendingDeploymentFromItsProgressEndsItAndReturnsToTheBuild()
        {
            var (app, build, _) = await CreateTwoBuildsAsync("Cancel App");
            // The stage execution is created directly and never started, so it can still be
            // cancelled from its progress page.
            var executionId = await build.DeployBuildAsync(await build.PromoteBuildAsync("Integration"));
            using var client = host.CreateBehindLicenceCheckClient();

            var response = await client.GetAsync($"{Ajax<ExecutionInProgressPage>("CancelExecution")}?executionId={executionId}");

            var execution = DB.Executions_GetExecution(executionId);
            Assert.Equal(Privobex.BuildMaster.Web.WebApplication.Pages.Builds.BuildOverviewPage.BuildUrl(app, build.BuildId), response.Headers.Location?.OriginalString);
            Assert.Equal(("C", "E"), (execution.ExecutionRunState_Code, execution.ExecutionStatus_Code));
            Assert.NotNull(execution.CanceledOn_Date);
        }

        [Fact]
        public async Task WithNoServiceADeployIsStillQueuedAndTheMessengerReportsTheServiceStopped()
        {
            var (_, build, _) = await CreateTwoBuildsAsync("No Service App");
            using var client = host.CreateBehindLicenceCheckClient();
            var closed = await SubmitAsync(client, PromoteBuildPage.BuildUrl(build.BuildId, "Integration"), "Deploy to Integration");
            var status = await BuildMasterServiceMessenger.GetStatusAsync();
            // Record.ExceptionAsync catches what the call throws instead of failing the test, so
            // the exception's type can be asserted.
            var executionStatus = await Record.ExceptionAsync(() => BuildMasterServiceMessenger.GetExecutionStatusAsync(1, null));

            Assert.Equal(ExtendedServiceStatus.Stopped, status.Status);
            Assert.Equal("The service is not running in this process.", status.ErrorText);
            Assert.IsType<InvalidOperationException>(executionStatus);
            // The execution has the same run state P as in the first test, where a listener took
            // the message, although nothing takes it here.
            Assert.Equal("P", DB.Executions_GetExecution(ExecutionIdIn(closed)).ExecutionRunState_Code);
        }

        [Fact]
        public async Task ExecutionDetailsShowTheLogTreeAndTheLogTextAndAScopeIsLoadedOnRequest()
        {
            var (_, build, _) = await CreateTwoBuildsAsync("Details App");
            var executionId = await RunTargetAsync(build);
            using var client = host.CreateBehindLicenceCheckClient();

            var details = await client.GetStringAsync(ExecutionDetailsPage.BuildUrl(executionId));
            var text = await client.GetStringAsync(ExecutionLogHandler.BuildUrl(executionId));
            // Sequence 2 is the Copy files scope, the second one RunTargetAsync makes; its entries
            // come back as JSON, including the debug line that the details page leaves out.
            var scope = await client.GetStringAsync($"{Ajax<ExecutionDetailsPage>("GetLogEntries")}?executionId={executionId}&scopeSequence=2");

            Assert.Contains("Succeeded with warnings", details);
            Assert.Contains("copying files", details);
            Assert.Contains("<span id=\"S2.3\" class=\"warning\">one file skipped</span>", details);
            // Debug lines are not rendered on the details page; they arrive only with the scope
            // request.
            Assert.DoesNotContain("file list", details);
            // The text log has all three lines in order with their level prefixes, and \r?\n
            // accepts either line ending.
            Assert.Matches("INFO : [^\\n]* - copying files\\r?\\nDEBUG: [^\\n]* - file list\\r?\\nWARN : [^\\n]* - one file skipped", text);
            Assert.Contains("\"text\":\"file list\",\"cssClass\":\"debug\"", scope);
        }

        [Fact]
        public async Task TheExecutionListsShowTheDeploymentsOfTheApplicationAndTheBuild()
        {
            var (app, first, second) = await CreateTwoBuildsAsync("History App");
            var firstId = await RunTargetAsync(first);
            var secondId = await RunTargetAsync(second);
            using var client = host.CreateBehindLicenceCheckClient();

            var all = await client.GetStringAsync(ListExecutionsPage.BuildUrl("B"));
            var history = await client.GetStringAsync(ExecutionHistoryPage.BuildUrl(app.Id));
            var deploys = await client.GetStringAsync(ListDeploysPage.BuildUrl(app));
            var ofBuild = await client.GetStringAsync(ListBuildExecutionsPage.BuildUrl(second.Build));

            foreach (var page in new[] { all, history, deploys })
            {
                // The pages write & in the links as &amp;, so the expected URLs are encoded the
                // same way.
                Assert.Contains(ExecutionDetailsPage.BuildUrl(firstId).Replace("&", "&amp;"), page);
                Assert.Contains(ExecutionDetailsPage.BuildUrl(secondId).Replace("&", "&amp;"), page);
            }
            Assert.DoesNotContain("Pipeline Stage</a>", all);
            // The build's own list holds only the second build's execution.
            Assert.Contains(ExecutionDetailsPage.BuildUrl(secondId), ofBuild);
            Assert.DoesNotContain(ExecutionDetailsPage.BuildUrl(firstId), ofBuild);
        }

        [Fact]
        public async Task EditingAnExecutionsStatusSetsTheOneChosenAndOffersNoneButOthers()
        {
            var (_, build, _) = await CreateTwoBuildsAsync("Status App");
            var executionId = await RunTargetAsync(build);
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(EditExecutionStatusPage.BuildUrl(executionId));
            await SubmitAsync(client, EditExecutionStatusPage.BuildUrl(executionId), "Set Status", ("select0", "E"));

            Assert.DoesNotContain("<option value=\"W\"", page);
            Assert.Equal("E", DB.Executions_GetExecution(executionId).ExecutionStatus_Code);
        }

        [Fact]
        public async Task BuildReportsServeTextHtmlAndTheZippedReportsPagesWhicheverTheCaseAndSlash()
        {
            var (_, build, _) = await CreateTwoBuildsAsync("Report App");
            var executionId = await RunTargetAsync(build);
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // The marker entry names the zip's default page with a backslash and a trailing
                // newline; the handler must still serve sub/index.htm when no page path is given.
                using (var marker = new StreamWriter(archive.CreateEntry("__BuildMaster_DefaultPage__").Open()))
                    marker.Write("sub\\index.htm\n");
                using (var index = new StreamWriter(archive.CreateEntry("sub/index.htm").Open()))
                    index.Write("<p>zipped report</p>");
            }
            // Three outputs of the execution go straight into BuildOutputs: plain text, HTML and
            // the zip, which is sent as base64 and decoded by PostgreSQL's decode.
            await host.Database.ExecuteAsync($"INSERT INTO \"BuildOutputs\" (\"Execution_Id\", \"Output_Sequence\", \"OutputType_Code\", \"Output_Bytes\") VALUES ({executionId}, 1, 'T', convert_to('plain report', 'UTF8')), ({executionId}, 2, 'H', convert_to('<b>html report</b>', 'UTF8')), ({executionId}, 3, 'Z', decode('{Convert.ToBase64String(zip.ToArray())}', 'base64'))");
            using var client = host.CreateBehindLicenceCheckClient();

            Assert.Equal("plain report", await client.GetStringAsync($"/build-report/{executionId}/1"));
            Assert.Equal("<b>html report</b>", await client.GetStringAsync($"/build-report/{executionId}/2"));
            Assert.Equal("<p>zipped report</p>", await client.GetStringAsync($"/build-report/{executionId}/3"));
            // SUB/Index.htm differs in case from the entry sub/index.htm and must still resolve to
            // it.
            Assert.Equal("<p>zipped report</p>", await client.GetStringAsync($"/build-report/{executionId}/3/SUB/Index.htm"));
        }

        private static ApplicationId CreateApplication(string name)
        {
            // The application cache is cleared after creation so that the pages and builds made
            // afterwards know the new application.
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication(name, "MajorMinor", "Sequential").Value);
            ApplicationCache.Invalidate();
            return app;
        }

        /// <summary>Two builds of an application whose pipeline deploys the Deploy script to Integration, then needs Admin's approval and a ticket for Production.</summary>
        private static async Task<(ApplicationId App, BuildModel First, BuildModel Second)> CreateTwoBuildsAsync(string name)
        {
            var app = CreateApplication(name);
            // The Integration target runs the Deploy script only on the server named localhost.
            var target = new PipelineStageTarget { ScriptId = "Deploy", EnvironmentName = "Integration", DefaultServerContext = DefaultTargetServerContext.SpecificServersByName, ServerNames = ["localhost"] };
            var pipeline = new Pipeline { Stages = { new() { Name = "Integration", Targets = { target } }, new() { Name = "Production", Gate = new() { UserApprovals = { new() { Name = "Admin" } } } } } };
            // Ticket is required only when deploying to Production, which is why the force and
            // approval tests fill it in.
            pipeline.TemplateVariables.Add(new TemplateVariable { Name = "Ticket", Required = true, Usage = TemplateVariableUsage.Deploy, PipelineStageNames = ["Production"] });
            RaftItems.WriteItem(RaftItemType.Pipeline, app, "Main", pipeline.ToJson());
            PipelineCache.InvalidateAll();
            return (app, await BuildModel.CreateBuildAsync(app.Id, null, null, "Main", null, null), await BuildModel.CreateBuildAsync(app.Id, null, null, "Main", null, null));
        }

        /// <summary>
        /// Deploys the build to Integration and runs its target as the service would: its execution begins, logs a line in the
        /// root scope and a debug line and a warning in a "Copy files" scope, and (unless told not to) completes.
        /// </summary>
        private static async Task<int> RunTargetAsync(BuildModel build, bool complete = true)
        {
            var db = new DB.Context();
            // The Integration environment is made only when none exists yet, since several tests
            // call this.
            if (!DB.Environments_GetEnvironments().Any(e => e.Environment_Name == "Integration"))
                DB.Environments_CreateOrUpdateEnvironment("Integration", null, null, null, null);
            var stageExecutionId = await build.DeployBuildAsync(await build.PromoteBuildAsync("Integration"));
            var executionId = await db.Builds_CreatePipelineStageTargetExecutionAsync(stageExecutionId, 0, "Deploy", "Integration");
            await db.Executions_BeginExecutionAsync(executionId);
            // The root scope has an empty name and no parent; Copy files is then made its child.
            var root = DB.Executions_CreateLogScope(executionId, [], null, DateTime.UtcNow);
            DB.Executions_AddLogEntry(executionId, root, (int)MessageLevel.Information, Encoding.UTF8.GetBytes("copying files"), DateTime.UtcNow);
            var scope = DB.Executions_CreateLogScope(executionId, Encoding.UTF8.GetBytes("Copy files"), root, DateTime.UtcNow);
            DB.Executions_AddLogEntry(executionId, scope, (int)MessageLevel.Debug, Encoding.UTF8.GetBytes("file list"), DateTime.UtcNow);
            DB.Executions_AddLogEntry(executionId, scope, (int)MessageLevel.Warning, Encoding.UTF8.GetBytes("one file skipped"), DateTime.UtcNow);
            // Scopes are closed child first, then the root, then the execution itself; with
            // complete false they all stay open.
            if (complete)
            {
                DB.Executions_CompleteLogScope(executionId, scope, DateTime.UtcNow);
                DB.Executions_CompleteLogScope(executionId, root, DateTime.UtcNow);
                DB.Executions_CompleteExecution(executionId, null);
            }
            return executionId;
        }

        /// <summary>
        /// Builds an Ajax method URL from the page type's full name. For example,
        /// Ajax&lt;ExecutionDetailsPage&gt;("GetLogEntries") ends with that type's full name
        /// followed by /GetLogEntries.
        /// </summary>
        private static string Ajax<TPage>(string method) => $"/0x44/BuildMaster.WebApplication/{typeof(TPage).FullName}/{method}";

        /// <summary>The execution whose progress page a closed modal window opens.</summary>
        private static int ExecutionIdIn(string closedModal) => int.Parse(Regex.Match(closedModal, "AhModal\\.Close\\(.*ExecutionId=(\\d+)").Groups[1].Value);

        /// <summary>
        /// Loads the page and posts its form as a browser does: its inputs (checked boxes only) and selects with their values,
        /// the values given by kind and order ("text0", "select0", "date0") or by field name, and the press of the link <paramref name="button"/>.
        /// </summary>
        private static async Task<string> SubmitAsync(HttpClient client, string url, string button, params (string Field, string Value)[] values)
        {
            var page = await client.GetStringAsync(url);
            var given = values.ToDictionary(v => v.Field, v => v.Value);
            var fields = new Dictionary<string, string>();
            var counts = new Dictionary<string, int>();
            // Matches each input by the type attribute written first in its tag, and each select
            // with its name and options; Singleline lets the options span lines. Inputs whose type
            // is not the first attribute are not posted.
            foreach (Match m in Regex.Matches(page, "<input type=\"(\\w+)\"[^>]*>|<select name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                var kind = m.Groups[1].Success ? m.Groups[1].Value : "select";
                var name = m.Groups[2].Success ? m.Groups[2].Value : Regex.Match(m.Value, "name=\"([^\"]+)\"").Groups[1].Value;
                // A select takes its selected option, or else its first; an input takes its value
                // attribute, decoded, or an empty string.
                var option = Regex.Match(m.Groups[3].Value, "<option value=\"([^\"]*)\" selected");
                var value = kind == "select" ? (option.Success ? option : Regex.Match(m.Groups[3].Value, "<option value=\"([^\"]*)\"")).Groups[1].Value : WebUtility.HtmlDecode(Regex.Match(m.Value, "value=\"([^\"]*)\"").Groups[1].Value);
                // Keys number the fields per kind in page order: the first text input is text0,
                // the second text1, the first select select0. A value given under that key
                // replaces the page's own.
                var key = kind + counts.GetValueOrDefault(kind);
                counts[kind] = counts.GetValueOrDefault(kind) + 1;
                // Unticked checkboxes are left out as a browser would leave them out, and a value
                // given under their key is dropped with them.
                if (kind != "checkbox" || m.Value.Contains("checked="))
                    fields[name] = given.GetValueOrDefault(key, value);
            }
            // When a button is named, the post carries a click event aimed at the name of the
            // first link whose inner markup starts with that text and goes on with a tag or </a>.
            // With no such link, the target is empty.
            if (button != null)
                (fields["__AhEventName"], fields["__AhEventTarget"]) = ("click",  Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>" + Regex.Escape(button) + "(</a>|<)").Groups[1].Value);
            // Values given by field name, meaning anything not shaped like text0, are then set as
            // given; names starting with ahc are taken this way too, though they fit that shape.
            foreach (var (field, value) in values.Where(v => !Regex.IsMatch(v.Field, "^[a-z]+\\d+$") || v.Field.StartsWith("ahc")))
                fields[field] = value;
            var response = await client.PostAsync(url, new FormUrlEncodedContent(fields));
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return body;
        }

        /// <summary>The tests' own listener in place of the service in this process: it takes the messages that the pages send.</summary>
        internal sealed class ServiceListener : IDisposable
        {
            /// <summary>
            /// Sets the queue's single service-message handler. Each message is cast to
            /// RunExecuterMessage, so any other kind throws; its name is recorded and a completed
            /// null result is returned.
            /// </summary>
            public ServiceListener() => InternalMessageQueue.Instance.HandleServiceMessage = m =>
            {
                this.Runners.Add(((RunExecuterMessage)m).Name);
                return Task.FromResult<object>(null);
            };

            public List<string> Runners { get; } = [];

            /// <summary>
            /// Sets the handler to null rather than back to an earlier one, so listeners must not
            /// overlap.
            /// </summary>
            public void Dispose() => InternalMessageQueue.Instance.HandleServiceMessage = null;
        }
    }
}
