/*
 * Adapts the ASP.NET Core pipeline to a staged module: the hosting extensions register cookie
 * sign-in and hand every request to one shared module instance's ProcessRequestAsync. That method
 * wraps the native context and runs a first-request hook once, under a lock. RunStagesAsync then
 * walks begin, handler lookup, authenticate, authorize, post-map and the handler, stopping as soon
 * as a stage completes the response. An exception is stored on the context and given to
 * ErrorAsync; if the module leaves it unanswered, a plain-text error is written or, once the
 * response has started, the exception is rethrown.
 */
using System;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Privobex.Web.Handlers;
using Privobex.Web.Security;

namespace Privobex.Web
{
    /// <summary>
    /// Runs each request through the hooks in the order a web application expects:
    /// first request, begin, map handler, authenticate, authorize, post-map, handler, end; errors go to <see cref="ErrorAsync"/>.
    /// </summary>
    public abstract class PrivobexHttpModule
    {
        /// <summary>
        /// A one-slot lock, so only one request runs BeginFirstRequestAsync while the others wait
        /// for it to finish.
        /// </summary>
        private readonly SemaphoreSlim firstRequestLock = new(1, 1);
        /// <summary>
        /// Volatile so that the unlocked check in ProcessRequestAsync sees the flag as soon as
        /// another thread sets it.
        /// </summary>
        private volatile bool firstRequestDone;

        protected virtual bool IntegratedAuthenticationEnabled => false;

        protected virtual Task BeginFirstRequestAsync(AhHttpApplication app) => Task.CompletedTask;
        protected virtual Task BeginRequestAsync(AhHttpApplication app) => Task.CompletedTask;
        protected virtual Task AuthenticateRequestAsync(AhHttpApplication app) => Task.CompletedTask;
        protected virtual Task AuthorizeRequestAsync(AhHttpApplication app) => Task.CompletedTask;
        protected virtual Task PostMapRequestHandlerAsync(AhHttpApplication app) => Task.CompletedTask;
        protected virtual Task EndRequestAsync(AhHttpApplication app) => Task.CompletedTask;
        protected virtual Task ErrorAsync(AhHttpApplication app) => Task.CompletedTask;

        /// <summary>A signed-in principal of this name.</summary>
        protected static IPrincipal MakePrincipal(string userName)
            => new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, userName)], AhAuthentication.Scheme));

        /// <summary>True when the request carries a valid forms sign-in cookie; its user is then the request's user.</summary>
        protected static bool AttemptFormsAuthentication(AhHttpContext context)
            => context.User?.Identity is { IsAuthenticated: true, AuthenticationType: AhAuthentication.Scheme } identity && !string.IsNullOrEmpty(identity.Name);

        /// <summary>The user name of an integrated (Windows) logon, or null when it is not used.</summary>
        protected virtual string GetIntegratedAuthenticationUserName(AhHttpApplication app, string logonUser) => logonUser;

        public async Task ProcessRequestAsync(HttpContext nativeContext)
        {
            // pages, handlers and the API models read and write the body synchronously, as the framework's handlers always could
            if (nativeContext.Features.Get<IHttpBodyControlFeature>() is { } body)
                body.AllowSynchronousIO = true;
            var context = new AhHttpContext(nativeContext);
            // Set before any hook runs so hooks and handlers can reach the context; the finally
            // block clears it even when an error is rethrown.
            AhHttpContext.Current = context;
            var app = new AhHttpApplication(context);
            try
            {
                try
                {
                    // Double-checked: this check skips the lock after startup, and the inner check
                    // stops a request that waited from running the hook a second time. If the hook
                    // throws, the flag stays false, so the next request tries again.
                    if (!this.firstRequestDone)
                    {
                        await this.firstRequestLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            if (!this.firstRequestDone)
                            {
                                await this.BeginFirstRequestAsync(app).ConfigureAwait(false);
                                this.firstRequestDone = true;
                            }
                        }
                        finally
                        {
                            this.firstRequestLock.Release();
                        }
                    }

                    await this.RunStagesAsync(app).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // ErrorAsync reads the exception from here; setting it back to null marks the
                    // error as handled.
                    context.Error = ex;
                    await this.ErrorAsync(app).ConfigureAwait(false);
                    // an error that the module answered with a redirect (or ended otherwise) is handled
                    if (context.Error != null && !context.Response.IsCompleted)
                    {
                        // Headers and status can no longer change once sent, so the exception goes
                        // up to the host instead.
                        if (nativeContext.Response.HasStarted)
                            throw;
                        context.Response.Clear();
                        // Writes context.Error, which is whatever ErrorAsync left there, not
                        // necessarily the exception that was caught.
                        WriteTextException(context.Response, context.Error);
                    }
                }

                // Also runs when a stage ended the response early and after a handled error, but
                // not when the exception was rethrown.
                await this.EndRequestAsync(app).ConfigureAwait(false);
                await context.Response.FlushToClientAsync().ConfigureAwait(false);
            }
            finally
            {
                AhHttpContext.Current = null;
            }
        }

        private async Task RunStagesAsync(AhHttpApplication app)
        {
            var context = app.Context;
            await this.BeginRequestAsync(app).ConfigureAwait(false);
            if (context.Response.IsCompleted)
                return;

            // The handler is mapped before authentication so the later hooks can inspect it; it
            // may be null here.
            context.Handler = DynamicHttpHandling.GetHandler(context);

            await this.AuthenticateRequestAsync(app).ConfigureAwait(false);
            // A 401 set during authentication also stops the request, such as the status the
            // cookie scheme sets in place of a login redirect.
            if (context.Response.IsCompleted || context.Response.StatusCode == 401)
                return;
            await this.AuthorizeRequestAsync(app).ConfigureAwait(false);
            if (context.Response.IsCompleted)
                return;
            await this.PostMapRequestHandlerAsync(app).ConfigureAwait(false);
            if (context.Response.IsCompleted)
                return;

            // Checked only after the hooks, so a hook can still answer or redirect a request with
            // no handler. The 404 carried here becomes the status in WriteTextException.
            if (context.Handler == null)
                throw new HttpException(404, "There is no page or resource at " + context.Request.Path);

            await context.Handler.ProcessRequestAsync(context).ConfigureAwait(false);
        }

        /// <summary>True when the handler's errors go to the client as plain text: AJAX methods and handlers or methods marked <see cref="WriteExceptionsAsTextAttribute"/>.</summary>
        public static bool ShouldWriteExceptionAsText(IHttpAsyncHandler handler)
        {
            if (handler == null)
                return false;
            // Any delegating handler counts, whatever its attributes.
            if (handler is IDelegatingHttpHandler d)
                return true;
            // Inherited attributes are included, so subclasses of a marked handler write text too.
            return handler.GetType().IsDefined(typeof(WriteExceptionsAsTextAttribute), true);
        }

        public static void WriteTextException(AhHttpResponse response, Exception ex)
        {
            // An HttpException keeps its code (404 for a missing handler); any other exception
            // becomes 500.
            response.StatusCode = ex is HttpException hex ? hex.HttpCode : 500;
            response.ContentType = "text/plain; charset=utf-8";
            response.Write(ex.Message);
        }
    }

    public static class PrivobexWebHostingExtensions
    {
        /// <summary>Adds what the framework needs: cookie sign-in under <see cref="AhAuthentication.FormsCookieName"/>.</summary>
        public static IServiceCollection AddPrivobexWeb(this IServiceCollection services)
        {
            services.AddHttpClient();
            services.AddAuthentication(AhAuthentication.Scheme).AddCookie(AhAuthentication.Scheme, o =>
            {
                o.Cookie.Name = AhAuthentication.FormsCookieName;
                o.Cookie.HttpOnly = true;
                // Answers an unauthenticated challenge with 401 rather than a redirect to a login
                // page.
                o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = 401; return Task.CompletedTask; };
            });
            return services;
        }

        /// <summary>Sends every request through a module of type <typeparamref name="TModule"/> (made with the host's services).</summary>
        public static IApplicationBuilder UsePrivobexHttpModule<TModule>(this IApplicationBuilder app)
            where TModule : PrivobexHttpModule
        {
            // Constructor parameters of the module are resolved from the application's services.
            var module = ActivatorUtilities.CreateInstance<TModule>(app.ApplicationServices);
            return app.UsePrivobexHttpModule(module);
        }

        public static IApplicationBuilder UsePrivobexHttpModule(this IApplicationBuilder app, PrivobexHttpModule module)
        {
            var lifetime = app.ApplicationServices.GetService<IHostApplicationLifetime>();
            // Left unchanged when no host lifetime service is registered.
            if (lifetime != null)
                AhHostingEnvironment.StopToken = lifetime.ApplicationStopping;

            // Must come before Run so context.User is filled in before the module, which
            // AttemptFormsAuthentication depends on.
            app.UseAuthentication();
            // Terminal: this module answers every request, and no middleware added after it runs.
            app.Run(module.ProcessRequestAsync);
            return app;
        }
    }
}
