/*
 * xUnit starts this fixture through IAsyncLifetime: it builds a web application, registers the
 * framework services and its HTTP module, and hands tests an HttpClient aimed at the address the
 * server actually bound. On the first request the module resets dynamic handling and registers
 * this assembly's delegate handlers, the generated page-free handler and the static resource
 * handler. On each request it binds the handler's arguments once a handler is mapped.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Xunit;

namespace Privobex.Web.Tests
{
    /// <summary>A Kestrel host on 127.0.0.1 (a free port) serving this assembly's test pages through the framework.</summary>
    public sealed partial class TestHost : IAsyncLifetime
    {
        private WebApplication app;

        public HttpClient Client { get; private set; }

        public async Task InitializeAsync()
        {
            var builder = WebApplication.CreateBuilder();
            // The real port is only known once the server has started, so the address is read from
            // the server's address feature after StartAsync.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            builder.Services.AddPrivobexWeb();
            this.app = builder.Build();
            this.app.UsePrivobexHttpModule<TestModule>();
            await this.app.StartAsync();
            var address = this.app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            // Redirects are not followed, so tests can read the redirect status and Location
            // header themselves.
            this.Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(address) };
        }

        public async Task DisposeAsync()
        {
            // Client is still null if InitializeAsync stopped before creating it.
            this.Client?.Dispose();
            await this.app.StopAsync();
            await this.app.DisposeAsync();
        }

        private sealed partial class TestModule : PrivobexHttpModule
        {
            protected override Task BeginFirstRequestAsync(AhHttpApplication app)
            {
                DynamicHttpHandling.Reset();
                DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(TestModule).Assembly);
                DynamicHttpHandling.AddHandler(CreatePageFreeHandler());
                DynamicHttpHandling.AddHandler(AhStaticResourceHandler.CreateDefault<TestModule>());
                return Task.CompletedTask;
            }

            [GeneratedPageFreeHandler]
            private static partial Handler CreatePageFreeHandler();

            protected override Task PostMapRequestHandlerAsync(AhHttpApplication app)
            {
                // This runs after the handler is mapped, so the handler instance exists and its
                // argument properties are filled before it processes the request; the tests expect
                // a missing required value or an unreadable one to give 400.
                Privobex.Web.HttpArgs.HttpArgumentProvider.InitializeArguments(app.Context.Handler, app.Context);
                return base.PostMapRequestHandlerAsync(app);
            }
        }
    }
}
