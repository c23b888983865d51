/*
 * Runs the web application's request pipeline: one-time startup, authentication, authorization,
 * privilege and license checks, error pages and request metrics. BeginFirstRequestAsync configures
 * the database, extensions, the SDK and dynamic HTTP handlers once, and several steps are skipped
 * when DatabaseMan.DatabaseUninclused is true. For each request, AuthenticateRequestAsync sets
 * Context.User, AuthorizeRequestAsync turns it into a directory user, and
 * PostMapRequestHandlerAsync validates privileges and then the license, replacing the handler with
 * a redirect when a check fails. A RequestEventMetric stored in Context.Items under its type is
 * created in BeginRequestAsync, gets the handler name after mapping, and is written in
 * EndRequestAsync. Exceptions from these stages reach ErrorAsync, which redirects, writes plain
 * text or renders an error page.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Garvatec.Agent.Metrics;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.PlanExecuter;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.BuildMaster.Web.WebApplication.Pages.Error;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Security;
using static Privobex.Security.UserContext;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

#nullable disable

namespace Privobex.BuildMaster.Web.WebApplication
{
    internal sealed partial class BuildMasterHttpModule : PrivobexHttpModule
    {
        /// <summary>
        /// Supplied by the constructor and handed to BuildMasterSdkConfig.Initialize during the
        /// first request.
        /// </summary>
        private readonly IHttpClientFactory httpClientFactory;

        /// <summary>
        /// URL pattern that identifies project filters. Because only web applications 
        /// can filter by project, this is implemented by the web application only.
        /// </summary>
        public static readonly Regex ApplicationIdRegex = new(@"^/applications/(?<1>[0-9]+)(?<2>.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads the assembly file's last write time only once, on the first access of Value.
        /// </summary>
        private static readonly Lazy<DateTime> assemblyLastWriteTime = new(() => File.GetLastWriteTime(typeof(BuildMasterHttpModule).Assembly.Location));
        /// <summary>
        /// Maps each raw logon user string to the parsed user name. GetOrAdd runs the parse once
        /// per distinct string and keeps the result, null included, for the life of the process.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> logonUserCache = new();

        /// <summary>
        /// One shared principal named "Anonymous". It is assigned to requests that need no
        /// authentication and to all requests while the database is unavailable.
        /// </summary>
        private static readonly IPrincipal UnknownPrincipal = MakePrincipal("Anonymous");

        public BuildMasterHttpModule(IHttpClientFactory httpClientFactory)
        {
            this.httpClientFactory = httpClientFactory;
        }

        protected override bool IntegratedAuthenticationEnabled => BuildMasterConfig.Web.IntegratedAuthenticationEnabled;

        /// <summary>
        /// Runs once before the first request is served. The step order matters: the connection is
        /// checked first, and the extension and Loupe setup, node registration, proxy and plan
        /// validator run only when DatabaseMan.DatabaseUninclused is false. SDK initialization and
        /// dynamic handler registration run in either case.
        /// </summary>
        protected override async Task BeginFirstRequestAsync(AhHttpApplication app)
        {
            EncryptionKey.PreferMachineKey = false;
            AntiCsrfContext.EnableAntiCsrfTokenValidation = true;

            // Every later branch of this method depends on DatabaseMan.DatabaseUninclused, so the
            // connection is checked before any of them runs.
            DatabaseMan.CheckConnection();

            if (!DatabaseMan.DatabaseUninclused)
            {
                if (BuildMasterConfig.Diagnostics.IsLoupeEnabled())
                {
                    // The last argument is passed as a method group rather than a value, so Loupe
                    // gets the IsLoupeEnabled check itself.
                    Loupe.Enable(
                        "BuildMaster",
                        "Web",
                        typeof(BuildMasterConfig).Assembly.GetName().Version,
                        BuildMasterConfig.Diagnostics.IsLoupeEnabled);
                }

                Logger.TryAddMessenger<DatabaseErrorMessenger>();

                ExtensionsManager.SetEnvironmentConfiguration(
                    BuildMasterConfig.Extensions.ExtensionsPath,
                    BuildMasterConfig.Extensions.CommonCachePath,
                    BuildMasterConfig.Extensions.BuiltInExtensionsPath
                );
                // Query-string arguments that name a type are resolved through the extensions
                // manager, so types from loaded extensions can be found as well.
                QualifiedTypeQueryStringArgumentAttribute.FindLoadedType = Privobex.Extensibility.PrivobexExtensionsManager.GetPossiblyExtensibleType;
            }

            BuildMasterSdkConfig.Initialize(this.httpClientFactory);

            if (!DatabaseMan.DatabaseUninclused)
            {
                try
                {
                    // Any failure while extensions initialize is swallowed, so startup continues
                    // even if extensions fail to load.
                    await ExtensionsManager.WaitForInitializationAsync();
                }
                catch
                {
                }

                // Starts the periodic web node registration in RegisterWebNodeAsync on a
                // background work item. The first request does not wait for it.
                AhHostingEnvironment.QueueBackgroundWorkItem(RegisterWebNodeAsync);
            }

            ConfigureDyanmicHttpHandling();

            if (!DatabaseMan.DatabaseUninclused)
            {
                BuildMasterConfig.Proxy.ConfigureProxy();
                GlobalBuildMasterPlanValidator.Initialize();
            }
        }
        /// <summary>
        /// Returns null for an empty logon user or when the mapped handler opts out of integrated
        /// authentication. Otherwise it returns the cached parse result, which is itself null when
        /// WebSecurity.TryParseLogonUser yields no user.
        /// </summary>
        protected override string GetIntegratedAuthenticationUserName(AhHttpApplication app, string logonUser)
        {
            if (string.IsNullOrEmpty(logonUser))
                return null;

            // don't use integrated authentication for handlers marked to skip it
            if (app.Context?.Handler?.GetType() is { } handlerType
                && (Attribute.IsDefined(handlerType, typeof(SkipIntegratedAuthenticationAttribute))
                || (app.Context.Handler is IDelegatingHttpHandler deleg && Attribute.IsDefined(deleg.Method?.DeclaringType, typeof(SkipIntegratedAuthenticationAttribute)))))
            {
                return null;
            }

            // Example: a logon user string seen for the second time returns the name stored on the
            // first call, with no new parse.
            return logonUserCache.GetOrAdd(logonUser, u => WebSecurity.TryParseLogonUser(u)?.Name);
        }

        /// <summary>
        /// Sets Context.User for the request; AuthorizeRequestAsync reads it later. A successful
        /// forms sign-in ends the method at once. Otherwise integrated authentication may apply,
        /// and finally the handler's own authentication requirement can downgrade the user to the
        /// anonymous principal.
        /// </summary>
        protected override Task AuthenticateRequestAsync(AhHttpApplication app)
        {
            if (DatabaseMan.DatabaseUninclused)
            {
                app.Context.User = UnknownPrincipal;
                return Task.CompletedTask;
            }

            // the logon user may be stored explicitly instead of HttpContext.User.Identity.Name if user verification is in progress
            var originalLogonUser = app.Context.Items["ORIGINAL_LOGON_USER"]?.ToString();
            // When forms authentication reports success, no integrated or handler-based logic runs
            // for this request.
            if (AttemptFormsAuthentication(app.Context))
                return Task.CompletedTask;

            var handler = app.Context.Handler;
            if (this.IntegratedAuthenticationEnabled)
            {
                // The 401 applies only when the handler is a SimplePageBase, integrated
                // authentication is the sole sign-in method, no logon user was stored, and the
                // anonymous user can perform at least one task.
                if (handler is SimplePageBase
                    && !BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled
                    && !BuildMasterConfig.Web.SAMLAuthenticationEnabled
                    && string.IsNullOrEmpty(originalLogonUser)
                    && CurrentTaskChecker.CanPerformAnyTask(UserDirectory.AnonymousUser))
                {
                    app.Context.User = UnknownPrincipal;
                    app.Context.Response.StatusCode = (int)HttpStatusCode.Unauthorized; /*HTTP 401*/
                    return Task.CompletedTask;
                }

                // The log-in, log-off and integrated-authentication toggle pages are excluded, so
                // a user can reach them without the stored logon user being applied.
                if (handler is not LogInPage
                    && handler is not LogOffPage
                    && handler is not ToggleIntegratedAuthenticationPage
                    && !string.IsNullOrEmpty(originalLogonUser))
                {
                    var username = GetIntegratedAuthenticationUserName(app, originalLogonUser);
                    if (username != null)
                    {
                        app.Context.User = MakePrincipal(username);
                        // Records in Context.Items that this request was authenticated through
                        // integrated authentication.
                        app.Context.Items["IntegratedAuthInclused"] = true;
                        return Task.CompletedTask;
                    }
                }
            }

            if (handler is not null)
            {
                // An IAuthenticationRequired answer takes precedence over the
                // AuthenticationNotRequired attribute. When it reports that authentication is
                // required, Context.User is left unchanged.
                if (handler is IAuthenticationRequired auth)
                {
                    if (!auth.AuthenticationRequired)
                        app.Context.User = UnknownPrincipal;
                }
                else if (Attribute.IsDefined(handler.GetType(), typeof(AuthenticationNotRequiredAttribute)))
                {
                    app.Context.User = UnknownPrincipal;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Maps Context.User to an IUserDirectoryUser, stores it in WebUserContext and under
        /// "BuildMasterUserInfo" in Context.Items, and redirects to log-in when the result lacks
        /// privileges. While the database is unavailable, or for paths accepted by
        /// SkipAuthentication, it stores the anonymous user and does nothing else.
        /// </summary>
        protected override Task AuthorizeRequestAsync(AhHttpApplication app)
        {
            if (DatabaseMan.DatabaseUninclused || SkipAuthentication(app.Context.Request.Url.AbsolutePath))
            {
                app.Context.Items["BuildMasterUserInfo"] = UserDirectory.AnonymousUser;
                return Task.CompletedTask;
            }

            IUserDirectoryUser user;
            // Unauthenticated requests and requests whose name equals the anonymous user's name
            // skip the user cache and become the anonymous user.
            if (!(app.Context?.User?.Identity?.IsAuthenticated ?? false) || app.Context.User.Identity.Name == UserDirectory.AnonymousUser.Name)
            {
                user = UserDirectory.AnonymousUser;
            }
            else
            {
                user = LoadUserFromCache(app);
                if (user == null)
                {
                    // A signed-in name with no cached user falls back to anonymous only if
                    // integrated authentication is on and anonymous can perform some task, or if
                    // the name is the literal "Uninclused".
                    if (this.IntegratedAuthenticationEnabled && CurrentTaskChecker.CanPerformAnyTask(UserDirectory.AnonymousUser))
                    {
                        user = UserDirectory.AnonymousUser;
                    }
                    else
                    {
                        if (app.Context.User.Identity.Name.Equals("Uninclused"))
                        {
                            user = UserDirectory.AnonymousUser;
                        }
                        else
                        {
                            // This exception is turned into a redirect to UserNotFoundErrorPage by
                            // ErrorAsync.
                            throw new UserNotFoundException(app.Context.User.Identity.Name);
                        }
                    }
                }
            }

            // The user is placed on WebUserContext before HasPrivileges is checked below, and the
            // same object is stored for later stages of the request.
            WebUserContext.SetUser(user);
            app.Context.Items["BuildMasterUserInfo"] = user;

            // redirect to the login page if anon user has insufficient privileges
            if (!WebUserContext.HasPrivileges())
            {
                app.Context.Response.Redirect(LogInPage.BuildUrl(true));
                return Task.CompletedTask;
            }

            // A non-anonymous user is added as a named user when no active named-user record is
            // returned for it and the current license key has a MaxUsers value.
            if (user != UserDirectory.AnonymousUser)
            {
                if (DB.Context.Default.Security_GetNamedUser(user.Name, active: true) is null
                    && BuildMaster.Licensing.LicensingInformation.Current.LicenseKey?.MaxUsers != null)
                {
                    DB.Context.Default.Security_AddNamedUser(user.Name);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Matches by case-insensitive prefix against the request's absolute path. For example,
        /// "/API/releases" and "/healthcheck" both match, but "/apix" does not, because the prefix
        /// is "/api/". AuthorizeRequestAsync and ValidateSecuredTasks both use it.
        /// </summary>
        public static bool SkipAuthentication(string url)
        {
            // log-on and errors don't require auth
            return url.StartsWith("/log-in", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/log-off", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/Errors/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/Resources/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/Pages/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/Controls/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/favicon.ico", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/TriggerBuild.ashx", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/trigger-build", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/Api.asmx", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/health", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/debug/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/0x44/BuildMaster.WebApplication/Privobex.BuildMaster.Web.WebApplication.Pages.LogInPage/LogIn", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/administration/security/built-in/change-password-login", StringComparison.OrdinalIgnoreCase)
                ;
        }

        /// <summary>
        /// Runs after the handler is chosen. A missing handler becomes a 404 error page. While the
        /// database is unavailable, handlers that need it are replaced. Otherwise arguments are
        /// bound, privileges are validated, and then the license is validated before the base
        /// implementation runs.
        /// </summary>
        protected override async Task PostMapRequestHandlerAsync(AhHttpApplication app)
        {
            var handler = app.Context.Handler;
            if (handler is null)
            {
                // A 404 is logged only at Debug level, with the URL, user and user agent.
                app.Context.Handler = new ErrorPage(new WebError(HttpStatusCode.NotFound, "Not Found",
                    new Exception("There is no page or resource at the URL you requested: " + app.Request.Url.AbsolutePath)));

                Logger.Log(MessageLevel.Debug, "An \"HTTP 404 Not Found\" occurred in the web application", "HTTP",
                    $"URL: {app.Context.Request.Url}\r\n" +
                    $"User: {AH.CoalesceString(app.Context.User?.Identity?.Name, "(unknown)")}\r\n" +
                    $"User Agent: {AH.CoalesceString(app.Context.Request.UserAgent, "(unknown)")}");
                return;
            }

            // Resource handlers and handlers marked DatabaseNotRequired keep running while the
            // database is unavailable.
            if (handler is not IHttpResourceHandler && DatabaseMan.DatabaseUninclused && !Attribute.IsDefined(handler.GetType(), typeof(DatabaseNotRequiredAttribute)))
            {
                // pages are redirected to the database page (or show the log of an import that runs), everything else gets a plain-text error
                if (handler is BuildMasterSimplePage)
                    app.Context.Handler = DatabaseImporter.Importing ? new DatabaseImportStatusHandler() : new RedirectHandler(Pages.Administration.Database.DatabaseUninclusedPage.BuildUrl());
                else
                    app.Context.Handler = new DatabaseOfflineApiHandler();
                return;
            }

            // The metric exists only when BeginRequestAsync created it under the same
            // Loupe.Enabled condition.
            RequestEventMetric metric = Loupe.Enabled
                ? app.Context.Items[RequestEventMetric.Key] as RequestEventMetric
                : null;
            if (metric != null)
            {
                metric.Handler = handler?.GetType().FullName;
            }

            // Handler arguments are bound before validation, so validators that read handler
            // properties, such as ApplicationId, see request values.
            HttpArgumentProvider.InitializeArguments(handler, app.Context);

            // The privilege check may replace Context.Handler with a redirect. The license check
            // that follows reads Context.Handler again, so it works on the replacement.
            ValidatePrivilegesAndRedirectIfInvalid(app, handler);
            await ValidateLicenseAndRedirectIfInvalidAsync(app);
            await base.PostMapRequestHandlerAsync(app);
        }

        /// <summary>
        /// Lets an IPrivilegesValidator handler check itself. Otherwise it checks
        /// SecuredTaskRequired attributes, and failures become redirects.
        /// </summary>
        private static void ValidatePrivilegesAndRedirectIfInvalid(AhHttpApplication app, IHttpAsyncHandler handler)
        {
            try
            {
                if (handler is IPrivilegesValidator validator)
                    validator.ValidatePrivileges();
                else
                    ValidateSecuredTasks(app, handler);
            }
            catch (SecuredTaskDeniedException) when (WebUserContext.IsAnonymous)
            {
                // Only an anonymous user is sent to log-in. For a signed-in user,
                // SecuredTaskDeniedException passes this clause and, on reaching ErrorAsync,
                // becomes a 403 error page.
                app.Context.Handler = new RedirectHandler(LogInPage.BuildUrl(true)).GetHttpHandler(new GetHandlerParams(app.Context, null, null, null));
            }
            catch (SecuredTaskValidationException ex)
            {
                // SecuredTaskValidationException is sealed and carries its own target, so any
                // validator can choose where the user is sent.
                app.Context.Handler = new RedirectHandler(ex.RedirectUrl).GetHttpHandler(new GetHandlerParams(app.Context, null, null, null));
            }
        }

        /// <summary>
        /// Throws through WebUserContext.ValidatePrivileges when any required secured task is
        /// denied. It does nothing for paths accepted by SkipAuthentication.
        /// </summary>
        private static void ValidateSecuredTasks(AhHttpApplication app, IHttpAsyncHandler handler)
        {
            if (SkipAuthentication(app.Context.Request.Url.AbsolutePath))
                return;

            // for delegating handlers, look for a method with an attribute (could be a handler or page controller action)
            if (handler is IDelegatingHttpHandler del)
            {
                var method = del.Method;
                // A method marked ForceManualTaskValidation gets no attribute checks here.
                if (method.GetCustomAttribute<ForceManualTaskValidationAttribute>() == null)
                {
                    // Method-level attributes replace class-level ones. The declaring type's
                    // attributes are used only when the method has none.
                    var attrs = method.GetCustomAttributes<SecuredTaskRequiredAttribute>();
                    if (!attrs.Any())
                        attrs = method.DeclaringType.GetCustomAttributes<SecuredTaskRequiredAttribute>();

                    foreach (var a in attrs)
                    {
                        // The environment comes from the query string first and falls back to the
                        // posted form value, so "?environmentId=3" wins over a form field with the
                        // same name.
                        int? environmentId = AH.ParseInt(app.Context.Request.QueryString["environmentId"])
                            ?? AH.ParseInt(app.Context.Request.Form["environmentId"]);

                        WebUserContext.ValidatePrivileges(environmentId: environmentId, task: (BuildMasterSecuredTask)a.Task);
                    }
                }
            }
            else
            {
                // for regular handlers, must be attached to the class of the handler
                var attrs = handler.GetType().GetCustomAttributes<SecuredTaskRequiredAttribute>();

                // The first interface the handler implements supplies the application id, checked
                // in this order: ISecuredByApplicationShim, ISecuredByApplication,
                // IApplicationHandler. With none of them, 0 is used. Example: a handler that
                // implements only IApplicationHandler and has ApplicationId.Id 12 is validated
                // with applicationId 12.
                int? applicationId = (handler as ISecuredByApplicationShim)?.ApplicationId
                    ?? (handler as ISecuredByApplication)?.ApplicationId.Id
                    ?? (handler as IApplicationHandler)?.ApplicationId.Id
                    ?? 0;
                // A handler that does not implement ISecuredByEnvironment is validated with
                // environment 0.
                int? envId = (handler as ISecuredByEnvironment)?.EnvironmentId ?? 0;

                foreach (var a in attrs)
                {
                    WebUserContext.ValidatePrivileges(task: (BuildMasterSecuredTask)a.Task, applicationId: applicationId, environmentId: envId);
                }
            }
        }

        /// <summary>
        /// Checks the license key, activation and compliance. Only LicensingException, including
        /// any type derived from it, is turned into a redirect to the licensing overview page.
        /// </summary>
        private static async Task ValidateLicenseAndRedirectIfInvalidAsync(AhHttpApplication app)
        {
            var path = app.Context.Request.Url.AbsolutePath;
            // Static assets under these prefixes skip all license checks, regardless of the
            // handler.
            if (path.EndsWith("/favicon.ico", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/resources/", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/pages", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/controls", StringComparison.OrdinalIgnoreCase)
            )
            {
                return;
            }

            var handler = app.Context.Handler;
            if (handler is null)
            {
                return;
            }
            else if (DatabaseMan.DatabaseUninclused)
            {
                return;
            }

            // A license is checked by default unless the handler is ILicenseable and reports
            // otherwise, or the type, the AJAX method or the page that declares it carries LicenseNotRequired.
            var checkLicense = (handler as ILicenseable)?.LicenseRequired ?? true;
            // Either the handler type or, for a delegating handler, the method or its declaring
            // type can carry LicenseNotRequired.
            if (Attribute.IsDefined(handler.GetType(), typeof(LicenseNotRequiredAttribute)) || (handler is IDelegatingHttpHandler del && (Attribute.IsDefined(del.Method, typeof(LicenseNotRequiredAttribute)) || Attribute.IsDefined(del.Method.DeclaringType, typeof(LicenseNotRequiredAttribute)))))
            {
                checkLicense = false;
            }

            try
            {
                var licenseInfo = LicensingInformation.Current;
                // An invalid or expired key throws only when a license is required. In both cases
                // the method returns here, so activation and compliance are not checked.
                if (!licenseInfo.IsLicenseKeyValid || licenseInfo.IsLicenseKeyExpired)
                {
                    if (checkLicense)
                        throw new LicensingException(licenseInfo.LicenseKeyStatusDescription);
                    return;
                }

                if (!licenseInfo.IsActivationCodeValid)
                {
                    try
                    {
                        // Auto-activation failures are logged and ignored. The license information
                        // is then read again, because activation may have changed it.
                        await LicensingInformation.AutoActivateAsync();
                    }
                    catch(Exception ex)
                    {
                        Logger.Log(MessageLevel.Error, "Unable to auto-activate license. Error was: " + ex.Message, "Activation", ex.StackTrace, ex);
                    }
                    licenseInfo = LicensingInformation.Current;
                }
                // Failed activation is tolerated during the activation grace period or within
                // seven days of adding the key; see IsLicenseKeyRecentlyAdded.
                if (!licenseInfo.IsActivationCodeValid && !licenseInfo.InActivationGracePeriod && (!IsLicenseKeyRecentlyAdded()))
                {
                    if (checkLicense)
                        throw new ActivationException(licenseInfo.ActivationCodeStatusDescription);
                }

                if (checkLicense)
                {
                    LicensingInformation.ValidateCompliance();
                }
            }
            catch (LicensingException)
            {
                app.Context.Handler = new RedirectHandler(Pages.Administration.Licensing.LicensingOverviewPage.BuildUrl()).GetHttpHandler(new GetHandlerParams(app.Context, null, null, null));
            }
        }

        /// <summary>
        /// Creates the per-request metric when Loupe is enabled and asks browsers that report the
        /// Trident engine to use their newest rendering mode.
        /// </summary>
        protected override Task BeginRequestAsync(AhHttpApplication app)
        {
            if (Loupe.Enabled)
            {
                app.Context.Items[RequestEventMetric.Key] = new RequestEventMetric(app.Context.Request.Url.AbsolutePath);
            }
            if (!string.IsNullOrEmpty(app.Request.UserAgent) && app.Request.UserAgent.Contains("Trident"))
            {
                app.Response.AddHeader("X-UA-Compatible", "IE=edge");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Completes the metric with the final status code and any request error before writing it,
        /// then defers to the base implementation.
        /// </summary>
        protected override Task EndRequestAsync(AhHttpApplication app)
        {
            if (Loupe.Enabled)
            {
                if (app.Context.Items[RequestEventMetric.Key] is RequestEventMetric metric)
                {
                    metric.StatusCode = app.Context.Response.StatusCode;
                    metric.Exception = app.Context.Error;
                    EventMetric.Write(metric);
                }
            }

            return base.EndRequestAsync(app);
        }

        /// <summary>
        /// Handles request errors in order: user directory, user-not-found and licensing errors
        /// redirect at once. Other errors are logged and then either written as text or shown
        /// through ErrorPage. If the error page itself fails, the error is cached and the browser
        /// is redirected to it by id.
        /// </summary>
        protected override async Task ErrorAsync(AhHttpApplication app)
        {
            var ex = app.Context.Error;
            if (ex == null)
                return; // no error?

            if (ex is UserDirectoryLoadException udle)
            {
                app.Context.Response.Redirect(Pages.Error.UserDirectoryErrorPage.BuildUrl(udle.Id, udle.Name));
                return;
            }

            if (ex is UserNotFoundException unf)
            {
                app.Context.Response.Redirect(Pages.Error.UserNotFoundErrorPage.BuildUrl(unf.UserName));
                return;
            }

            if (ex is LicensingException)
            {
                app.Context.Response.Redirect(Pages.Administration.Licensing.LicensingOverviewPage.BuildUrl());
                return;
            }

            // Exceptions thrown inside reflected calls arrive wrapped, so the inner exception is
            // logged and shown instead.
            if (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;

            LogHttpException(MessageLevel.Error, app, ex);

            if (PrivobexHttpModule.ShouldWriteExceptionAsText(app.Context.Handler))
            {
                try
                {
                    // Clear throws when headers are already sent. In that case the method returns
                    // without clearing the error or writing text.
                    app.Response.Clear();
                }
                catch
                {
                    // if headers have already been sent, we can't clear
                    return;
                }

                app.Context.Server.ClearError();
                PrivobexHttpModule.WriteTextException(app.Context.Response, ex);
                return;
            }

            // error stays null when the exception is not a secured-task denial and either the
            // database is unavailable or custom error pages are disabled. Nothing further is done
            // here in that case.
            WebError error = null;
            if (ex is SecuredTaskDeniedException secEx)
            {
                error = new WebError(
                    HttpStatusCode.Forbidden,
                    "Unauthorized Request",
                    new Exception("You are not authorized for the requested task (" + secEx.SecuredTaskName + ").", ex)
                );
            }
            else if (!DatabaseMan.DatabaseUninclused && BuildMasterConfig.Web.CustomErrorPageEnabled)
            {
                error = ex switch
                {
                    System.Security.SecurityException => new WebError(
                        HttpStatusCode.Forbidden, 
                        "Unauthorized Request", 
                        new Exception("You are not authorized for the requested action.", ex)
                    ),
                    HttpException hex => new WebError(
                        (HttpStatusCode)hex.HttpCode,
                        hex.Message,
                        ex
                    ),
                    _ => new WebError(
                        HttpStatusCode.InternalServerError,
                        "Server Error",
                        ex
                    ),
                };
            }

            if (error != null)
            {
                app.Context.Server.ClearError();

                try
                {
                    // this will send HTTP headers - if headers are already sent, we don't technically need to clear this
                    app.Response.Clear();

                    var handler = new ErrorPage(error);
                    await handler.ProcessRequestAsync(app.Context).ConfigureAwait(false);
                }
                catch (Exception redirectEx)
                {
                    // Both exceptions are logged. The page error is kept in WebErrorCache, and the
                    // id it returns becomes part of the redirect URL, so the error can still be
                    // shown.
                    Logger.Log(MessageLevel.Error, "Error displaying error page: " + redirectEx.Message, "Web", $"Original Exception:\r\n{ex}\r\n\r\nInner Exception:\r\n{redirectEx}", redirectEx);

                    string logId = WebErrorCache.Add(error);
                    app.Response.Redirect(ErrorPage.BuildUrl(logId));
                }
            }
        }

        /// <summary>
        /// Registers the assemblies searched for delegate handlers, then the resource, page-free,
        /// favicon, static resource and legacy artifact handlers. It runs during the first request
        /// whether or not the database is available.
        /// </summary>
        private static void ConfigureDyanmicHttpHandling()
        {
            DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(BuildMasterHttpModule).Assembly);
            DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(BuildMasterSdkConfig).Assembly);
            DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(SDK).Assembly);
            DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(ScheduledJobMonitor).Assembly);
            DynamicHttpHandling.AddHandler(new MappedResourceHandler());
            DynamicHttpHandling.AddHandler(new BuildMasterPageFreeHandler(CreatePageFreeHandler()));
            // Only the exact path "/favicon.ico" redirects to the copy under Resources.
            DynamicHttpHandling.AddHandler(p => p.Url == "/favicon.ico", new RedirectHandler("/Resources/Images/favicon.ico", true));
            DynamicHttpHandling.AddHandler(AhStaticResourceHandler.CreateDefault<BuildMasterHttpModule>());
            // Both the literal "+" and its URL-encoded "%2B" spelling of the artifact download
            // path are matched and redirected to "/artifacts/download".
            DynamicHttpHandling.AddHandler(
                p => p.Url.StartsWith("/0x44/BuildMaster/Privobex.BuildMaster.Web.WUtil+Builds/DownloadArtifact")
                    || p.Url.StartsWith("/0x44/BuildMaster/Privobex.BuildMaster.Web.WUtil%2BBuilds/DownloadArtifact"),
                new RedirectHandler("/artifacts/download", true, true));
        }

        /// <summary>
        /// Returns the anonymous user for a blank or anonymous name without touching the cache. A
        /// null from WebSecurity.LoadCachedUser is passed back, and AuthorizeRequestAsync handles
        /// it.
        /// </summary>
        private static IUserDirectoryUser LoadUserFromCache(AhHttpApplication app)
        {
            if (string.IsNullOrWhiteSpace(app.Context.User?.Identity?.Name) || app.Context.User.Identity.Name == UserDirectory.AnonymousUser.Name)
                return UserDirectory.AnonymousUser;

            return WebSecurity.LoadCachedUser(app.Context);
        }

        /// <summary>
        /// Logs at the given level with the URL, referrer, user, user agent and stack trace,
        /// replacing missing values with placeholders.
        /// </summary>
        private static void LogHttpException(MessageLevel level, AhHttpApplication app, Exception ex)
        {
            Logger.Log(level, "An error occurred in the web application: " + ex.Message, "HTTP",
                $"URL: {app.Context.Request.Url}\r\n" +
                $"Referrer: {app.Context.Request.UrlReferrer?.ToString() ?? "(not set)"}\r\n" +
                $"User: {AH.CoalesceString(app.Context.User?.Identity?.Name, "(unknown)")}\r\n" +
                $"User Agent: {AH.CoalesceString(app.Context.Request.UserAgent, "(unknown)")}\r\n" +
                $"Stack trace: {ex.StackTrace}",
                ex);
        }

        /// <summary>
        /// Refreshes the web node's cluster id every five minutes until stopped. Refresh failures
        /// are swallowed, so the loop continues. Cancelling the token ends the delay and so ends
        /// the loop.
        /// </summary>
        private static async Task RegisterWebNodeAsync(CancellationToken stopToken)
        {
            while (!stopToken.IsCancellationRequested)
            {
                try
                {
                    await ClusterNodeConfiguration.GetOrUpdateWebId(true).ConfigureAwait(false);
                }
                catch
                {
                }

                await Task.Delay(new TimeSpan(0, 5, 0), stopToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// CallerFilePath fills in the path of this source file at the call site, so the result is
        /// the directory that contains it.
        /// </summary>
        private static ReadOnlySpan<char> GetWebRoot([CallerFilePath] string filePath = null)
        {
            return Path.GetDirectoryName(filePath.AsSpan());
        }

        /// <summary>
        /// Supplies the handler that ConfigureDyanmicHttpHandling wraps in
        /// BuildMasterPageFreeHandler.
        /// </summary>
        [GeneratedPageFreeHandler]
        private static partial Handler CreatePageFreeHandler();

        /// <summary>
        /// Compares the elapsed time since KeyAddedDate against seven days. For example, a key
        /// added three days ago returns true, one added eight days ago returns false, and no
        /// recorded date returns false.
        /// </summary>
        internal static bool IsLicenseKeyRecentlyAdded()
        {
            var keyAddedDate = BuildMasterConfig.Licensing.KeyAddedDate;
            if (keyAddedDate.HasValue)
                return DateTime.UtcNow.Subtract(keyAddedDate.GetValueOrDefault()) < new TimeSpan(7, 0, 0, 0);

            return false;
        }

        /// <summary>
        /// Thrown by privilege validators to send the user to RedirectUrl.
        /// ValidatePrivilegesAndRedirectIfInvalid turns it into a redirect handler.
        /// </summary>
        internal sealed class SecuredTaskValidationException : Exception
        {
            public SecuredTaskValidationException(string redirectUrl)
            {
                this.RedirectUrl = redirectUrl;
            }

            public string RedirectUrl { get; }
        }

        /// <summary>
        /// Represents metrics for each BuildMaster request
        /// </summary>
        [EventMetric("Privobex", "Web", "Request")]
        private sealed class RequestEventMetric
        {
            /// <summary>
            /// The type object itself is the Context.Items key, so a string key cannot collide with
            /// it.
            /// </summary>
            public static readonly Type Key = typeof(RequestEventMetric);
            /// <summary>
            /// Starts timing when the metric is constructed in BeginRequestAsync, so Duration
            /// covers the request up to the moment it is read in EndRequestAsync.
            /// </summary>
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();

            public RequestEventMetric(string url) 
            {
                Url = url;
            }

            [EventMetricValue("StartTime", SummaryFunction.Count, null, Caption = "Start Time")]
            public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;

            [EventMetricValue("Url", SummaryFunction.Count, null, Caption = "URL")]
            public string Url { get; }

            [EventMetricValue("Handler", SummaryFunction.Count, null)]
            public string Handler { get; set; }

            [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
            public TimeSpan Duration => this.stopwatch.Elapsed;

            [EventMetricValue("Exception", SummaryFunction.Count, null)]
            public Exception Exception { get; set; }

            /// <summary>
            /// Gets or sets the status code for the page. Is only set after the request.
            /// </summary>
            [EventMetricValue("StatusCode", SummaryFunction.Count, null, Caption = "HTTP Status Code")]
            public int StatusCode { get; set; }
        }

        /// <summary>
        /// Replaces non-page handlers while the database is unavailable. It answers 500 with plain
        /// text that includes the startup connection error message, or empty parentheses if there
        /// is none.
        /// </summary>
        private sealed class DatabaseOfflineApiHandler : SimpleHandler
        {
            protected override void ProcessRequest(AhHttpContext context)
            {
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                context.Response.Write("Failed to Connect to the Database (" + DatabaseMan.DatabaseError?.Message + ")\r\n\r\nThere was an error connecting to the database on startup, which means it could be offline or an issue with the connection string. Visit the ProGet UI to attempt to reconnect.");
            }
        }
    }
}
