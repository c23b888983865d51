/*
 * Builds the setup overview page for one application and, when the application's configuration
 * names a setup template, a checklist of the settings that template expects. CreateChildControls
 * loads the application, checks whether it has any releases, reads its configuration, and either
 * mounts a SetupTemplateRenderer or an information box that points to Advanced Settings. The
 * renderer checks the template's required extensions, then sends every template setting through
 * CreateSettingsRow. That method picks a per-kind row builder by the setting's runtime type, and
 * each builder returns a table row plus a flag saying whether the setting counts as done. Those
 * flags decide which rows go in the main table, which go under "Optional Features", and which
 * next-steps box is shown. The variable list and the template are stored in the constructor before
 * any row builder runs, because the builders read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.SetupTemplates;
using Privobex.BuildMaster.SetupTemplates.Settings;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.SecureResources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    /// <summary>
    /// Page for an application's setup overview; viewing it needs the view-application task, and
    /// everything it shows is loaded from the ApplicationId property.
    /// </summary>
    [CanonicalUrl("/setup")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ViewApplication)]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Overview)]
    internal sealed class ApplicationSetupPage : BuildMasterSimplePage, IApplicationHandler
    {
        /// <summary>
        /// Identifies the application being shown; CreateChildControls uses it for the cache
        /// lookup, for the tab strip and for every link it builds.
        /// </summary>
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Builds this page's URL through the shared base helper, with the application id as its
        /// only argument.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId) => BuildMasterSimplePage.BuildUrlBase<ApplicationSetupPage>(applicationId);

        /// <summary>
        /// Loads all data and builds the whole control tree in one pass, so the template checks run
        /// again each time the controls are created.
        /// </summary>
        protected override void CreateChildControls()
        {
            var appInfo = ApplicationCache.GetApplication(this.ApplicationId);

            // Any() is true as soon as the query returns one release; this flag decides whether
            // the tab strip is visible and whether the renderer offers next steps (it gets
            // !hasReleases).
            var hasReleases = DB.Releases_GetReleases(appInfo.Application_Id, null, null, null, 1).Any();

            // When TryCreate returns null, a default ApplicationConfiguration stands in, so
            // reading QuickSettingsTemplateName below does not need a null check.
            var config = ApplicationConfiguration.TryCreate(appInfo) ?? new ApplicationConfiguration();

            this.Title = appInfo.Application_Name;

            // Stays null unless the configured template name resolves; a null renderer makes the
            // fallback information box appear in its place.
            SetupTemplateRenderer templateRender = null;
            // An unknown or missing template name gives null here, and the page then shows the
            // "New Feature" information box.
            var template = SetupTemplate.TryCreateFromName(config.QuickSettingsTemplateName);
            if (template != null)
                templateRender = new SetupTemplateRenderer(template, appInfo, !hasReleases);

            // Tab visibility example: a template is set and the application has no releases, so
            // templateRender is not null and hasReleases is false; the tabs are hidden and the
            // renderer shows next steps. With no template, or once any release exists, the tabs
            // are shown.
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, $"{appInfo.Application_Name} Overview"),
                new ContentContainer(
                    new ApplicationSettingsTabs(ApplicationSettingsTabs.SelectedTab.SetUp, this.ApplicationId) { Visible = templateRender == null || hasReleases },
                    templateRender ?? (ISimpleControl)new InfoBox(InfoBoxType.Information,
                        new H2("New Feature: Application Setup Template"),
                        new P("You can get a quick overview and fast access to important settings in your application. "),
                        new P(
                            "To select a Setup Template, go to ",
                            new SecuredLink()
                            {
                                Href = AdvancedApplicationSettingsPage.BuildUrl(ApplicationId),
                                InnerText = "Advanced Settings",
                                ApplicationId = (int?)this.ApplicationId,
                                Tasks = new[] { BuildMasterSecuredTask.Applications_ManageApplication }
                            },
                            "."
                        ),
                        new P("In a future release, this will show a default application setup template.")
                    )
                )
            );
        }

        /// <summary>
        /// Adds the stylesheet that goes with this page alongside its other resources.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/applications/settings/applicationsetuppage.cs.css"));
        }

        /// <summary>
        /// Renders the setup-template checklist: a status box for required extensions, a table of
        /// settings, and next-steps or optional-feature sections. All of this is built once in the
        /// constructor.
        /// </summary>
        private sealed class SetupTemplateRenderer : SimplePageControl
        {
            /// <summary>
            /// All variables visible from this application's scope, loaded once in the constructor;
            /// CreateVariableSettingRow searches this list and does not query again.
            /// </summary>
            private IList<BuildMasterVariable> applicationVariables;
            private SetupTemplate template;
            private Applications_Extended applicationInfo;
            /// <summary>
            /// True when the page found no releases; together with the extension check it decides
            /// whether next-steps guidance appears.
            /// </summary>
            private bool showNextSteps;

            /// <summary>
            /// Copied from the application record before anything else in the constructor, because
            /// every lookup and link below reads it.
            /// </summary>
            public int applicationId { get; set; }

            public SetupTemplateRenderer(SetupTemplate template, Applications_Extended applicationInfo, bool showNextSteps)
            {
                this.applicationId = applicationInfo.Application_Id;
                // ToList materializes the variables, so every variable row searches the same
                // snapshot taken when the renderer was built.
                this.applicationVariables = BuildMasterVariable.GetVariablesAccessibleFromScope(new SimpleBuildMasterContext(applicationId: this.applicationId)).ToList();
                this.template = template;
                this.applicationInfo = applicationInfo;
                this.showNextSteps = showNextSteps;

                // GetRequiredExtensions returns a list on every path, so this is an empty list,
                // never null, when the template needs nothing.
                var requiredExtensions = this.GetRequiredExtensions();
                // All() on an empty list is true, so a template with no required extensions counts
                // as installed. Each required name must match an installed extension name,
                // ignoring case.
                var requiredExtensionAreInstalled = requiredExtensions == null || requiredExtensions.All(n => ExtensionsManager.GetExtensions().Any(e => e.Name.Equals(n, StringComparison.OrdinalIgnoreCase)));

                if (requiredExtensionAreInstalled)
                {
                    // Success box: shows the template title and description, with a link to
                    // Advanced Settings that only users who can manage the application can follow.
                    this.Controls.Add(
                        new InfoBox(InfoBoxType.Success,
                            new H2("✓ " + template.Title + " Template Applied"),
                            new P(template.Description,
                            "To select a different settings template, go to ", new SecuredLink() { Href = AdvancedApplicationSettingsPage.BuildUrl(this.applicationId), InnerText = "Advanced Settings", ApplicationId = this.applicationId, Tasks = new[] { BuildMasterSecuredTask.Applications_ManageApplication } } , ".")
                        )
                    );
                }
                else
                {
                    // Error box. For required names ["A","B"] the message reads: install the "A"
                    // extension and the "B" extension. The install button gets "A,B", is shown
                    // only to users who can manage the application, and refreshes the page when
                    // its modal closes.
                    this.Controls.Add(
                        new InfoBox(InfoBoxType.Error,
                            new H2("✗ " + template.Title + " Template Cannot be Applied"),
                            new P("You must install the \"" + string.Join("\" extension and the \"", requiredExtensions) + "\" extension to use this template; this is usually done from Administration > Extensions."),
                            new P(template.Description,
                            "To select a different settings template, go to ", new SecuredLink() { Href = AdvancedApplicationSettingsPage.BuildUrl(this.applicationId), InnerText = "Advanced Settings", ApplicationId = this.applicationId, Tasks = new[] { BuildMasterSecuredTask.Applications_ManageApplication } } , "."),
                            new ActionButtonContainer(new OpenModalButtonLink(Administration.Extensions.InstallExtensionsPage.BuildUrl(string.Join(",", requiredExtensions)), "Install " + string.Join(",", requiredExtensions) + " Extension") { RefreshOnClose = true }) { Visible = Privobex.BuildMaster.Web.Security.WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ManageApplication) }
                        )
                    );
                }

                // Calls CreateSettingsRow once per template setting and keeps the setting's
                // Optional flag next to the row and its done flag. This one list feeds the main
                // table, the next-steps check and the optional-features table. A null row here
                // means the builder rejected the setting.
                var optionalFeatures = template.Settings.Select(setting => new { setting, row = this.CreateSettingsRow(setting) }).Select(a => new { Optional = a.setting.Optional, exists = a.row.Item2, row = a.row.Item1 }).ToList();

                // Main table: settings that are done, plus required settings whether done or not,
                // followed by the advanced-configuration row. Null rows, including a null
                // configuration row when nothing differs, are dropped by the final Where.
                this.Controls.Add(
                    new StyledTable(
                        new StyledTableHeaderRow(
                            "Setting",
                            "Description",
                            ""
                        ),
                        optionalFeatures.Where(s => s.exists || !s.Optional).Select(s => s.row).Concat(
                        new[] {
                            this.CreateConfigurationRow(template.Configuration, ApplicationConfiguration.TryCreate(applicationInfo))
                        }).Where(s => s != null)
                    )
                );

                // Next steps appear only when the extensions are installed and the application has
                // no releases; in every other case the else branch below runs.
                if (requiredExtensionAreInstalled && showNextSteps)
                {
                    // A required setting that is not done is enough to show the warning. This also
                    // counts a required setting whose builder returned (null, false), even though
                    // its null row is not in the table.
                    if (optionalFeatures.Any(s => !s.exists && !s.Optional))
                    {
                        // The warning tells the user to look for rows marked with the warning
                        // icon, which matches the InfoBlock the row builders put around unfinished
                        // required settings.
                        this.Controls.Add(
                            new InfoBox(InfoBoxType.Warning,
                                new H2("Next Steps: Configure this Application"),
                                new P("You'll want to configure a few things in this application before you start using this template; otherwise, you'll probably get errors during build or deploy time. These settings are marked with a ", new InfoBlock("warning") { Solid = false, BlockType = InfoBlockType.Warning }, " icon."),
                                new P("If you'd like to create a new build anyways, go to Builds > Create New Build.")
                            )
                        );
                    }
                    else
                    {
                        // All required settings are done, so the box offers a button that opens
                        // the create-build page for this application in a modal.
                        this.Controls.Add(
                            new InfoBox(InfoBoxType.Information
,
                                new H2("Next Steps: ", template.NextStepsTitle ?? "Create Your First BuildMaster Build"),
                                new P("You can create a build right away if you'd like to see how this template works in action, or you can customize the settings to work for your environment. ", "To create a new build, go to Builds > Create New Build."),
                                new ActionButtonContainer(
                                    new OpenModalButtonLink(Pages.Builds.CreateBuildPage.BuildUrl(this.applicationId, null), "Create New Build in BuildMaster")
                                )
                            )
                        );
                    }
                }
                else
                {
                    // Reached when extensions are missing or next steps are not offered. It lists
                    // only optional settings that are not done yet, because the main table left
                    // those out.
                    if (optionalFeatures.Any(s => !s.exists && s.Optional))
                    {
                        this.Controls.Add(
                            new TitledContainer("Optional Features",
                                new StyledTable(
                                    new StyledTableHeaderRow(
                                        "Setting",
                                        "Description",
                                        ""
                                    ),
                                    optionalFeatures.Where(s => !s.exists && s.Optional).Select(s => s.row).Concat(
                                    new[] {
                                        this.CreateConfigurationRow(template.Configuration, ApplicationConfiguration.TryCreate(applicationInfo))
                                    }).Where(s => s != null)
                                )
                            )
                        );
                    }
                }
            }

            /// <summary>
            /// Returns the extension names the template needs. Versioned entries in
            /// ExtensionsRequired take priority and are kept only when their range contains the
            /// running assembly version. Otherwise the plain RequiredExtensions names are used, and
            /// if neither is set the result is an empty list.
            /// </summary>
            private IList<string> GetRequiredExtensions()
            {
                // Version of the assembly that contains ExportTemplatePage, which each versioned
                // requirement checks with VersionInRange.
                var curBmVer = typeof(ExportTemplatePage).Assembly.GetName().Version;
                if (this.template.ExtensionsRequired != null && this.template.ExtensionsRequired.Length > 0)
                {
                    // An entry whose range excludes this version is dropped, so a template can be
                    // satisfied with no extensions on some versions.
                    return this.template.ExtensionsRequired
                        .Where(re => re.VersionInRange(curBmVer))
                        .Select(re => re.Name)
                        .ToList();
                }
                else if (this.template.RequiredExtensions != null && this.template.RequiredExtensions.Length > 0)
                {
                    return this.template.RequiredExtensions.ToList();
                }

                return new List<string>();
            }

            /// <summary>
            /// Picks a row builder by the setting's runtime type; the first matching type check
            /// wins. A null setting, or a type none of the checks handle, gives (null, false), and
            /// that null row is filtered out of every table.
            /// </summary>
            private (StyledTableRow row, bool exists) CreateSettingsRow(SetupTemplateSetting setting)
            {
                if (setting == null)
                    return (null, false);

                if (setting is CredentialSetting credSetting)
                {
                    // Credential settings pass their type and name; an empty type makes the
                    // builder return no row.
                    return this.CreateCredentialSettingRow(credSetting.CredentialType, credSetting.CredentialName, credSetting.SettingName, credSetting.SettingPurpose, credSetting.Optional);
                }

                if (setting is SecureResourceSetting resourceSetting)
                {
                    return this.CreateSecureResourceSettingRow(resourceSetting.SecureResourceName, resourceSetting.SettingName, resourceSetting.SettingPurpose, resourceSetting.Optional);
                }

                if (setting is VariableSetting varSetting)
                {
                    return this.CreateVariableSettingRow(varSetting.VariableName, varSetting.SettingName, varSetting.SettingPurpose, varSetting.Optional, varSetting.InitialValue);
                }

                if (setting is PipelineSetting pipelineSetting)
                {
                    return this.CreatePipelineSettingRow(pipelineSetting.PipelineName, pipelineSetting.SettingName, pipelineSetting.SettingPurpose, pipelineSetting.Optional);
                }

                if (setting is ReleaseTemplateSetting releaseTmplSetting)
                {
                    return this.CreateReleaseTemplateSettingRow(releaseTmplSetting.ReleaseTemplateName, releaseTmplSetting.SettingName, releaseTmplSetting.SettingPurpose, releaseTmplSetting.Optional);
                }

                if (setting is PlanSetting planSetting)
                {
                    return this.CreatePlanSettingRow(planSetting.PlanName, planSetting.SettingName, planSetting.SettingPurpose, planSetting.Optional, planSetting.RequiresEdit);
                }

                if (setting is BuildTriggerSetting buildSetting)
                {
                    return this.CreateBuildTriggerRow(buildSetting.BuildTriggerName, buildSetting.SettingName, buildSetting.SettingPurpose, buildSetting.Optional);
                }

                if (setting is IssueSourceSetting issueSetting)
                {
                    return this.CreateIssueSourceSettingRow(issueSetting.IssueSourceName, issueSetting.SettingName, issueSetting.SettingPurpose, issueSetting.Optional);
                }

                if (setting is ConfigurationFileSetting configFileSetting)
                {
                    return this.CreateConfigurationFileSettingRow(configFileSetting.ConfigurationFileName, configFileSetting.SettingName, configFileSetting.SettingPurpose, configFileSetting.Optional, configFileSetting.RequiresEdit);
                }

                if (setting is TextTemplateSetting textTemplateSetting)
                {
                    return this.CreateTextTemplateSettingRow(textTemplateSetting.TextTemplateName, textTemplateSetting.SettingName, textTemplateSetting.SettingPurpose, textTemplateSetting.Optional, textTemplateSetting.RequiresEdit);
                }

                if (setting is PackageSourceSetting packageSourceSetting)
                {
                    return this.CreatePackageSourceSettingRow(packageSourceSetting.SettingName, packageSourceSetting.SettingPurpose, packageSourceSetting.Optional);
                }

                if (setting is ContainerSourceSetting containerSourceSetting)
                {
                    // Container settings are the only ones that pass a resource name and an
                    // initial prefix; the prefix is later compared with the registry's prefix to
                    // detect a value still at the template default.
                    return this.CreateContainerSourceSettingRow(containerSourceSetting.SettingName, containerSourceSetting.SettingPurpose, containerSourceSetting.Optional, containerSourceSetting.ResourceName, containerSourceSetting.InitialPrefix);
                }

                return (null, false);
            }

            /// <summary>
            /// Row for a credential. The credential name defaults to the credential type, and the
            /// display name defaults to the credential name. A credential type of "*" accepts any
            /// credential that belongs to this application. The flag is false only when no
            /// credential matches.
            /// </summary>
            private (StyledTableRow row, bool exists) CreateCredentialSettingRow(string credentialType, string credentialName, string settingName, string settingPurpose, bool optional)
            {
                if (string.IsNullOrWhiteSpace(credentialType))
                    return (null, false);

                credentialName = credentialName ?? credentialType;
                settingName = settingName ?? credentialName;

                // The purpose becomes a suffix, so "deploy" becomes " to deploy" and the sentences
                // end "...system level to deploy."; a null purpose adds nothing.
                if (settingPurpose != null)
                    settingPurpose = " to " + settingPurpose;

                var exists = true;

                ISimpleControl settingNameControl;
                ISimpleControl configuredMethodControl;
                string description;

                // A specific type must match both the credential's type name and its name,
                // ignoring case. The second filter then accepts system-level credentials (no
                // application) for a specific type, or credentials owned by this application. With
                // "*" only this application's credentials pass. The first match wins.
                var match = Data.DB.Credentials_GetCredentials()
                    .Where(cred => credentialType == "*" || (string.Equals(cred.LegacyResourceCredentialType_Name, credentialType, StringComparison.OrdinalIgnoreCase) && string.Equals(cred.Credential_Name, credentialName, StringComparison.OrdinalIgnoreCase)))
                    .Where<Credentials_Extended>(cred => ((credentialType != "*" && cred.Application_Id == null) || (cred.Application_Id == this.applicationId)))
                    .FirstOrDefault();

                if (match == null)
                {
                    // Missing setting display: optional ones are shown in italics, while required
                    // ones get a warning marker that the next-steps box tells users to look for.
                    settingNameControl = optional ? (ISimpleControl)new I(settingName) : (ISimpleControl)new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };

                    if (credentialType == "*")
                        description = $"A credential {(optional ? "can" : "must")} be configured at the application or system level{settingPurpose}.";
                    else
                        description = $"A credential named \"{credentialName}\" {(optional ? "can" : "must")} be configured at the application or system level{settingPurpose}.";

                    exists = false;
                }
                else
                {
                    // Any exception while building the link or resolving the credential turns the
                    // name into an error marker with the exception message. The flag stays true,
                    // because a matching record was found.
                    try
                    {
                        settingNameControl = new SecuredModalHyperLink() { Tasks = new[] { BuildMasterSecuredTask.Applications_ManageApplication }, Href = Credentials.EditSecureCredentialsPage.BuildUrl(match.Credential_Id), InnerText = settingName };

                        var cred = SecureCredentials.TryCreate(match.Credential_Name, new CredentialResolutionContext(match.Application_Id, match.Environment_Id));
                        // When the credential cannot be resolved or gives no description, the text
                        // shows «unknown».
                        description = $"The \"{match.Credential_Name}\" resource credential is configured ({cred?.GetDescription()?.ToString() ?? "«unknown»"}){settingPurpose}.";
                    }
                    catch (Exception ex)
                    {
                        settingNameControl = new InfoBlock(settingName) { BlockType = InfoBlockType.Error, Solid = false };
                        description = "Error reading credential: " + ex.Message;
                    }
                }

                // The right-hand column always links to this application's credential list,
                // whether a match was found or not.
                configuredMethodControl = new SecuredLink()
                {
                    InnerText = "Credentials",
                    Tasks = new[] { BuildMasterSecuredTask.Applications_ManageApplication },
                    Href = Credentials.ListSecureCredentialsPage.BuildUrl(this.applicationId)
                };

                return (new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                ), exists);
            }

            /// <summary>
            /// Row for a secure resource, looked up among the resources resolvable from this
            /// application. "*" accepts the first resource returned, and any other name must equal
            /// a resource's qualified name, ignoring case. An exception while reading a found
            /// resource gives an error marker, and the flag stays true.
            /// </summary>
            private (StyledTableRow row, bool exists) CreateSecureResourceSettingRow(string secureResourceName, string settingName, string settingPurpose, bool optional)
            {
                if (string.IsNullOrWhiteSpace(secureResourceName))
                    return (null, false);

                settingName = settingName ?? secureResourceName;

                if (settingPurpose != null)
                    settingPurpose = " to " + settingPurpose;

                var exists = true;

                ISimpleControl settingNameControl;
                ISimpleControl configuredMethodControl;
                string description;

                // The lookup runs in this application's resolution context, so the results depend
                // on what that context exposes.
                var match = SDK.GetSecureResources(new ResourceResolutionContext(this.applicationId)).Where(res => secureResourceName == "*" || string.Equals(secureResourceName, res.QualifiedName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                if (match == null)
                {
                    settingNameControl = optional ? (ISimpleControl)new I(settingName) : (ISimpleControl)new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };

                    // The name fragment has its own trailing space: "*" gives "A secure resource
                    // must be configured…", and "db" gives "A secure resource named "db" must be
                    // configured…".
                    var resourceName = secureResourceName == "*" ? "" : $"named \"{secureResourceName}\" ";
                    var needsCanMust = optional ? "can" : "must";

                    description = $"A secure resource {resourceName}{needsCanMust} be configured at the application or system level{settingPurpose}.";

                    exists = false;
                }
                else
                {
                    try
                    {
                        // The edit link opens in a modal and is turned into a secured link that
                        // needs the manage-application task.
                        settingNameControl = new ModalHyperLink() { Href = Pages.SecureResources.EditSecureResourcePage.BuildUrl(match.Id), InnerText = settingName }.ToSecuredLink(BuildMasterSecuredTask.Applications_ManageApplication);

                        var res = SecureResource.Create(match.QualifiedName, new ResourceResolutionContext(this.applicationId));
                        description = $"The \"{match.QualifiedName}\" resource credential is configured ({res?.GetDescription()?.ToString() ?? "«unknown»"}){settingPurpose}.";
                    }
                    catch (Exception ex)
                    {
                        settingNameControl = new InfoBlock(settingName) { BlockType = InfoBlockType.Error, Solid = false };
                        description = "Error reading resource: " + ex.Message;
                    }
                }

                // Links to this application's secure resources list, and this link also needs the
                // manage-application task.
                configuredMethodControl = new A(SecureResources.ListSecureResourcesPage.BuildUrl(this.applicationId), "Secure Resources"
                )
                {
                }.ToSecuredLink(BuildMasterSecuredTask.Applications_ManageApplication);

                return (new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                ), exists);
            }

            /// <summary>
            /// Row for a variable, matched by name in the cached application-scope list, ignoring
            /// case. The returned flag is true only when the variable exists and its unprocessed
            /// value differs from the template's initial value. A variable still at that value
            /// counts as not done.
            /// </summary>
            private (StyledTableRow row, bool exists) CreateVariableSettingRow(string variableName, string settingName, string settingPurpose, bool optional, string defaultValue)
            {
                if (string.IsNullOrWhiteSpace(variableName))
                    return (null, false);

                settingName = settingName ?? variableName;

                ISimpleControl settingNameControl;
                ISimpleControl configuredMethodControl;
                string description;

                if (settingPurpose != null)
                    settingPurpose = " to " + settingPurpose;

                // Compares Name.Name with the requested name; the first variable in the cached
                // list that matches is used.
                var variable = this.applicationVariables.FirstOrDefault(v => v.Name.Name.Equals(variableName, StringComparison.OrdinalIgnoreCase));

                bool requireMatch;

                if (variable == null)
                {
                    settingNameControl = optional ? (ISimpleControl)new I(settingName) : (ISimpleControl)new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };
                    // The literal "$" before the interpolation gives text such as "$DeployPath
                    // must be created to deploy."
                    description = $"${variableName} {(optional ? "can" : "must")} be created{settingPurpose}.";

                    requireMatch = false;
                }
                else
                {
                    // For an existing variable, the name links to its edit page in a modal, for
                    // users who can manage the application.
                    settingNameControl = new SecuredModalHyperLink()
                    {
                        Tasks = new[] { BuildMasterSecuredTask.Applications_ManageApplication },
                        Href = Variables.CreateOrEditVariablePage.BuildUrl(variable.Id),
                        InnerText = settingName
                    };

                    // Example: InitialValue "changeme" and a stored value "changeme" give "must be
                    // set", a warning marker around the link, and false. A null initial value also
                    // equals a null stored value.
                    if (defaultValue == variable.UnprocessedValue)
                    {
                        description = $"${variableName} must be set{settingPurpose}.";
                        requireMatch = false;

                        settingNameControl = new InfoBlock(settingNameControl) { BlockType = InfoBlockType.Warning, Solid = false };
                    }
                    else
                    {
                        // A variable whose value was changed is described by its own ToString
                        // output, and it counts as done.
                        description = variable.ToString();
                        requireMatch = true;
                    }
                }

                configuredMethodControl = new A(ApplicationVariablesPage.BuildUrl(this.applicationId), "Variables");

                return (new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                ), requireMatch);
            }

            /// <summary>
            /// Row for a pipeline, looked up in the pipeline cache by application and name; it
            /// counts as done when the cache result holds a pipeline. The display name defaults to
            /// "&lt;name&gt; Pipeline".
            /// </summary>
            private (StyledTableRow row, bool exists) CreatePipelineSettingRow(string pipelineName, string settingName, string settingPurpose, bool optional)
            {
                if (string.IsNullOrWhiteSpace(pipelineName))
                    return (null, false);

                settingName = settingName ?? (pipelineName + " Pipeline");

                if (settingPurpose != null)
                    settingPurpose = " to " + settingPurpose;

                ISimpleControl settingNameControl;
                ISimpleControl configuredMethodControl;
                string description;
                bool exists;

                var results = PipelineCache.GetPipeline(this.applicationId, pipelineName);
                var script = results.Pipeline;
                if (script == null)
                {
                    settingNameControl = optional ? (ISimpleControl)new I(settingName) : (ISimpleControl)new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };
                    description = $"A pipeline named \"{pipelineName}\" {(optional ? "can" : "must")} be created{settingPurpose}.";

                    exists = false;
                }
                else
                {
                    // The overview link is built from a pipeline item id parsed from this
                    // application and the pipeline name.
                    settingNameControl = new A(Pipelines.PipelineOverviewPage.BuildUrl(RaftItemId.Parse(RaftItemType.Pipeline, this.applicationId, pipelineName), this.applicationId), settingName);

                    description = $"The \"{pipelineName}\" pipeline is used{settingPurpose}.";

                    exists = true;
                }

                // The list link needs the manage-pipeline task, not the manage-application task
                // used by most other rows.
                configuredMethodControl = new SecuredLink()
                {
                    InnerText = "Pipelines",
                    Tasks = new[] { BuildMasterSecuredTask.Pipelines_ManagePipeline },
                    Href = Pipelines.ListPipelinesPage.BuildUrl(this.applicationId, global: false),
                    ApplicationId = this.applicationId
                };

                return (new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                ), exists);
            }

            /// <summary>
            /// Row for a release template loaded from the application's raft by name; it counts as
            /// done when the load returns a template. The link to the found template needs the
            /// manage-release task.
            /// </summary>
            private (StyledTableRow row, bool exists) CreateReleaseTemplateSettingRow(string releaseTemplateName, string settingName, string settingPurpose, bool optional)
            {
                if (string.IsNullOrWhiteSpace(releaseTemplateName))
                    return (null, false);

                settingName = settingName ?? releaseTemplateName;

                if (settingPurpose != null)
                    settingPurpose = " to " + settingPurpose;

                ISimpleControl settingNameControl;
                ISimpleControl configuredMethodControl;
                string description;
                bool exists;

                var results = ReleaseTemplate.LoadFromRaft(this.applicationId, releaseTemplateName);
                var script = results.ReleaseTemplate;
                if (script == null)
                {
                    settingNameControl = optional ? (ISimpleControl)new I(settingName) : (ISimpleControl)new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };
                    description = $"A release template named \"{releaseTemplateName}\" {(optional ? "can" : "must")} be created{settingPurpose}.";

                    exists = false;
                }
                else
                {
                    settingNameControl = new SecuredLink()
                    {
                        InnerText = settingName,
                        Tasks = new[] { BuildMasterSecuredTask.Releases_ManageRelease },
                        Href = Pages.ReleaseTemplates.ReleaseTemplateOverviewPage.BuildUrl(this.applicationId, results.RaftItemId),
                        ApplicationId = this.applicationId
                    };

                    description = $"The \"{releaseTemplateName}\" release template is used{settingPurpose}.";

                    exists = true;
                }

                configuredMethodControl = new A(Pages.ReleaseTemplates.ListReleaseTemplatesPage.BuildUrl(this.applicationId, global: false), "Release Templates");

                return (new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                ), exists);
            }

            /// <summary>
            /// Row for an OtterScript item in the raft. Missing items get the usual italic or
            /// warning display. An existing item counts as done unless the template marks it as
            /// needing edits and AH.ParseInt of its item version is 0.
            /// </summary>
            private (StyledTableRow row, bool exists) CreatePlanSettingRow(string planName, string settingName, string settingPurpose, bool optional, bool requiresEdit)
            {
                bool exists = false;

                if (string.IsNullOrWhiteSpace(planName))
                    return (null, exists);

                // The display name defaults to "<name> script".
                settingName = settingName ?? (planName + " script");

                if (settingPurpose != null)
                    settingPurpose = " to " + settingPurpose;

                ISimpleControl settingNameControl;
                ISimpleControl configuredMethodControl;
                string description;

                var results = Privobex.BuildMaster.Rafts.RaftItems.GetItem(RaftItemType.OtterScript, this.applicationId, planName, null);
                if (!results.Exists)
                {
                    if (optional)
                    {
                        settingNameControl = new I(settingName);
                        description = $"An OtterScript script named \"{planName}\" can be created{settingPurpose}.";
                    }
                    else
                    {
                        settingNameControl = new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };
                        description = $"An OtterScript script named \"{planName}\" must be created{settingPurpose}.";
                    }
                }
                else
                {
                    // Example: item version "0" with RequiresEdit set gives a warning around the
                    // editor link, "must be edited", and a false flag. The same item with
                    // RequiresEdit unset counts as done.
                    if (AH.ParseInt(results.Item.ItemVersion) == 0 && requiresEdit)
                    {
                        settingNameControl = new InfoBlock(new PopupHyperlink(Scripts.EditScriptPage2.BuildUrl(results.RaftItemId), settingName)) { Solid = false, BlockType = InfoBlockType.Warning };
                        description = $"The \"{planName}\" OtterScript script must be edited{settingPurpose}.";
                    }
                    else
                    {
                        settingNameControl = new PopupHyperlink(Scripts.EditScriptPage2.BuildUrl(results.RaftItemId), settingName);
                        description = $"The \"{planName}\" OtterScript script is used{settingPurpose}.";
                        exists = true;
                    }
                }

                // Always links to this application's script list, whether the script was found or
                // not.
                configuredMethodControl = new A(Scripts.ListScriptsPage.BuildUrl(this.applicationId, null), "Scripts");

                return (new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                ), exists);
            }

            /// <summary>
            /// Row for a build trigger. Both webhooks and repository monitors owned by this
            /// application are searched; "*" accepts any of them, and other names must match,
            /// ignoring case. Either kind of match makes the setting done.
            /// </summary>
            private (StyledTableRow row, bool exists) CreateBuildTriggerRow(string triggerName, string settingName, string settingPurpose, bool optional)
            {
                bool exists = false;

                if (string.IsNullOrWhiteSpace(triggerName))
                    return (null, exists);

                settingName = settingName ?? "Build Trigger";

                if (settingPurpose != null)
                    settingPurpose = " to " + settingPurpose;

                ISimpleControl settingNameControl;
                ISimpleControl configuredMethodControl;
                string description;

                // Only triggers whose Application_Id equals this application are considered; other
                // triggers never satisfy the setting.
                var matchWebhook = DB.Webhooks_GetWebhooks("Y").FirstOrDefault(wh => wh.Application_Id.Equals(this.applicationId) && (triggerName == "*" || wh.Webhook_Name.Equals(triggerName, StringComparison.OrdinalIgnoreCase)));
                var matchRepository = DB.RepositoryMonitors_GetRepositoryMonitors("Y").FirstOrDefault(rm => rm.Application_Id.Equals(this.applicationId) && (triggerName == "*" || rm.RepositoryMonitor_Name.Equals(triggerName, StringComparison.OrdinalIgnoreCase)));
                if (matchWebhook == null && matchRepository == null)
                {
                    var resourceName = triggerName == "*" ? "" : $"named \"{triggerName}\"";

                    settingNameControl = optional ? (ISimpleControl)new I(settingName) : (ISimpleControl)new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };
                    description = $"A build trigger {resourceName} {(optional ? "can" : "must")} be created{settingPurpose}.";
                }
                else
                {
                    // When both kinds match, the repository monitor's edit page is linked and the
                    // webhook is not shown.
                    if (matchRepository != null)
                    {
                        settingNameControl = new SecuredModalHyperLink
                        {
                            InnerText = settingName,
                            Href = Administration.AutomaticBuildTriggers.EditRepositoryMonitorPage.BuildUrl(matchRepository.RepositoryMonitor_Id),
                            Tasks = new[] { BuildMasterSecuredTask.Applications_ManageApplication },
                            ApplicationId = this.applicationId
                        };
                    }
                    else
                    {
                        settingNameControl = new SecuredModalHyperLink
                        {
                            InnerText = settingName,
                            Href = ResourceMonitors.EditWebhookPage.BuildUrl(matchWebhook.Webhook_Id),
                            Tasks = new[] { BuildMasterSecuredTask.Applications_ManageApplication },
                            ApplicationId = this.applicationId
                        };
                    }

                    description = $"The \"{triggerName}\" script will be used{settingPurpose}.";
                    exists = true;
                }

                configuredMethodControl = new A(ApplicationAutomaticBuildTriggersPage.BuildUrl(this.applicationId), "Triggers");
                return (new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                ), exists);
            }

            /// <summary>
            /// Row for an issue source. A source with no application is treated as this
            /// application's through GetValueOrDefault, so both global sources and this
            /// application's own sources qualify. The first one whose name matches, or any one for
            /// "*", is used.
            /// </summary>
            private (StyledTableRow row, bool exists) CreateIssueSourceSettingRow(string issueSourceName, string settingName, string settingPurpose, bool optional)
            {
                bool exists = false;

                if (string.IsNullOrWhiteSpace(issueSourceName))
                    return (null, exists);

                settingName = settingName ?? "Issue Source";

                if (settingPurpose != null)
                    settingPurpose = " to " + settingPurpose;

                ISimpleControl settingNameControl;
                ISimpleControl configuredMethodControl;
                string description;

                var match = Data.DB.IssueSources_GetIssueSources(null).Where(i => this.applicationId == i.Application_Id.GetValueOrDefault(this.applicationId)).Where(i => issueSourceName == "*" || i.IssueSource_Name.Equals(issueSourceName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                // The name fragment has a leading space, so "*" gives "An issue source must be
                // created…" and "jira" gives "An issue source named "jira" must be created…".
                var issueSourceNameText = issueSourceName == "*" ? "" : $" named \"{issueSourceName}\"";
                if (match == null)
                {
                    settingNameControl = optional ? (ISimpleControl)new I(settingName) : (ISimpleControl)new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };
                    description = $"An issue source{issueSourceNameText} {(optional ? "can" : "must")} be created{settingPurpose}.";
                }
                else
                {
                    settingNameControl = new SecuredModalHyperLink()
                    {
                        InnerText = settingName,
                        Href = Issues.EditIssueSourcePage.BuildUrl(match.IssueSource_Id),
                        Tasks = new[] { BuildMasterSecuredTask.Applications_ManageApplication },
                        ApplicationId = this.applicationId
                    };

                    description = $"This issue source{issueSourceNameText} will be used{settingPurpose}.";
                    exists = true;
                }

                configuredMethodControl = new A(Issues.ListIssuesPage.BuildUrl(this.applicationId), "Issues");
                return (new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                ), exists);
            }

            /// <summary>
            /// Row for an application configuration file, matched by file path, ignoring case, or
            /// any file for "*". The flag starts true and turns false only when no file matches. A
            /// file still at version 1 with RequiresEdit set gets a warning but still counts as
            /// done.
            /// </summary>
            private (StyledTableRow row, bool exists) CreateConfigurationFileSettingRow(string configurationFileName, string settingName, string settingPurpose, bool optional, bool requiresEdit)
            {
                if (string.IsNullOrWhiteSpace(configurationFileName))
                    return (null, false);

                var exists = true;

                var defaultName = configurationFileName == "*" ? "Configuration File" : configurationFileName;

                settingName = settingName ?? defaultName;

                // No " to " prefix is added here, because the sentences below put "to" before the
                // purpose themselves. A null purpose gets a default sentence ending.
                settingPurpose = settingPurpose ?? "store environment-specific settings after deploying your application";

                int appId = this.applicationId;
                ISimpleControl settingNameControl;
                ISimpleControl configuredMethodControl;
                string description;

                var match = Data.DB.ConfigurationFiles_GetConfigurationFiles(appId, null, null, null, null).ConfigurationFiles_Extended.Where(c => (configurationFileName == "*" || c.FilePath_Text.Equals(configurationFileName, StringComparison.OrdinalIgnoreCase))).FirstOrDefault();
                if (match == null)
                {
                    var resourceName = configurationFileName == "*" ? "" : $" named \"{configurationFileName}\"";

                    settingNameControl = optional ? (ISimpleControl)new I(settingName) : (ISimpleControl)new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };
                    // The text says "should" whether or not the setting is optional; only the name
                    // display changes.
                    description = $"An application configuration file{resourceName} should be created to {settingPurpose}.";

                    exists = false;
                }
                else
                {
                    // For "*" the link shows the matched file's own path, because "Configuration
                    // File" would not say which file was found.
                    settingNameControl = new PopupHyperlink(Pages.ConfigFiles.EditConfigurationFilePage.BuildUrl(match.ConfigurationFile_Id), configurationFileName == "*" ? match.FilePath_Text : settingName);
                    // LatestVersion_Version_Number of 1 is taken to mean the file has not been
                    // edited since it was created.
                    if (requiresEdit && match.LatestVersion_Version_Number == 1)
                    {
                        settingNameControl = new InfoBlock(settingNameControl) { BlockType = InfoBlockType.Warning, Solid = false };
                        description = $"The application configuration must be edited to {settingPurpose}.";
                    }
                    else
                    {
                        description = $"This file is used to {settingPurpose}.";
                    }
                }

                configuredMethodControl = new A(Pages.ConfigFiles.ConfigurationFileOverviewPage.BuildUrl(appId), "Configuration Files");
                return (new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                ), exists);
            }

            /// <summary>
            /// Row for a text template in the raft, looked up by name for this application; it
            /// counts as done when the item exists. A found item's link shows its name scoped to
            /// this application, not the display name.
            /// </summary>
            private (StyledTableRow row, bool exists) CreateTextTemplateSettingRow(string textTemplateName, string settingName, string settingPurpose, bool optional, bool requiresEdit)
            {
                if (string.IsNullOrWhiteSpace(textTemplateName))
                    return (null, false);

                settingName = settingName ?? (textTemplateName ?? "Text Template File");
                settingPurpose = settingPurpose ?? "store templated configuration data during deployment";

                ISimpleControl settingNameControl;
                ISimpleControl configuredMethodControl;
                string description;
                bool exists;

                var results = Privobex.BuildMaster.Rafts.RaftItems.GetItem(RaftItemType.TextTemplate, this.applicationId, textTemplateName, null);
                if (!results.Exists)
                {
                    var resourceName = $" named \"{textTemplateName}\"";

                    settingNameControl = optional ? (ISimpleControl)new I(settingName) : (ISimpleControl)new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };
                    description = $"A text template file{resourceName} should be created to {settingPurpose}.";

                    exists = false;
                }
                else
                {
                    settingNameControl = new PopupHyperlink(ScriptAssets.EditTextTemplatePage.BuildUrl(results.RaftItemId), results.GetScopedName(this.applicationId));
                    description = $"This is used to {settingPurpose}.";

                    exists = true;
                }

                configuredMethodControl = new A(TextTemplates.TextTemplatesOverviewPage.BuildUrl(this.applicationId, null), "Text Templates");
                return (new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                ), exists);
            }

            /// <summary>
            /// Row for package sources. There is no name to match: any package source whose
            /// resource name is neither "Templates" nor "Extensions" makes it done. The found case
            /// always shows the display name in italics.
            /// </summary>
            private (StyledTableRow row, bool exists) CreatePackageSourceSettingRow(string settingName, string settingPurpose, bool optional)
            {
                bool exists = false;
                settingName = settingName ?? "Package Source";
                settingPurpose = settingPurpose ?? "connect to a package feed to push and/or pull packages";

                // The two excluded names are compared ignoring case, so sources called "templates"
                // or "EXTENSIONS" do not count either.
                if (!SDK.GetPackageSources().Any(s => !s.ResourceInfo.Name.Equals("Templates", StringComparison.OrdinalIgnoreCase) && !s.ResourceInfo.Name.Equals("Extensions", StringComparison.OrdinalIgnoreCase)))
                {
                    ISimpleControl settingNameControl = optional ? (ISimpleControl)new I(settingName) : (ISimpleControl)new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };
                    var description = $"A package source {(optional ? "should" : "must")} be created to {settingPurpose}.";
                    var configuredMethodControl = new A(SecureResources.ListSecureResourcesPage.BuildUrl(this.applicationId), "Secure Resources");

                    return (new StyledTableRow(
                        settingNameControl,
                        description,
                        configuredMethodControl
                    ), exists);
                }

                ISimpleControl settingName2Control = new I(settingName);
                var description2 = $"This is used to {settingPurpose}.";
                var configuredMethodControl2 = new A(SecureResources.ListSecureResourcesPage.BuildUrl(this.applicationId), "Secure Resources");

                exists = true;

                return (new StyledTableRow(
                    settingName2Control,
                    description2,
                    configuredMethodControl2
                ), exists);
            }

            /// <summary>
            /// Row for a container source. A match needs a non-blank resource name, a source with
            /// that name (ignoring case), and the same application id as this application. A blank
            /// resource name is always reported as missing.
            /// </summary>
            private (StyledTableRow row, bool exists) CreateContainerSourceSettingRow(string settingName, string settingPurpose, bool optional, string resourceName, string initialPrefix)
            {
                settingName = settingName ?? "Container Source";
                settingPurpose = settingPurpose ?? "connect to a container registry to push and/or pull container images";
                bool exists;

                var match = string.IsNullOrWhiteSpace(resourceName) ? null : SDK.GetContainerSources().FirstOrDefault(cs => cs.ResourceInfo?.Name?.Equals(resourceName, StringComparison.OrdinalIgnoreCase) == true && cs.ResourceInfo.ApplicationId == this.applicationId);
                exists = match != null;
                ISimpleControl settingNameControl;
                ISimpleControl configuredMethodControl;
                string description;
                if (!exists)
                {
                    settingNameControl = optional ? (ISimpleControl)new I(settingName) : (ISimpleControl)new InfoBlock(settingName) { BlockType = InfoBlockType.Warning, Solid = false };
                    description = $"A container source {(optional ? "should" : "must")} be created to {settingPurpose}.";
                    exists = false;
                }
                else
                {
                    var link = new SecuredModalHyperLink
                    {
                        InnerText = settingName,
                        Href = SecureResources.EditSecureResourcePage.BuildUrl(match.ResourceInfo.Id),
                        Tasks = new[] { BuildMasterSecuredTask.Applications_ManageApplication }
                    };
                    // When the registry prefix still equals the template's initial prefix,
                    // ignoring case, the link gets a warning marker. The flag stays true in that
                    // case.
                    settingNameControl = match.RegistryPrefix.Equals(initialPrefix, StringComparison.OrdinalIgnoreCase) ? (ISimpleControl)new InfoBlock(link) { BlockType = InfoBlockType.Warning, Solid = false } : link;
                    description = $"This is used to {settingPurpose}.";
                    exists = true;
                }

                // Always links to this application's secure resources list, whether a container
                // source was found or not.
                configuredMethodControl = new A(SecureResources.ListSecureResourcesPage.BuildUrl(this.applicationId), "Secure Resources");

                return (new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                ), exists);
            }

            /// <summary>
            /// Builds the "Advanced" row by comparing the template's nullable bool settings with
            /// the application's configuration. It returns null when the template sets none of them
            /// or when every one it sets already matches, so callers drop the row.
            /// </summary>
            private StyledTableRow CreateConfigurationRow(ApplicationConfigurationTemplate config, ApplicationConfiguration appConfig)
            {
                if (config == null)
                    return null;

                bool allSame = true;
                var changes = new Dictionary<string, bool>();

                // Reflection over the template's public properties; only bool? properties take
                // part, and a null value means the template leaves that setting alone.
                foreach (var prop in typeof(ApplicationConfigurationTemplate).GetProperties())
                {
                    if (prop.PropertyType != typeof(bool?))
                        continue;

                    // Each non-null value goes into changes. The property with the same name on
                    // ApplicationConfiguration is read as a bool and compared. After the first
                    // mismatch no more comparisons are made, but values keep being collected.
                    var value = (bool?)prop.GetValue(config);
                    if (value != null)
                    {
                        changes.Add(prop.Name, value.Value);
                        // A null application configuration is compared as a default
                        // ApplicationConfiguration, so only the defaults decide the result.
                        if (allSame)
                            allSame = (bool)typeof(ApplicationConfiguration).GetProperty(prop.Name).GetValue(appConfig ?? new ApplicationConfiguration()) == value;
                    }
                }

                if (allSame)
                    return null;

                ISimpleControl settingNameControl = new InfoBlock("Advanced") { Solid = false, BlockType = InfoBlockType.Warning };
                // Every value the template sets is listed, not only the mismatched ones: template
                // A=true,B=false against A=true,B=true gives "A=True, B=False".
                var description = "The following advanced settings should be configured: " + string.Join(", ", changes.Select(k => string.Format("{0}={1}", k.Key, k.Value)));

                // Links to Advanced Settings; the link needs the manage-application task for this
                // application.
                ISimpleControl configuredMethodControl = new SecuredLink()
                {
                    Href = AdvancedApplicationSettingsPage.BuildUrl(this.applicationId),
                    InnerText = "Advanced Settings",
                    ApplicationId = this.applicationId,
                    Tasks = new[] { BuildMasterSecuredTask.Applications_ManageApplication }
                };

                return new StyledTableRow(
                    settingNameControl,
                    description,
                    configuredMethodControl
                );
            }
        }
    }
}
