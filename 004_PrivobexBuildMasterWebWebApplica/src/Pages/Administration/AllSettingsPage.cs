/*
 * Builds the advanced settings admin page by loading settings, sorting them by scope and then by
 * property name, and turning each into a model. It passes these models and three URLs to the
 * client-side entry point AdvancedSettingsPage.Init. The client script then calls back into two
 * Ajax methods: one writes a single setting by name, and the other asks the service nodes to
 * restart and then restarts this process. The ShowAll query argument decides which settings are
 * loaded.
 */
using System;
using System.Linq;
using System.Threading;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration
{
    [LicenseNotRequired]
    [PageTitle("Advanced Settings")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    [CanonicalUrl("/administration/all-settings")]
    internal sealed class AllSettingsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Optional query-string flag, passed straight to AllSettings.GetAllSettings; when it is
        /// omitted the property keeps its default of false.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool ShowAll { get; set; }

        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<AllSettingsPage>();
        }

        public static string BuildUrl(string settingName)
        {
            // The setting name is appended as a URL fragment without escaping, so a name "Foo"
            // gives the page URL followed by "#Foo".
            return BuildUrl() + "#" + settingName;
        }

        protected override void CreateChildControls()
        {
            var settings = AllSettings.GetAllSettings(this.ShowAll)
                .OrderBy(s => s.Scope)
                .ThenBy(s => s.Property.Name)
                .Select(s => s.ToModel())
                .ToList();

            // InputArguments is a positional tuple, so the order of the overview URL, restart
            // endpoint, change endpoint and settings list must match what the entry point reads.
            var kc = new KnockoutContainer(this)
            {
                EntryPoint = "AdvancedSettingsPage.Init",
                InputArguments = (
                    AdministrationOverviewPage.BuildUrl(),
                    Ajax.GetUrl(new Func<object>(Restart)),
                    Ajax.GetUrl(new Func<string, object, object>(ChangeSetting)),
                    settings
                )
            };

            this.MainContent.Add(kc);
        }

        [AjaxMethod]
        private static object ChangeSetting(string name, object newValue)
        {
            // An unknown name throws, so the Ajax call fails instead of reporting success; no
            // conversion is done here and the value is assigned as received.
            var setting = AllSettings.GetSetting(name) ?? throw new InvalidOperationException($"Setting {name} not found.");

            setting.Value = newValue;
            return true;
        }

        [AjaxMethod]
        private static object Restart()
        {
            // a service in another process (or on other nodes) restarts too; one that can't be reached doesn't keep this one from restarting
            try
            {
                BuildMasterServiceMessenger.RestartNodes();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and execution falls through to the local
                // restart.
                Logger.Warning("The service could not be told to restart; restart it by hand. The error is: " + ex.Message);
            }
            // Runs whether or not notifying the other nodes succeeded.
            RestartMan.RestartProcess();
            Thread.Sleep(1000);
            return true;
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/administration/allsettingspage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/administration/allsettingspage.cs.js"));
            if (IsDarkModeEnabled)
                this.IncludeClientResource(new StylesheetResource("/pages/administration/allsettingspage.cs.darkmode.css"));
        }
    }
}
