using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>
    /// The one host of 004's tests: Kestrel on 127.0.0.1 serving the web application through its own
    /// <see cref="BuildMasterHttpModule"/>, on a throwaway database with the schema applied and a built-in
    /// administrator (Admin/Admin), and the home page's news from the news feed's stand-in. Without a licence key, licensed pages send the user to the licensing page;
    /// a test that needs to be behind that check asks for it with <see cref="CreateBehindLicenceCheckClient"/>.
    /// </summary>
    public sealed class TestHost : IAsyncLifetime
    {
        private const string BehindLicenceCheckHeader = "X-Test-Behind-Licence-Check";
        private Microsoft.AspNetCore.Builder.WebApplication app;
        private StandIn newsFeed;

        /// <summary>The one item of the news feed's stand-in, which the home page shows.</summary>
        public const string NewsTitle = "Deployment windows in the new year";

        public TestDatabase Database { get; } = new();
        public Uri BaseAddress { get; private set; }

        public async Task InitializeAsync()
        {
            await this.Database.InitializeAsync();
            await this.Database.ApplyAllScriptsAsync();
            CreateAdministrator();

            var news = Path.Combine(this.Database.DataDirectory, "news.txt");
            File.WriteAllText(news, "2026-12-01|" + NewsTitle + "|http://127.0.0.1/news/1");
            this.newsFeed = await StandIn.StartAsync("NewsFeedStandIn", "--items", news);
            BuildMasterConfig.ServiceUrls.PrivobexNewsRss = this.newsFeed.Url + "/";

            var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            builder.Services.AddPrivobexWeb();
            this.app = builder.Build();
            var behind = new BehindLicenceCheckModule();
            this.app.Use((context, next) => context.Request.Headers.ContainsKey(BehindLicenceCheckHeader) ? behind.ProcessRequestAsync(context) : next(context));
            this.app.UsePrivobexHttpModule<BuildMasterHttpModule>();
            await this.app.StartAsync();
            this.BaseAddress = new Uri(this.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First());

            // the module's first request configures the handlers that both modules use
            using var client = this.CreateClient();
            await client.GetAsync("/");
        }

        public async Task DisposeAsync()
        {
            await this.app.StopAsync();
            await this.app.DisposeAsync();
            this.newsFeed.Dispose();
            await this.Database.DisposeAsync();
        }

        /// <summary>A browser of its own (its own cookies) that follows no redirects.</summary>
        public HttpClient CreateClient() => new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = this.BaseAddress };

        /// <summary>
        /// A browser whose requests go through the tests' own module: the administrator is the user and
        /// no licence is checked. Product code never passes the check; only a test reaches behind it.
        /// </summary>
        public HttpClient CreateBehindLicenceCheckClient()
        {
            var client = this.CreateClient();
            client.DefaultRequestHeaders.Add(BehindLicenceCheckHeader, "1");
            return client;
        }

        /// <summary>Loads the page, fills its text, password and checkbox inputs in order and presses the link with the text <paramref name="button"/>.</summary>
        public static async Task<HttpResponseMessage> PostBackAsync(HttpClient client, string url, string button, params string[] inputValues)
        {
            var page = await client.GetStringAsync(url);
            var inputs = Regex.Matches(page, "<input type=\"(?:text|password|checkbox)\" [^>]*name=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            var fields = inputs.Zip(inputValues).ToDictionary(p => p.First, p => p.Second);
            fields["__AhEventTarget"] = Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>" + Regex.Escape(button) + "</a>").Groups[1].Value;
            var token = Regex.Match(page, "name=\"__AhCsrf\" value=\"([^\"]+)\"");
            if (token.Success)
                fields["__AhCsrf"] = token.Groups[1].Value;
            return await client.PostAsync(url, new FormUrlEncodedContent(fields));
        }

        /// <summary>A browser with the administrator signed in through the log-in page.</summary>
        public async Task<HttpClient> SignInAdministratorAsync()
        {
            var client = this.CreateClient();
            var response = await PostBackAsync(client, "/log-in", "Log In", "Admin", "Admin");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return client;
        }

        /// <summary>The built-in Admin user, with the password Admin, in the Administrators group that may do every task.</summary>
        private static void CreateAdministrator()
        {
            DB.Users_CreateGroup("Administrators");
            DB.Users_CreateOrUpdateUser("Admin", "Admin", null, "<groups><group>Administrators</group></groups>");
            BuiltInDirectory.SetPassword("Admin", "Admin");
            var role = DB.Security_CreateOrUpdateRole(null, "Administer", "Every task.", string.Join(",", DB.Security_GetTasks().Select(t => t.Task_Id)));
            DB.Security_AddPrivilege(null, "Administrators", "G", role, null, null, null, "G");
        }

        private sealed class BehindLicenceCheckModule : PrivobexHttpModule
        {
            private readonly Lazy<IUserDirectoryUser> administrator = new(() => WebSecurity.GetUser("Admin", "Admin"));

            protected override Task AuthenticateRequestAsync(AhHttpApplication app)
            {
                app.Context.User = MakePrincipal(this.administrator.Value.Name);
                return Task.CompletedTask;
            }

            protected override Task AuthorizeRequestAsync(AhHttpApplication app)
            {
                WebUserContext.SetUser(this.administrator.Value);
                app.Context.Items["BuildMasterUserInfo"] = this.administrator.Value;
                return Task.CompletedTask;
            }

            protected override Task PostMapRequestHandlerAsync(AhHttpApplication app)
            {
                HttpArgumentProvider.InitializeArguments(app.Context.Handler, app.Context);
                return Task.CompletedTask;
            }
        }
    }

    [CollectionDefinition("WebApplication", DisableParallelization = true)]
    public sealed class WebApplicationCollection : ICollectionFixture<TestHost>
    {
    }
}
