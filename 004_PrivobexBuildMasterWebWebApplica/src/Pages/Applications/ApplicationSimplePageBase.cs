/*
 * Base for pages scoped to one application. The application id is read lazily from a
 * "/applications/{id}" path prefix, or else from an applicationId query argument. The application
 * record and its configuration are then derived from that id on demand. The BuildBaseUrl overloads
 * produce links in the same path form, so GetApplicationId can read them back. The security shim
 * sees the raw nullable id, while the public ApplicationId throws when no id was found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    internal abstract class ApplicationSimplePageBase : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Matches only at the start of the path and captures the digits as group 1; for example,
        /// "/applications/12/settings" yields 12.
        /// </summary>
        private static readonly LazyRegex ApplicationIdRegex = new LazyRegex(@"^/applications/(?<1>[0-9]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);

        private readonly Lazy<ApplicationConfiguration> applicationConfiguration;
        /// <summary>
        /// Evaluated on first access and then cached for this page instance, so the request is
        /// parsed at most once.
        /// </summary>
        private readonly Lazy<int?> applicationId = new Lazy<int?>(GetApplicationId);

        protected ApplicationSimplePageBase()
        {
            // Built in the constructor because the lambda needs this; when TryCreate returns null
            // an empty configuration is used, so ApplicationConfiguration never returns null.
            this.applicationConfiguration = new Lazy<ApplicationConfiguration>(() => ApplicationConfiguration.TryCreate(this.ApplicationInfo) ?? new ApplicationConfiguration());
        }

        public Applications_Extended ApplicationInfo => ApplicationCache.GetApplication(this.ApplicationId);
        public ApplicationConfiguration ApplicationConfiguration => this.applicationConfiguration.Value;
        public virtual int ApplicationId => this.applicationId.Value ?? throw new InvalidOperationException("An application has not been specified.");
        /// <summary>
        /// Reads the ApplicationNavigationCategoryAttribute on the concrete page type; null when
        /// the type has none.
        /// </summary>
        public virtual PrimaryApplicationNavigationCategory? ApplicationNavigationCategory => this.GetType().GetCustomAttribute<ApplicationNavigationCategoryAttribute>()?.Primary;
        int? ISecuredByApplicationShim.ApplicationId => this.applicationId.Value;

        protected static string BuildBaseUrl<TPage>(int applicationId) where TPage : ApplicationSimplePageBase, new()
        {
            // For application 5 this gives "/applications/5" followed by whatever BuildUrl returns
            // for the page type.
            return "/applications/" + applicationId + HttpArgumentProvider.BuildUrl<TPage>();
        }
        protected static string BuildBaseUrl<TPage>(int applicationId, KeyValuePair<string, object> arg) where TPage : ApplicationSimplePageBase, new()
        {
            return "/applications/" + applicationId + HttpArgumentProvider.BuildUrl<TPage>(arg);
        }
        protected static string BuildBaseUrl<TPage>(int applicationId, KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2) where TPage : ApplicationSimplePageBase, new()
        {
            return "/applications/" + applicationId + HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2);
        }
        protected static string BuildBaseUrl<TPage>(int applicationId, KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2, KeyValuePair<string, object> arg3) where TPage : ApplicationSimplePageBase, new()
        {
            return "/applications/" + applicationId + HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3);
        }
        protected static string BuildBaseUrl<TPage>(int applicationId, KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2, KeyValuePair<string, object> arg3, KeyValuePair<string, object> arg4) where TPage : ApplicationSimplePageBase, new()
        {
            return "/applications/" + applicationId + HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3, arg4);
        }
        protected static string BuildBaseUrl<TPage>(int applicationId, params KeyValuePair<string, object>[] args) where TPage : ApplicationSimplePageBase, new()
        {
            return "/applications/" + applicationId + HttpArgumentProvider.BuildUrl<TPage>(args);
        }

        private static int? GetApplicationId()
        {
            var request = Privobex.Web.AhHttpContext.Current.Request;
            var match = ApplicationIdRegex.Match(request.Url.AbsolutePath);
            if (match.Success)
                return int.Parse(match.Groups[1].Value);
            int applicationId;
            // Fallback for URLs without the path prefix; a missing or non-numeric value yields
            // null.
            if (int.TryParse(request.QueryString["applicationId"], out applicationId))
                return applicationId;
            return null;
        }
    }
}
