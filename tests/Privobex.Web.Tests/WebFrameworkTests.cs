/*
 * End-to-end tests that send real HTTP requests to the shared TestHost and check the test pages
 * and handlers. They cover argument binding with its 400 and 404 answers, alternate URL redirects,
 * postbacks with validation and anti-CSRF tokens, modal close scripts, Ajax JSON and error
 * answers, static resources, API key lookup and logging, the native JSON API and the extension
 * editor. A postback is simulated by scraping input and button names from the served HTML and
 * posting them back with __AhEventTarget naming the pressed button.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Web.Handlers;
using Xunit;

namespace Privobex.Web.Tests
{
    /// <summary>
    /// One TestHost and its client serve every test in the class, so the tests share server state;
    /// that is why the anti-CSRF test restores the global flag in finally.
    /// </summary>
    public sealed class WebFrameworkTests : IClassFixture<TestHost>
    {
        private readonly HttpClient client;

        public WebFrameworkTests(TestHost host) => this.client = host.Client;

        [Fact]
        public async Task PageIsFoundByItsCanonicalUrlWithBoundArguments()
        {
            Assert.Equal("/test/greet?Name=Ann+Lee&Times=3", GreetPage.BuildUrl("Ann Lee", 3));
            var html = await this.client.GetStringAsync(GreetPage.BuildUrl("Ann Lee", 3));
            Assert.Contains("<title>Greeting</title>", html);
            Assert.Contains("Hello Ann Lee x3", html);

            // a required argument that is missing, or an argument that can't be read, is refused
            Assert.Equal(HttpStatusCode.BadRequest, (await this.client.GetAsync("/test/greet")).StatusCode);
            // Times is optional, but a value that can't be read as an int is still refused rather
            // than ignored.
            Assert.Equal(HttpStatusCode.BadRequest, (await this.client.GetAsync("/test/greet?Name=x&Times=many")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await this.client.GetAsync("/test/nowhere")).StatusCode);
        }

        [Fact]
        public async Task AlternateUrlRedirectsToTheCanonicalOneOrServesInPlace()
        {
            Assert.Contains("Hello Bo", await this.client.GetStringAsync("/test/greeting?Name=Bo"));

            var response = await this.client.GetAsync("/test/hello?Name=Bo");
            Assert.Equal(HttpStatusCode.MovedPermanently, response.StatusCode);
            // OriginalString keeps the Location exactly as sent: a relative URL with the query
            // string copied over.
            Assert.Equal("/test/greet?Name=Bo", response.Headers.Location.OriginalString);

            response = await this.client.GetAsync("/test/hi?Name=Bo");
            Assert.Equal(HttpStatusCode.PermanentRedirect, response.StatusCode);
            // CopyQueryString = false drops Name from the target, and RedirectType.Permanent
            // answers 308 instead of 301.
            Assert.Equal("/test/greet", response.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task PostBackRunsThePressedButtonAndKeepsTheTypedValue()
        {
            var html = await this.PostBackAsync("/test/form", "Zed");
            Assert.Contains("Saved Zed", html);
            // The input is rendered again with the posted value, so a postback keeps the value
            // that was typed.
            Assert.Contains("value=\"Zed\"", html);
        }

        [Fact]
        public async Task FailedValidationIsShownAndTheClickDoesNotRun()
        {
            var html = await this.PostBackAsync("/test/form", "bad");
            Assert.Contains("That name is not allowed", html);
            Assert.DoesNotContain("Saved", html);

            html = await this.PostBackAsync("/test/form", "");
            Assert.Contains("Required", html);
            Assert.DoesNotContain("Saved", html);
        }

        [Fact]
        public async Task ModalPageClosesOnItsButton()
        {
            var page = await this.client.GetStringAsync("/test/modal");
            Assert.Contains("class=\"ah-modal\"", page);
            // the window is sized as the ModalPage attribute asks
            Assert.Contains("data-ah-modal-size=\"{&quot;width&quot;:0,&quot;height&quot;:0,&quot;minWidth&quot;:640,&quot;minHeight&quot;:480}\"", page);
            Assert.Contains("AhModal.Close({})", page);

            // Takes the name of the Done link so the postback can name it as the event target.
            var button = Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>Done</a>").Groups[1].Value;
            var response = await this.client.PostAsync("/test/modal", new FormUrlEncodedContent(new Dictionary<string, string> { ["__AhEventTarget"] = button }));
            var html = await response.Content.ReadAsStringAsync();
            Assert.Contains("AhModal.Close({\"refresh\":true});", html);
            // The answer to the close is the close script alone, with no page body.
            Assert.DoesNotContain("<main", html);
        }

        [Fact]
        public async Task AjaxMethodAnswersJson()
        {
            var url = Ajax.GetUrl(AjaxMethods.Add);
            // The URL is built from the assembly name, the full type name and the method name.
            Assert.Equal("/0x44/Privobex.Web.Tests/Privobex.Web.Tests.AjaxMethods/Add", url);
            // Arguments are posted as form fields named after the method parameters, so 2 and 3
            // give a sum of 5.
            var response = await this.client.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { ["a"] = "2", ["b"] = "3" }));
            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("{\"sum\":5}", await response.Content.ReadAsStringAsync());

            // its errors come back as text with their status
            response = await this.client.GetAsync(Ajax.GetUrl(AjaxMethods.Fail));
            Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
            Assert.Equal("conflict here", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task StaticResourcesAreServed()
        {
            var page = await this.client.GetStringAsync(GreetPage.BuildUrl("a", null));
            Assert.Contains("<script src=\"/Resources/PrivobexLib/jquery/jquery.min.js\"></script>", page);

            // This path differs in letter case from the one the page links to, so a resource must
            // be found without regard to case.
            var response = await this.client.GetAsync("/resources/privoBexLib/jquery/jquery.min.js");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/javascript", response.Content.Headers.ContentType.MediaType);
            Assert.Contains("jQuery", await response.Content.ReadAsStringAsync());

            var script = await this.client.GetStringAsync("/Resources/PrivobexLib/ah.js");
            Assert.Contains("TriggerBlockedPostBack", script);
        }

        [Fact]
        public async Task PostBackWithoutTheAntiCsrfTokenIsRefused()
        {
            // The flag is global to the shared host, so it is reset in finally, and the other
            // postback tests then run without needing a token.
            Privobex.Web.Security.AntiCsrfContext.EnableAntiCsrfTokenValidation = true;
            try
            {
                // PostBackAsync copies the __AhCsrf token from the page, so a normal postback
                // still succeeds while validation is on.
                Assert.Contains("Saved Zed", await this.PostBackAsync("/test/form", "Zed"));

                // Posts only an event target and no __AhCsrf field, which must be answered with
                // 400.
                var forged = await this.client.PostAsync("/test/form", new FormUrlEncodedContent(new Dictionary<string, string> { ["__AhEventTarget"] = "ahc2" }));
                Assert.Equal(HttpStatusCode.BadRequest, forged.StatusCode);
            }
            finally
            {
                Privobex.Web.Security.AntiCsrfContext.EnableAntiCsrfTokenValidation = false;
            }
        }

        [Fact]
        public async Task ApiKeyHandlerFindsTheKeyAndLogsTheRequest()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/test/api") { Content = new StringContent("payload") };
            // The key goes in the X-ApiKey header here and in the key query argument below, and
            // the handler must accept either.
            request.Headers.Add("X-ApiKey", "k1");
            var response = await this.client.SendAsync(request);
            Assert.Equal("as bob", await response.Content.ReadAsStringAsync());
            // Logged is static and keeps growing, so the test looks for any matching entry rather
            // than the last one; the entry must hold both bodies and the 200 status.
            Assert.Contains(KeyedApiHandler.Logged, l => l.ApiKey == "k1" && System.Text.Encoding.UTF8.GetString(l.RequestBody) == "payload" && System.Text.Encoding.UTF8.GetString(l.ResponseBody) == "as bob" && l.ResponseStatusCode == 200);

            response = await this.client.PostAsync("/test/api?key=nope", null);
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal("Unknown key nope", await response.Content.ReadAsStringAsync());
            // A GET with a known key is refused with 405 by the method check.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await this.client.GetAsync("/test/api?key=k1")).StatusCode);
        }

        [Fact]
        public async Task NativeJsonApiCallsTheNamedProcedure()
        {
            // The procedure name comes from the path after /api/json, and the JSON body supplies
            // its arguments by name, so 2 and 40 give 42.
            var response = await this.client.PostAsync("/api/json/Sum?key=native", new StringContent("{\"a\":2,\"b\":40}", System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal("42", await response.Content.ReadAsStringAsync());

            // Secret exists but is internal, so it is not found; Sum with the plain key is found
            // but forbidden because that key doesn't allow the native API.
            Assert.Equal(HttpStatusCode.NotFound, (await this.client.GetAsync("/api/json/Secret?key=native")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await this.client.GetAsync("/api/json/Sum?key=plain&a=1&b=2")).StatusCode);
        }

        [Fact]
        public async Task ExtensionEditorShowsAndWritesBackTheProperties()
        {
            var page = await this.client.GetStringAsync("/test/editor");
            Assert.Contains("Thing name:", page);
            // There is one input per Persistent property of Thing, and the posted values below
            // assume the order Name, Count, Enabled.
            var names = Regex.Matches(page, "<input type=\"(?:text|checkbox)\" [^>]*name=\"([^\"]+)\"");
            Assert.Equal(3, names.Count);
            Assert.Contains("value=\"first\"", page);

            var button = Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>Save</a>").Groups[1].Value;
            var response = await this.client.PostAsync("/test/editor", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                [names[0].Groups[1].Value] = "second",
                [names[1].Groups[1].Value] = "5",
                [names[2].Groups[1].Value] = "checked",
                ["__AhEventTarget"] = button
            }));
            var html = await response.Content.ReadAsStringAsync();
            Assert.Contains("Saved second 5 True", html);
        }

        /// <summary>Loads the form page, types the value into its input and presses its button.</summary>
        private async Task<string> PostBackAsync(string url, string typed)
        {
            var page = await this.client.GetStringAsync(url);
            // Takes the first text input and the Save link, since the form page has one of each.
            var input = Regex.Match(page, "<input type=\"text\" [^>]*name=\"([^\"]+)\"").Groups[1].Value;
            var button = Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>Save</a>").Groups[1].Value;
            Assert.NotEqual("", input);
            Assert.NotEqual("", button);
            var fields = new Dictionary<string, string> { [input] = typed, ["__AhEventTarget"] = button };
            // The token is copied only when the page renders one, so the helper works whether
            // validation is on or off.
            var token = Regex.Match(page, "name=\"__AhCsrf\" value=\"([^\"]+)\"");
            if (token.Success)
                fields["__AhCsrf"] = token.Groups[1].Value;
            var response = await this.client.PostAsync(url, new FormUrlEncodedContent(fields));
            // Every postback through the helper must answer 200, so a refused postback fails the
            // calling test here.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }
    }
}
