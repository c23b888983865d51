/*
 * Renders a popup that diffs two versions of one configuration file, each picked by instance name
 * and version number from the query string. The constructor sets up deferred loaders that share a
 * single database call. CreateChildControls builds the pickers, loads both chosen versions, checks
 * the user's rights on each one's application and environment, and optionally renders each version
 * with template and variables before passing both texts to a Monaco diff editor. A SimpleFilter
 * binds each picker to the query-string argument of the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Security;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [ModalPage]
    [PageTitle("Compare Configuration File Versions")]
    [CanonicalUrl("/applications/configuration-files/compare")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
    internal sealed class CompareConfigurationFileVersionsPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// These four loaders all read from one shared Lazy database result built in the
        /// constructor, so the lookup runs at most once per request, when any of them is first
        /// read.
        /// </summary>
        private Lazy<ConfigurationFiles_Extended> getConfigFile;
        private Lazy<IEnumerable<ConfigurationFileInstances_Extended>> getInstances;
        private Lazy<IEnumerable<ConfigurationFileVersions_Combined>> getVersions;
        private Lazy<IEnumerable<ConfigurationFileVersions_ModifiedInstances>> getModifiedInstances;

        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string SourceInstanceName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? SourceVersion { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string TargetInstanceName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? TargetVersion { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool ApplyTemplate { get; set; }

        /// <summary>
        /// Reading the application id forces the deferred configuration file lookup to run.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;
        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        /// <summary>
        /// ApplyTemplate is not part of this URL, so a page opened from it starts with the bool
        /// default, false. Null optional values are passed to Arg as they are.
        /// </summary>
        public static string BuildUrl(int configurationFileId, string sourceInstanceName = null, int? sourceVersion = null, string targetInstanceName = null, int? targetVersion = null) => HttpArgumentProvider.BuildUrl<CompareConfigurationFileVersionsPage>(
            Arg(nameof(ConfigurationFileId), configurationFileId),
            Arg(nameof(SourceInstanceName), sourceInstanceName),
            Arg(nameof(SourceVersion), sourceVersion),
            Arg(nameof(TargetInstanceName), targetInstanceName),
            Arg(nameof(TargetVersion),  targetVersion)
        );

        public CompareConfigurationFileVersionsPage()
        {
            // The call returns several result sets (file, instances, versions, modified
            // instances). Wrapping it in Lazy delays the query until a loader first needs it.
            var getConfigInfo = new Lazy<DB.Outputs.ConfigurationFiles_GetConfigurationFile>(
                () => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, (YNIndicator)"Y")
            );

            // First throws if the call returns no configuration file row for ConfigurationFileId.
            this.getConfigFile = new(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
            this.getInstances = new(() => getConfigInfo.Value.ConfigurationFileInstances_Extended);
            this.getVersions = new(() => getConfigInfo.Value.ConfigurationFileVersions_Combined);
            this.getModifiedInstances = new(() => getConfigInfo.Value.ConfigurationFileVersions_ModifiedInstances);
        }

        protected override void CreateChildControls()
        {
            this.Title = $"Compare {this.getConfigFile.Value.ConfigurationFile_Name} Versions";

            // Only instances whose application and environment the user may manage are offered.
            // Each instance name is used as both the text and the value of its option.
            var instances = this.getInstances.Value
                .Where(i => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles, applicationId: i.Application_Id, environmentId: i.Environment_Id))
                .Select(i => i.Instance_Name)
                .ToList();

            // GroupJoin pairs each version with the instances modified in it, and the results are
            // ordered newest first. For example, with versions 1 to 3 and one modified row (2,
            // "Prod"), version 2 gets changedInstances ["Prod"]. Version 3, with no matching row,
            // gets an empty list and so appears in no version picker.
            var versions = getVersions.Value
                .GroupJoin(getModifiedInstances.Value, v => v.Version_Number, i => i.Version_Number,
                    (v, modifiedInstances) => new { v, modifiedInstances })
                .OrderByDescending(a => a.v.Version_Number)
                .Select(a => new
                {
                    id = a.v.Version_Number.ToString(),
                    text = $"{a.v.Version_Number}: {WUtil.FormatUtcDateTime(a.v.Version_CreatedOn_Date)}",
                    changedInstances = a.modifiedInstances.Select(i => i.Instance_Name)
                })
                .ToList();

            var ddlInstance1 = new Select2(instances.Select(i => new Option(i, i))) { IsIdRequired = true };
            if(!string.IsNullOrEmpty(this.SourceInstanceName))
                ddlInstance1.SelectedValue = this.SourceInstanceName;

            // The lambda reads ddlInstance1.SelectedValue each time options are requested, so the
            // versions offered follow the currently chosen instance. A non-blank filter must equal
            // the version number exactly: "2" yields only version 2, and a blank filter yields all
            // of that instance's versions.
            var ddlVersion1 = new Select2()
            {
                IsIdRequired = true,
                GetOptionsAsync = (filter, ctx) => versions
                    .Where(v => v.changedInstances.Contains(ddlInstance1.SelectedValue)
                        && (string.IsNullOrWhiteSpace(filter) || v.id.ToString() == filter))
                    .Select(v => new Option(v.text, v.id))
                    .ToAsyncEnumerable()
            };

            // When SourceVersion is null, no version is preselected.
            if (this.SourceVersion is not null)
                ddlVersion1.SelectedValue = this.SourceVersion.ToString();

            // The target instance picker offers the same permitted instances as the source picker.
            var ddlInstance2 = new Select2(instances.Select(i => new Option(i, i))) { IsIdRequired = true };
            if(!string.IsNullOrEmpty(this.TargetInstanceName))
                ddlInstance2.SelectedValue = this.TargetInstanceName;

            // Same as the source version picker, but keyed to ddlInstance2's selection.
            var ddlVersion2 = new Select2()
            {
                IsIdRequired = true,
                GetOptionsAsync = (filter, ctx) => versions
                    .Where(v => v.changedInstances.Contains(ddlInstance2.SelectedValue)
                        && (string.IsNullOrWhiteSpace(filter) || v.id.ToString() == filter))
                    .Select(v => new Option(v.text, v.id))
                    .ToAsyncEnumerable()
            };

            if (this.TargetVersion is not null)
                ddlVersion2.SelectedValue = this.TargetVersion.ToString();

            // Option values are bool.FalseString and bool.TrueString, which match bool.ToString.
            // That lets the ApplyTemplate argument preselect the right entry.
            var ddlApplyTemplate = new Select([
                new Option("Do not apply template and/or variables", bool.FalseString),
                new Option("Apply template and/or variables", bool.TrueString)
            ])
            {
                SelectedValue = this.ApplyTemplate.ToString()
            };

            string config1Text, config2Text;

            // The raw query-string values are passed through, including nulls, and First throws if
            // no row matches. The page-level secured task is checked again against this row's own
            // application and environment, and a SecurityException is thrown if the user lacks
            // rights there.
            var config1 = DB.Context.Default.ConfigurationFiles_GetConfigurationFileVersion(this.ConfigurationFileId, this.SourceInstanceName, this.SourceVersion).First();
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles, applicationId: config1.Application_Id, environmentId: config1.Environment_Id))
                throw new System.Security.SecurityException();

            // The target version goes through the same lookup and per-row permission check as the
            // source.
            var config2 = DB.Context.Default.ConfigurationFiles_GetConfigurationFileVersion(this.ConfigurationFileId, this.TargetInstanceName, this.TargetVersion).First();
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles, applicationId: config2.Application_Id, environmentId: config2.Environment_Id))
                throw new System.Security.SecurityException();

            // The choice is read back from the picker, which was seeded from ApplyTemplate, so
            // both agree.
            bool applyTemplate = ddlApplyTemplate.SelectedValue == bool.TrueString;
            // Without the template, the stored bytes are decoded as UTF-8, and null File_Bytes
            // becomes an empty string.
            config1Text = applyTemplate ? GetConfigText(config1) : System.Text.Encoding.UTF8.GetString(config1.File_Bytes ?? []);
            config2Text = applyTemplate ? GetConfigText(config2) : System.Text.Encoding.UTF8.GetString(config2.File_Bytes ?? []);

            // The source text goes on the left of the diff and the target text on the right.
            var monacoDiff = new MonacoDiffEditor(config1Text, config2Text)
            {
                DarkMode = this.IsDarkModeEnabled,
                FileName = this.getConfigFile.Value.ConfigurationFile_Name
            };

            // The source pickers sit in the "left" block and the target pickers in the "right"
            // block of the header.
            var header =  new Div (
                new Div(
                    new Div(
                        new Span("Instance 1:") { Class = "label" },
                        ddlInstance1
                    ),
                    new Div(
                        new Span("Version 1:") { Class = "label" },
                        ddlVersion1
                    )
                ) { Class = "left" },
                new Div (
                    new Div(
                        new Span("Instance 2:") { Class = "label" },
                        ddlInstance2
                    ),
                    new Div(
                        new Span("Version 2:") { Class = "label" },
                        ddlVersion2
                    )
                ) { Class = "right" }
            ) { Class = "top " };

            // The template choice sits in a separate footer row below both sides.
            var footer = new Div(
                new Div(
                    new Span("Template & Variables:") { Class = "label" },
                    ddlApplyTemplate
                )
            ) { Class = "bottom" };

            var content = new Div(
                new Div(
                    new Div(
                        header,
                        footer
                    ) { Class = "item-versions" }
                ) { Class = "script-header" },
                new Div(monacoDiff) { Class = "flex-content" }
            );

            // The popup's only action is a close button.
            var modal = new FlexPopupEditor(
                content,
                new FlexActionButtonContainer(
                    new CloseModalButtonLink()
                )
            ) { ID = "compare-config-instances-modal" };

            // The keys match the query-string property names, so each picker's value is tied to
            // the argument it was seeded from. Changing a selection therefore produces a new set
            // of page arguments.
            this.HeadContent.Add(new SimpleFilter(
                    monacoDiff
                ){
                    {"SourceInstanceName", ddlInstance1},
                    {"SourceVersion", ddlVersion1},
                    {"TargetInstanceName", ddlInstance2},
                    {"TargetVersion", ddlVersion2},
                    {"ApplyTemplate", ddlApplyTemplate}
                }
            );

            this.MainContent.Add(modal);
        }

        /// <summary>
        /// Renders one version through ConfigurationFileDeployer, using the version's file id,
        /// instance, version number and variable replacement code. The variable context is built
        /// from its application group, application and environment. The async write is awaited
        /// synchronously into a StringWriter. Any exception is logged under "Configuration Files"
        /// and replaced with a fixed error text, so the diff still renders.
        /// </summary>
        private static string GetConfigText(ConfigurationFileVersions_Extended config)
        {
            try
            {
                var deployer = new ConfigurationFileDeployer(new ConfigurationFileDeploymentOptions
                {
                    ConfigurationFileId = config.ConfigurationFile_Id,
                    InstanceName = config.Instance_Name,
                    VersionNumber = config.Version_Number,
                    VariableReplacementCode = config.VariableReplacement_Code
                });

                var context = new SimpleBuildMasterContext(config.ApplicationGroup_Id, config.Application_Id, environmentId: config.Environment_Id);

                using var sw = new System.IO.StringWriter();
                deployer.WriteAsync(context, new BuildMasterVariableEvaluationContext(context), sw).GetAwaiter().GetResult();
                sw.Flush();
                return sw.ToString();
            }
            catch(Exception ex)
            {
                Logger.Log(MessageLevel.Error, ex.Message, "Configuration Files", ex.ToString(), ex);
                return "Error: parsing script";
            }
        }

        /// <summary>
        /// The base stylesheet is always included. In dark mode a second stylesheet is added after
        /// it.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("~/pages/configFiles/CompareConfigurationFileVersionsPage.cs.css"));

            if (this.IsDarkModeEnabled)
                this.IncludeClientResource(new StylesheetResource("~/pages/configFiles/CompareConfigurationFileVersionsPage.cs.darkmode.css"));

        }
    }
}
