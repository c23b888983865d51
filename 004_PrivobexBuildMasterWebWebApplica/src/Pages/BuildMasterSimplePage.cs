/*
 * Serves as the shared base for web pages. Construction puts icon and viewport tags in the head.
 * Stylesheets are picked from the modal and dark-mode flags, and the subclass builds its child
 * controls (async if it returns a task, otherwise sync) before base initialization runs. The class
 * also supplies the header pieces (notification bar, navigation bar, current-user text) and builds
 * page URLs, optionally prefixed with an application path segment. The product version text is
 * computed once per process and reused by every page.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.BuildMaster.WebApplication.Controls;
using Privobex.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Error;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web;
using static Privobex.AH;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    internal abstract class BuildMasterSimplePage : SimplePageBase
    {
        /// <summary>
        /// Runs for every subclass instance, so each page gets these two head tags without adding
        /// them itself.
        /// </summary>
        protected BuildMasterSimplePage()
        {
            this.HeadContent.AddLiteral("<link rel=\"icon\" type=\"image/x-icon\" href=\"/Resources/Images/favicon.ico\" />", false);
            this.HeadContent.AddLiteral(" <meta name=\"viewport\" content=\"width=device-width, initial-scale = 1.0\"/> ", false);
        }

        public UserContext User => UserContext.Current;

        /// <summary>
        /// Hides the base property and turns a missing context into an InvalidOperationException
        /// with a clear message, so callers never receive null.
        /// </summary>
        public AhHttpContext Context => base.Context ?? throw new InvalidOperationException("Page HttpContext has not been set.");

        /// <summary>
        /// Order of inclusion: base resources, then the navigation script and header tab stylesheet
        /// on non-modal pages only, then the main stylesheet, then modal, dark-mode and combined
        /// modal-dark-mode sheets as the flags apply.
        /// </summary>
        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();

            if (!this.IsModal)
            {
                this.IncludeClientResource(WebResources.inedobm_appnav2);
                this.IncludeClientResource(new StylesheetResource(typeof(WebResources).Assembly, "/Controls/CoreLayout/HeaderApplicationTab.cs.css"));
            }

            this.IncludeClientResource(WebResources.buildmaster_css);

            if (this.IsModal)
            {
                this.IncludeClientResource(WebResources.buildmaster_modal_css);
            }

            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(WebResources.buildmaster_darkmode_css);
                if (this.IsModal)
                {
                    this.IncludeClientResource(WebResources.buildmaster_modal_darkmode_css);
                }
            }
        }

        public override bool IsDarkModeEnabled => UserConfig.DarkMode;
        protected override string PageLanguage => "en";

        /// <summary>
        /// A null task is the signal to fall back to the synchronous hook. A subclass that returns
        /// a task from CreateChildControlsAsync never has CreateChildControls called. Either way,
        /// child controls exist before base initialization runs.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            Task c = this.CreateChildControlsAsync();
            if (c != null)
                await c;
            else
                this.CreateChildControls();

            await base.InitializeAsync();
        }

        protected virtual void CreateChildControls()
        {
        }

        protected override void Render(SlimHtmlTextWriter writer)
        {
            base.Render(writer);
        }

        /// <summary>
        /// Returning null rather than a completed task is what selects the synchronous path in
        /// InitializeAsync; overrides that want that path must keep returning null.
        /// </summary>
        protected virtual Task CreateChildControlsAsync()
        {
            return null;
        }
        /// <summary>
        /// The lazily built text is passed first to CoalesceString, and the base class text is the
        /// fallback.
        /// </summary>
        protected override string GetProductVersionText()
        {
            return AH.CoalesceString(productVersion.Value, base.GetProductVersionText());
        }
        public override ISimpleControl GetNotificationBar()
        {
            // When DatabaseMan.DatabaseUninclused is set, a plain SimplePageControl takes the
            // bar's place.
            if (DatabaseMan.DatabaseUninclused)
                return new SimplePageControl();
            else
                return new NotificationBar();
        }
        /// <summary>
        /// Sealed so every page keeps this fallback. Only ErrorPage swallows a failure to build
        /// TopNavigationBar, so an error page can still render. Other pages rethrow with the bare
        /// throw, which keeps the original stack trace.
        /// </summary>
        public sealed override ISimpleControl GetNavigationBar()
        {
            if (DatabaseMan.DatabaseUninclused)
                return new SimplePageControl();

            try
            {
                return new TopNavigationBar(this.Context);
            }
            catch
            {
                if (this is ErrorPage)
                    return new SimplePageControl();
                else
                    throw;
            }
        }
        public override ISimpleControl GetCurrentUserControl()
        {
            return CurrentUserControl.Instance;
        }

        /// <summary>
        /// These overloads forward to HttpArgumentProvider.BuildUrl for a page type with a
        /// parameterless constructor and add no application prefix.
        /// </summary>
        protected static string BuildUrlBase<TPage>()
            where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>();
        }
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object> arg)
            where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg);
        }
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2)
            where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2);
        }
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2, KeyValuePair<string, object> arg3)
            where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3);
        }
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2, KeyValuePair<string, object> arg3, KeyValuePair<string, object> arg4)
            where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3, arg4);
        }
        protected static string BuildUrlBase<TPage>(params KeyValuePair<string, object>[] args)
            where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(args);
        }

        /// <summary>
        /// Global ids get no prefix. Otherwise the cached application's slug is used, or its
        /// numeric id when the slug is missing or the application is not found. Id 12 with slug
        /// "web" gives "/applications/web"; without a slug it gives "/applications/12".
        /// </summary>
        private static string GetApplicationSlug(ApplicationId applicationId)
        {
            if (applicationId.IsGlobal)
            {
                return string.Empty; // no prefix for global pages
            }

            var app = BuildMaster.ApplicationCache.GetApplication(applicationId);
            string appSlug = app?.ApplicationConfiguration?.Slug;

            return "/applications/" + AH.CoalesceString(appSlug, applicationId.Id.ToString());

        }

        /// <summary>
        /// These overloads put the application segment directly before the built URL. The handler
        /// URL is appended to "/applications/web" for an application with that slug, and is
        /// unchanged for a global id.
        /// </summary>
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId)
             where TPage : IApplicationHandler, new()
        {
            return $"{GetApplicationSlug(applicationId)}{HttpArgumentProvider.BuildUrl<TPage>()}";
        }
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId, KeyValuePair<string, object> arg)
            where TPage : IApplicationHandler, new()
        {
            return $"{GetApplicationSlug(applicationId)}{HttpArgumentProvider.BuildUrl<TPage>(arg)}";
        }
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId, KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2)
            where TPage : IApplicationHandler, new()
        {
            return $"{GetApplicationSlug(applicationId)}{HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2)}";
        }
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId, KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2, KeyValuePair<string, object> arg3)
            where TPage : IApplicationHandler, new()
        {
            return $"{GetApplicationSlug(applicationId)}{HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3)}";
        }
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId, KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2, KeyValuePair<string, object> arg3, KeyValuePair<string, object> arg4)
            where TPage : IApplicationHandler, new()
        {
            return $"{GetApplicationSlug(applicationId)}{HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3, arg4)}";
        }
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId, params KeyValuePair<string, object>[] args)
            where TPage : IApplicationHandler, new()
        {
            return $"{GetApplicationSlug(applicationId)}{HttpArgumentProvider.BuildUrl<TPage>(args)}";
        }

        /// <summary>
        /// PublicationOnly lets concurrent first callers each run the factory, but only one result
        /// is kept. An exception is not cached, so a later access retries.
        /// </summary>
        private static readonly Lazy<string> productVersion = new(() =>
        {
            // A missing file-version attribute or an unparsable value leaves the version null,
            // which selects the "DEV BUILD" text.
            System.Version assemblyVersion = System.Version.TryParse(typeof(BuildMasterSimplePage).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version, out var v) ? v : null;
            string versionText = assemblyVersion == null ? "DEV BUILD" : $"20{assemblyVersion.Major}.{assemblyVersion.Build}";
            // One letter for the OS and two for the database settings (p or s, then e or x) make a
            // short build tag.
            string os = OperatingSystem.IsLinux() ? "l" : "w";
            var dbFlags = SharedConfig.PostgresEnabled ? "p" : "s";
            if (SharedConfig.EmbeddedDatabaseEnabled)
                dbFlags += "e";
            else
                dbFlags += "x";

            return $"{versionText} (b-{Math.Max(assemblyVersion?.Revision ?? 0, 0)}.{os}+{dbFlags})";
        }, LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// A single stateless instance is shared by every page; the private constructor stops
        /// further copies.
        /// </summary>
        private sealed class CurrentUserControl : ISimpleControl
        {
            CurrentUserControl() { }
            public static readonly CurrentUserControl Instance = new CurrentUserControl();

            public void WriteHtml(SlimHtmlTextWriter writer)
            {
                // The separator is written whatever the login state.
                writer.Write("&nbsp;&bull; ");

                var userInfo = WebUserContext.UserInfo;
                string userName = userInfo?.Name ?? null;
                string displayName = userInfo?.DisplayName ?? null;
                // The display name is preferred, with the user name as a hover title. The title
                // uses attribute encoding and the visible text uses HTML encoding, so both are
                // escaped for their context. Without a display name the user name is shown, and
                // with neither the fixed "Not logged in" text is written.
                if (!string.IsNullOrEmpty(displayName))
                {
                    writer.Write($"<span title=\"ID: {HttpUtility.HtmlAttributeEncode(userName)}\">{HttpUtility.HtmlEncode(displayName)}</span>");
                }
                else if (!string.IsNullOrEmpty(userName))
                {
                    writer.Write("Logged in as: " + HttpUtility.HtmlEncode(userName));
                }
                else
                {
                    writer.Write("Not logged in");
                }
            }
        }
    }
}
