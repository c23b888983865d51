/*
 * Exercises the web application's HTTP APIs through the TestHost: applications, infrastructure
 * roles, servers and environments, variables, CI badges, the native JSON routine API, releases,
 * builds, deployments and webhooks. CreateKey stores a new random API key that impersonates Admin
 * and carries only the permission flags a test sets, and Client sends that key in the X-ApiKey
 * header. This lets each test show what an allowed key does and also that a key without the flag,
 * an unknown key or no key at all is refused. Form and Json build the two kinds of request body
 * the endpoints accept. Each test creates objects under names of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Xunit;
using ApplicationId = Privobex.BuildMaster.ApplicationId;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The HTTP APIs, called with keys stored through the API-key routines.</summary>
    [Collection("WebApplication")]
    public sealed class ApiTests(TestHost host)
    {
        /// <summary>A stored key (a fresh text each call) that runs as the administrator, with the settings given.</summary>
        private static string CreateKey(Action<ApiKey> configure)
        {
            // Every key impersonates Admin, so within a test the keys differ only in the flags
            // that configure sets.
            var key = new ApiKey { ImpersonateUser = "Admin" };
            configure(key);
            // The key text is a new 32-character hex GUID. The settings are stored as
            // persisted-object XML under the name test.
            var text = Guid.NewGuid().ToString("N");
            DB.ApiKeys_CreateOrUpdateApiKey(null, text, "test", key.SerializeToPersistedObjectXml());
            return text;
        }

        private HttpClient Client(string key)
        {
            // A null key leaves the header off, which the tests use to check requests that carry
            // no key.
            var client = host.CreateBehindLicenceCheckClient();
            if (key != null)
                client.DefaultRequestHeaders.Add("X-ApiKey", key);
            return client;
        }

        /// <summary>
        /// Builds an application/x-www-form-urlencoded body from name/value pairs, keeping their
        /// order.
        /// </summary>
        private static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) => new(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)));

        private static StringContent Json(string json)
        {
            var content = new StringContent(json);
            // StringContent defaults to text/plain, so the JSON media type is set for endpoints
            // that read a JSON body.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return content;
        }

        [Fact]
        public async Task ApplicationsApiCreatesTwoApplicationsAndListsThemRefusesOtherKeysAndUnknownBuildSchemes()
        {
            using var client = this.Client(CreateKey(k => k.AllowApplicationManagementApi = true));
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/applications/create", Form(("name", "Api App One"), ("buildNumberScheme", "Unique")))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/applications/create", Form(("name", "Api App Two")))).StatusCode);
            var list = await client.GetStringAsync("/api/applications/list");
            Assert.Contains("Api App One", list);
            Assert.Contains("Api App Two", list);

            // An unknown buildNumberScheme gives 400, and the message lists the accepted names.
            var bad = await client.PostAsync("/api/applications/create", Form(("name", "Api App Three"), ("buildNumberScheme", "Roman")));
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
            Assert.Contains("Sequential, Unique, DateTimeBased", await bad.Content.ReadAsStringAsync());

            using var other = this.Client(CreateKey(k => k.AllowCIBadgeApi = true));
            // A key that only has the badge flag gets 403, and so does a request with no key.
            Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("/api/applications/list")).StatusCode);
            using var none = this.Client(null);
            Assert.Equal(HttpStatusCode.Forbidden, (await none.GetAsync("/api/applications/list")).StatusCode);
        }

        [Fact]
        public async Task InfrastructureApiCreatesTwoRolesAndListsThemRefusesAViewOnlyKeyAndADuplicate()
        {
            using var client = this.Client(CreateKey(k => { k.CanViewInfrastructure = true; k.CanUpdateInfrastructure = true; }));
            // Creating a role returns 201 Created. Creating api-web a second time must give 422.
            Assert.Equal(HttpStatusCode.Created, (await client.PostAsync("/api/infrastructure/roles/create/api-web", Json("{}"))).StatusCode);
            Assert.Equal(HttpStatusCode.Created, (await client.PostAsync("/api/infrastructure/roles/create/api-db", Json("{}"))).StatusCode);
            var roles = JArray.Parse(await client.GetStringAsync("/api/infrastructure/roles/list"));
            Assert.Contains(roles, r => (string)r["name"] == "api-web");
            Assert.Contains(roles, r => (string)r["name"] == "api-db");

            Assert.Equal((HttpStatusCode)422, (await client.PostAsync("/api/infrastructure/roles/create/api-web", Json("{}"))).StatusCode);

            using var viewer = this.Client(CreateKey(k => k.CanViewInfrastructure = true));
            Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsync("/api/infrastructure/roles/create/api-app", Json("{}"))).StatusCode);
        }

        [Fact]
        public async Task InfrastructureApiCreatesAndUpdatesServersWithoutTheActiveFlag()
        {
            using var client = this.Client(CreateKey(k => { k.CanViewInfrastructure = true; k.CanUpdateInfrastructure = true; }));
            foreach (var name in new[] { "api-local-1", "api-local-2" })
            {
                // Each server is created and then updated with a body that omits active, and the
                // list must still show both servers as active.
                Assert.Equal(HttpStatusCode.Created, (await client.PostAsync("/api/infrastructure/servers/create/" + name, Json("{\"serverType\":\"local\"}"))).StatusCode);
                Assert.True((await client.PostAsync("/api/infrastructure/servers/update/" + name, Json("{\"serverType\":\"local\"}"))).IsSuccessStatusCode);
            }

            var servers = JArray.Parse(await client.GetStringAsync("/api/infrastructure/servers/list"));
            Assert.All(new[] { "api-local-1", "api-local-2" }, n => Assert.True((bool)servers.Single(s => (string)s["name"] == n)["active"]));
        }

        [Fact]
        public async Task InfrastructureApiKeepsAnEnvironmentsParentWhenTheUpdateLeavesItOut()
        {
            using var client = this.Client(CreateKey(k => { k.CanViewInfrastructure = true; k.CanUpdateInfrastructure = true; }));
            await client.PostAsync("/api/infrastructure/environments/create/api-parent", Json("{}"));
            await client.PostAsync("/api/infrastructure/environments/create/api-child", Json("{\"parentName\":\"api-parent\"}"));

            // An update with an empty JSON body must leave the existing parentName in place.
            Assert.True((await client.PostAsync("/api/infrastructure/environments/update/api-child", Json("{}"))).IsSuccessStatusCode);

            var environments = JArray.Parse(await client.GetStringAsync("/api/infrastructure/environments/list"));
            Assert.Equal("api-parent", (string)environments.Single(e => (string)e["name"] == "api-child")["parentName"]);
        }

        [Fact]
        public async Task VariablesApiSetsTwoGlobalVariablesAndListsThemRefusesOtherKeysAndADeleteWithoutName()
        {
            using var client = this.Client(CreateKey(k => k.AllowVariablesManagementApi = true));
            // A PUT with a plain-text body sets a global variable to that text. A GET returns all
            // global variables as one JSON object keyed by name.
            Assert.True((await client.PutAsync("/api/variables/global/ApiVarOne", new StringContent("one"))).IsSuccessStatusCode);
            Assert.True((await client.PutAsync("/api/variables/global/ApiVarTwo", new StringContent("two"))).IsSuccessStatusCode);
            var all = JObject.Parse(await client.GetStringAsync("/api/variables/global"));
            Assert.Equal("one", (string)all["ApiVarOne"]);
            Assert.Equal("two", (string)all["ApiVarTwo"]);

            // A DELETE with no variable name in the path is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync("/api/variables/global")).StatusCode);

            using var other = this.Client(CreateKey(k => k.AllowApplicationManagementApi = true));
            Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("/api/variables/global")).StatusCode);
        }

        [Fact]
        public async Task VariablesApiKeepsTheEvaluateFlagWhenAListedCollectionIsSentBack()
        {
            // The application is created through the data layer, and ApplicationCache is
            // invalidated so the API can find it by name.
            var app = new DB.Context().Applications_CreateApplication("Api Evaluate App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            using var client = this.Client(CreateKey(k => k.AllowVariablesManagementApi = true));
            var url = "/api/variables/application/Api%20Evaluate%20App";
            await client.PutAsync(url, Json("{\"Greeting\":{\"value\":\"hello\",\"evaluate\":true}}"));

            // The GET result is sent back unchanged with PUT, and the stored evaluate flag must
            // still be set afterwards.
            await client.PutAsync(url, Json(await client.GetStringAsync(url)));

            Assert.True((bool)DB.Variables_GetVariablesForScope(null, null, null, null, app).Single(v => v.Variable_Name == "Greeting").EvaluateVariables_Indicator);
        }

        [Fact]
        public async Task CIBadgeApiDrawsTheUnknownBadgeCompressedOrNotRefusesAnUnknownKeyAndAnUnknownEndpoint()
        {
            var key = CreateKey(k => k.AllowCIBadgeApi = true);
            using var client = this.Client(key);
            // An unknown application still gets an SVG badge, and its text contains build:
            // unknown.
            var plain = await client.GetAsync("/api/ci-badges/image?$ApplicationName=NoSuchApp");
            Assert.Equal("image/svg+xml", plain.Content.Headers.ContentType.MediaType);
            Assert.Contains("build: unknown", await plain.Content.ReadAsStringAsync());

            using var brotli = new HttpRequestMessage(HttpMethod.Get, "/api/ci-badges/image?$ApplicationName=NoSuchApp");
            // An Accept-Encoding of br must produce a response whose only Content-Encoding is br.
            brotli.Headers.AcceptEncoding.ParseAdd("br");
            var compressed = await client.SendAsync(brotli);
            Assert.Equal("br", compressed.Content.Headers.ContentEncoding.Single());

            // With a valid key, an unknown badge endpoint is 400. An unknown key is 403.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/ci-badges/picture")).StatusCode);
            using var unknown = this.Client("not-a-stored-key");
            Assert.Equal(HttpStatusCode.Forbidden, (await unknown.GetAsync("/api/ci-badges/image")).StatusCode);
        }

        [Fact]
        public async Task NativeApiCallsARoutineAndLogsTheCallRefusesAKeyWithoutItAndAnUnknownRoutine()
        {
            var key = CreateKey(k => k.AllowNativeApi = true);
            // The native API reads its key from the query string, so this client is used without
            // the header.
            using var client = host.CreateClient();
            // Fetches this key's own row through the routine, passing ApiKey_Text as a named
            // routine argument.
            var row = JObject.Parse(await client.GetStringAsync("/api/json/ApiKeys_GetApiKeyByName?key=" + key + "&ApiKey_Text=" + key));
            Assert.Equal(key, (string)row["ApiKey_Text"]);
            var id = (int)row["ApiKey_Id"];
            // The access log for this key's id must hold an entry for the call with status 200.
            Assert.Contains(DB.ApiKeys_GetAccessLogs(id, 10), l => l.Request_Url.StartsWith("/api/json/ApiKeys_GetApiKeyByName") && l.Response_StatusCode == 200);

            // An unknown routine is 404, and a key without the native flag is 403.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/json/NoSuchRoutine?key=" + key)).StatusCode);
            var other = CreateKey(k => k.AllowVariablesManagementApi = true);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/json/ApiKeys_GetApiKeyByName?key=" + other)).StatusCode);
        }

        [Fact]
        public async Task NativeApiCallsRoutinesThatTheDataLayerOffersOnlyAsAsync()
        {
            var key = CreateKey(k => k.AllowNativeApi = true);
            using var client = host.CreateClient();

            // The applicationName form field binds to the routine's parameter, and the response
            // body is the new id as a bare JSON number.
            var id = (int)JToken.Parse(await (await client.PostAsync("/api/json/Applications_CreateApplication?key=" + key, Form(("applicationName", "Native App")))).Content.ReadAsStringAsync());
            var all = JArray.Parse(await client.GetStringAsync("/api/json/Applications_GetApplications?key=" + key));

            Assert.Contains(all, a => (int)a["Application_Id"] == id && (string)a["Application_Name"] == "Native App");
        }

        [Fact]
        public async Task ReleaseApiCreatesTwoReleasesABuildAndDeploysItRefusesOtherKeysAndAReleaseWithoutPipeline()
        {
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication("Api Releases App", "MajorMinor", "Sequential").Value);
            ApplicationCache.Invalidate();
            // Writes a two-stage pipeline named Rel for the application and clears the pipeline
            // cache so that release creation can see it.
            RaftItems.WriteItem(RaftItemType.Pipeline, app, "Rel", new Pipeline { Stages = { new() { Name = "Integration" }, new() { Name = "Production" } } }.ToJson());
            PipelineCache.InvalidateAll();
            using var client = this.Client(CreateKey(k => k.AllowReleaseAndPackageDeploymentApi = true));

            foreach (var number in new[] { "1.0", "2.0" })
                Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/releases/create", Form(("applicationName", "Api Releases App"), ("releaseNumber", number), ("pipelineName", "Rel")))).StatusCode);
            var releases = JArray.Parse(await client.GetStringAsync("/api/releases?applicationName=Api%20Releases%20App"));
            // The numbers are sorted, so the comparison does not depend on the order the API lists
            // them in.
            Assert.Equal(["1.0", "2.0"], releases.Select(r => (string)r["number"]).OrderBy(n => n));

            // The build request names the application by id rather than by name, and the new build
            // must come back active.
            var build = JObject.Parse(await (await client.PostAsync("/api/releases/builds/create", Form(("applicationId", app.Id.ToString()), ("releaseNumber", "1.0"), ("$Color", "blue")))).Content.ReadAsStringAsync());
            Assert.Equal("active", (string)build["status"]);
            // Deploying to Integration returns a deployment in the pending state.
            var deployment = JObject.Parse(await (await client.PostAsync("/api/releases/builds/deploy", Form(("buildId", (string)build["id"]), ("toStage", "Integration")))).Content.ReadAsStringAsync());
            Assert.Equal("pending", (string)deployment["status"]);
            Assert.Equal("Integration", (string)deployment["pipelineStageName"]);

            // A release without a pipelineName is 400, and so is creating release 1.0 a second
            // time.
            var noPipeline = await client.PostAsync("/api/releases/create", Form(("applicationName", "Api Releases App"), ("releaseNumber", "3.0")));
            Assert.Equal(HttpStatusCode.BadRequest, noPipeline.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/releases/create", Form(("applicationName", "Api Releases App"), ("releaseNumber", "1.0"), ("pipelineName", "Rel")))).StatusCode);

            using var other = this.Client(CreateKey(k => k.AllowNativeApi = true));
            Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("/api/releases")).StatusCode);
        }

        [Fact]
        public async Task ReleaseApiCancelsAndRestoresAReleaseRejectsABuildAndListsBuildsAndDeployments()
        {
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication("Api Cancel App", "MajorMinor", "Sequential").Value);
            ApplicationCache.Invalidate();
            RaftItems.WriteItem(RaftItemType.Pipeline, app, "Rel", new Pipeline { Stages = { new() { Name = "Integration" } } }.ToJson());
            PipelineCache.InvalidateAll();
            using var client = this.Client(CreateKey(k => k.AllowReleaseAndPackageDeploymentApi = true));
            // One name/value pair, reused in every form, that names the application by its id.
            var release = ("applicationId", app.Id.ToString());
            await client.PostAsync("/api/releases/create", Form(release, ("releaseNumber", "1.0"), ("pipelineName", "Rel")));

            var canceled = JObject.Parse(await (await client.PostAsync("/api/releases/cancel", Form(release, ("releaseNumber", "1.0"), ("reason", "superseded")))).Content.ReadAsStringAsync());
            Assert.Equal("cancelled", (string)canceled["status"]);
            // A cancelled release refuses new builds and a second cancel, both with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/releases/builds/create", Form(release, ("releaseNumber", "1.0")))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/releases/cancel", Form(release, ("releaseNumber", "1.0")))).StatusCode);
            var restored = JObject.Parse(await (await client.PostAsync("/api/releases/restore", Form(release, ("releaseNumber", "1.0")))).Content.ReadAsStringAsync());
            Assert.Equal("active", (string)restored["status"]);
            await client.PostAsync("/api/releases/cancel", Form(release, ("releaseNumber", "1.0")));
            // restore also accepts the same fields as a JSON body.
            var restoredFromJson = await client.PostAsync("/api/releases/restore", new StringContent($"{{\"applicationId\":{app.Id},\"releaseNumber\":\"1.0\"}}", System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal("active", (string)JObject.Parse(await restoredFromJson.Content.ReadAsStringAsync())["status"]);

            await client.PostAsync("/api/releases/builds/create", Form(release, ("releaseNumber", "1.0")));
            var second = JObject.Parse(await (await client.PostAsync("/api/releases/builds/create", Form(release, ("releaseNumber", "1.0")))).Content.ReadAsStringAsync());
            // This deploy gives no toStage. The deployment list checked later shows it went to
            // Integration, the pipeline's only stage.
            await client.PostAsync("/api/releases/builds/deploy", Form(("buildId", (string)second["id"])));
            // Rejecting the second build by its number must leave the first build active.
            var rejected = JObject.Parse(await (await client.PostAsync("/api/releases/builds/reject", Form(release, ("releaseNumber", "1.0"), ("buildNumber", (string)second["number"])))).Content.ReadAsStringAsync());
            Assert.Equal("rejected", (string)rejected["status"]);

            var builds = JArray.Parse(await client.GetStringAsync($"/api/releases/builds?applicationId={app.Id}&releaseNumber=1.0"));
            Assert.Equal(["active", "rejected"], builds.Select(b => (string)b["status"]).OrderBy(s => s));
            var deployments = JArray.Parse(await client.GetStringAsync($"/api/releases/deployments?applicationId={app.Id}"));
            // There must be exactly one deployment: the second build's, in Integration.
            Assert.Equal(("Integration", (string)second["number"]), ((string)deployments.Single()["pipelineStageName"], (string)deployments.Single()["buildNumber"]));
        }

        [Fact]
        public async Task WebhookApiAnswersAnUnknownHookWithNotFound()
        {
            // An unknown hook name is answered with 404 and a message that names the hook.
            using var client = host.CreateBehindLicenceCheckClient();
            var response = await client.PostAsync("/api/hooks/no-such-hook", Json("{}"));
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Contains("Webhook no-such-hook not found.", await response.Content.ReadAsStringAsync());
        }
    }
}
