/*
 * Runs a multi-step modal wizard that creates a configuration file record and its instances for
 * one application, with the option to import the file's contents from a Git branch. The step, the
 * config type and a temporary-state id travel in the query string, and BuildUrl carries all three
 * between requests. Each step's postback merges its choices into a JSON temporary file named by
 * that id, then redirects to the next step. CreateChildControls picks a local builder by Step. The
 * last step reads the state back, writes the database records and any imported file versions,
 * deletes the temporary file and closes the modal.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Xml;
using Privobex.Agents;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Git;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

/// <summary>
/// Creates a new configuration file.
/// </summary>
[Privobex.Web.PageFree.ModalPage(Width = 640, MinimumHeight = 410)]
[Privobex.Web.PageFree.CanonicalUrl(CreateConfigurationFilePage.UrlPath)]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
internal sealed class CreateConfigurationFilePage : BuildMasterSimplePage, Privobex.BuildMaster.Web.Security.ISecuredByApplication
{
    /// <summary>
    /// Route of this page, which the CanonicalUrl attribute above uses.
    /// </summary>
    private const string UrlPath = "/applications/configuration-files/create";
    /// <summary>
    /// File-name suffixes, compared case-insensitively with EndsWith, that mark a Git path as a
    /// suggested config when no search filter is given. "src/Web.config" matches ".config", and
    /// "prod.appsettings.json" matches "appSettings.json", but "data.json" matches none of them.
    /// </summary>
    private static HashSet<string> configExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".config",
        ".properties",
        "appSettings.json",
        ".ini"
    };

    /// <summary>
    /// Optional in the query string, but CreateChildControls throws an HttpArgumentException when
    /// no cached application has this id.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public Privobex.BuildMaster.ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Takes the enum's default value, Steps.None, when it is absent from the query string, which
    /// runs the cleanup and chooses the first screen.
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    private Steps Step { get; set; }
    /// <summary>
    /// Holds "S", "K" or "D" when a link sets it, and stays null when the user arrives straight at
    /// Git import; the create postback turns null into "S".
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    private string? ConfigType { get; set; }
    /// <summary>
    /// Names the temporary file that stores the wizard's state; it must reach every step's URL so
    /// that all steps read and write the same file.
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    private string? TemporaryConfigId { get; set; }

    /// <summary>
    /// Entry URL with no Step, so the wizard starts at Steps.None.
    /// </summary>
    public static string BuildUrl(Privobex.BuildMaster.ApplicationId applicationId)
    {
        return HttpArgumentProvider.BuildUrl<CreateConfigurationFilePage>(Arg("ApplicationId", applicationId));
    }

    /// <summary>
    /// Skips type selection and opens instance entry with type "D". No TemporaryConfigId is passed,
    /// so CreateChildControls makes a new one.
    /// </summary>
    public static string BuildUrlForDockerRun(Privobex.BuildMaster.ApplicationId applicationId)
    {
        return HttpArgumentProvider.BuildUrl<CreateConfigurationFilePage>(
            Arg("ApplicationId", applicationId),
            Arg("ConfigType", "D"),
            Arg("Step", Steps.EnterInstances)
        );
    }


    /// <summary>
    /// Builds the next step's URL and keeps the application and temporary id. A given configType
    /// overrides the current one. For example, BuildUrl(Steps.EnterInstances, "K") on the type
    /// screen yields Step=EnterInstances, ConfigType=K and the same TemporaryConfigId.
    /// </summary>
    private string BuildUrl(Steps step, string? configType = null)
    {
        return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<CreateConfigurationFilePage>(
            Privobex.Web.PageFree.SimplePageBase.Arg("ApplicationId", this.ApplicationId),
            Privobex.Web.PageFree.SimplePageBase.Arg("Step", step),
            Privobex.Web.PageFree.SimplePageBase.Arg("ConfigType", configType ?? this.ConfigType),
            Privobex.Web.PageFree.SimplePageBase.Arg("TemporaryConfigId", this.TemporaryConfigId)
        );
    }

    /// <summary>
    /// Builds the controls for the current step; every step renders through one of the local
    /// functions declared below the switch.
    /// </summary>
    protected override void CreateChildControls()
    {
        // Gives a fresh request its own "ConfigFile-" prefixed state id before any BuildUrl call,
        // so every link and redirect on the page carries it.
        if (string.IsNullOrEmpty(this.TemporaryConfigId) && this.TemporaryConfigId == null)
            this.TemporaryConfigId = $"ConfigFile-{Guid.NewGuid()}";

        // Stops the page with an argument error when the application can't be resolved, because
        // every step reads its configuration or its id.
        var application = ApplicationCache.GetApplication(this.ApplicationId) ?? throw new HttpArgumentException(nameof(this.ApplicationId), $"Application (ID={this.ApplicationId}) not found");

        // Steps.None starts the wizard, the named steps render their screens, and
        // EnterInstancesForGit shares the instance screen with EnterInstances.
        switch (this.Step)
        {
            case Steps.None:
                // clean up temp files
                try
                {
                    // Runs each time the wizard starts, and walks every temporary file the
                    // database returns, not only this wizard's file.
                    foreach (var file in DB.TemporaryFiles_GetFiles())
                    {
                        // clean up old temp config files
                        if (file.File_Name.StartsWith("ConfigFile-", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only files whose name starts with "ConfigFile-" and that were last
                            // modified more than five days ago are removed; anything newer is
                            // kept.
                            if (DateTime.UtcNow.AddDays(-5) > file.ModifiedOn_Date)
                                DB.TemporaryFiles_DeleteFile(file.File_Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One exception ends the rest of the cleanup loop but is only logged as a
                    // warning, so the wizard still renders.
                    Logger.Log(MessageLevel.Warning, "Cannot delete temporary config files older than 5 days old. " + ex.Message, "Configuration Files", ex.ToString());
                }

                // if git is configured in the application, skip to the import step
                if (application.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.GitRepository))
                    ShowStepImportGit();
                else
                    ShowEnterInstances();

                // An application with a Git source starts at import; any other application starts
                // at instance entry with no ConfigType, which the create step turns into "S".
                break;
            case Steps.SelectType:
                ShowStepSelectType();
                break;
            case Steps.ImportGit:
                ShowStepImportGit();
                break;
            case Steps.EnterInstances:
            case Steps.EnterInstancesForGit:
                ShowEnterInstances();
                break;
            case Steps.CreateFile:
                ShowCreateFilePage();
                break;
            // Any other Step value closes the modal and refreshes the parent page.
            default:
                this.CloseModalWindow(refreshParent: true);
                break;
        }

        // Each pick-list entry is a plain link that goes to the next step with its type code. The
        // classic option leaves this wizard for another page and does not carry the temporary id.
        void ShowStepSelectType()
        {
            this.Title = "Select Configuration File Type";

            // Include the "import" option only in Git is connected
            this.MainContent.Add(
                new PickList(
                    new PickListItem(this.BuildUrl(Steps.ImportGit), "Import File from Git Repository (Recommended)", "Create multiple instances (e.g. Integration, Test, Production) of this file in BuildMaster that you can secure and edit") { Visible = application.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.GitRepository) },
                    new PickListItem(this.BuildUrl(Steps.EnterInstances, "S"), "Create a Blank Configuration File", "You can add instances later"),
                    new PickListItem(this.BuildUrl(Steps.EnterInstances, "K"), "Use Key/Value Pairs and a Template", "Create multiple instances of key/value pairs that will be applied to a template file before deployment"),
                    new PickListItem(CreateOrEditConfigurationFilePage.BuildUrl(this.ApplicationId, null), "Create a Classic Configuration File", "Create a classic BuildMaster Configuration file.  This is the format used by BuildMaster 2022 and below.")
                ),
                new ActionButtonContainer(new CloseModalButtonLink("Cancel"))
            );
        }

        void ShowStepImportGit()
        {
            // Expects at least one Git connection: First() on the list below throws
            // InvalidOperationException when it is empty. Both ways into this step depend on the
            // GitRepository source flag.
            var connections = GitConnection.GetConnections(this.ApplicationId).ToList();

            // Defaults to the first connection. Its field is shown only when there is more than
            // one, so a single repository is chosen silently.
            var ddlGitRepository = new SimpleHtml.Select(
                connections.Select(conn => new SimpleHtml.Option(conn.ConnectionName))
            )
            {
                IsIdRequired = true,
                SelectedValue = connections.First().ConnectionName
            };
            // Loads branch options when the client asks for them, reads the repository selection
            // at that moment, and filters branch names case-insensitively by substring. Its
            // default is the first connection's cached default branch, which may be null.
            var ddlGitBranch = new Select2()
            {
                GetOptionsAsync = (filter, httpContext) =>
                {
                    var repo = connections.First(c => c.ConnectionName == ddlGitRepository.SelectedValue);
                    return repo.GetBranchesAsync(httpContext.CancellationToken).Where(b => string.IsNullOrWhiteSpace(filter) || b.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).Select((b) => new SimpleHtml.Option(b.Name));
                },
                SelectedValue = connections.FirstOrDefault()?.AhCache?.DefaultBranch,
                IsIdRequired = true
            };
            // Each option shows the file's path but has its Git object id as the value, so
            // SelectedValue is an object id and not a path.
            var ddlConfigFile = new Select2()
            {
                GetOptionsAsync = (filter, httpContext) => GetGitFiles(ddlGitRepository.SelectedValue, ddlGitBranch.SelectedValue, filter, httpContext.CancellationToken).Select(file => new SimpleHtml.Option(file.Path, file.ObjectId))
            };
            ddlConfigFile.Attributes.Add("data-placeholder", "Select a suggested config or search for more files...");

            var repositoryPhrase = (connections.Count == 1 ? connections[0].ConnectionName : "a git repository");
            // Starts checked. Unchecking it skips the save below, so no ObjectId is stored and the
            // create step imports nothing.
            var chkImportFromGit = new AhCheckboxInput($"Import file contents from {repositoryPhrase}")
            {
                Checked = true,
            };

            this.MainContent.Add(
                new CuteInfoBox(
                    "Let's Create an Application Configuration File",
                    new SimplePageControl(
                        new P("BuildMaster can store your environment-specific configuration files so that you can secure sensitive data (connection strings, API Keys, etc) and change/deploy configuration files without requiring code changes. See our ", PrivobexDocsLink.ConfigurationFiles("Configuration Files Documentation"), " to learn more."),
                        new P("If this file is already in source control, you can import the contents from your connected repository.")
                    ),
                    "run-git.svg"
                ),
                new SlimFormField("Import options:", chkImportFromGit),
                new Hideable(
                    new SimpleHtml.Div(
                        new SlimFormField("Git Repository:", ddlGitRepository) { Visible = connections.Count > 1 },
                        new SlimFormField("Git Branch:", ddlGitBranch),
                        new SlimFormField("Config File:", ddlConfigFile, new SimpleHtml.SimpleServerValidator(() =>
                            {
                                // Requires a file only while import is checked, so a user who
                                // unchecks can continue with an empty picker.
                                if (chkImportFromGit.Checked && string.IsNullOrWhiteSpace(ddlConfigFile.SelectedValue))
                                    return new ValidationResults(false, "You must select a configuration file to import.");

                                return true;
                            }) { Solid = false })
                        )
                    )
                    {
                        // Hides the repository, branch and file fields while the import checkbox
                        // is unchecked.
                        Hideable.ShowIfChecked(chkImportFromGit)
                    }
                ,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(this.BuildUrl(Steps.SelectType), "All Options...") { Color = ButtonColor.Stone, Solid = false }
                        ),
                    new PostBackButtonLink("Specify Instances »", async () =>
                    {
                        // save the config to a temp file
                        if (chkImportFromGit.Checked)
                        {
                            // Opens a local copy of the selected repository by connection name;
                            // the using block disposes it after the state is saved.
                            var localRepo = await connections.Single(c => c.ConnectionName.Equals(ddlGitRepository.SelectedValue)).GetLocalRepositoryAsync(this.Context.CancellationToken);
                            using (localRepo)
                            {
                                // Merges the Git choice into the stored state with a record "with"
                                // expression. ConfigFile takes the tree item's name when the
                                // object id resolves on that branch, and falls back to the raw
                                // object id otherwise. ObjectId is what the create step later
                                // opens.
                                this.SaveConfig(config => config with
                                {
                                    RepositoryName = ddlGitRepository.SelectedValue,
                                    Branch = ddlGitBranch.SelectedValue,
                                    ConfigFile = localRepo.GetTreeItem(ddlConfigFile.SelectedValue, ddlGitBranch.SelectedValue)?.Name ?? ddlConfigFile.SelectedValue,
                                    ObjectId = ddlConfigFile.SelectedValue,
                                });
                            }
                        }

                        // Keeps the current ConfigType, which may be null, so the create step
                        // treats the file as "S".
                        this.Context.Response.Redirect(this.BuildUrl(Steps.EnterInstancesForGit, this.ConfigType));
                    }),
                    new PostBackButtonLink("Cancel", DeleteConfigAndCloseModal)
                    {
                        CausesValidation = false,
                        Color = ButtonColor.Gray,
                        Hollow = true
                    }
                )
            );
        }

        // Renders instance entry for both instance steps. The header depends first on the Git step
        // and then on the type code, and "D" and "K" only set the title.
        void ShowEnterInstances()
        {
            // generic instructions
            if (this.Step == Steps.EnterInstancesForGit)
            {
                this.MainContent.Add(
                    new CuteInfoBox(
                        "Specify the Configuration File Instances to Create",
                        new SimplePageControl(
                            new P(
                                "An application's configuration file will have different contents based on the environment it's deployed to. These are called \"Instances\" in BuildMaster, and you'll be able to edit, deploy, and secure them separately."
                            ),
                            new P(
                                "You can add or delete instances later."
                            )
                        ),
                        "set-remediation.svg"
                    )
                );
            }
            else if (this.ConfigType == "D")
            {
                this.Title = "Create Docker Run Config";
            }
            else if (this.ConfigType == "K")
            {
                this.Title = "Create a Key/Value Pair Configuration File";
            }
            else
            {
                this.MainContent.Add(
                    new CuteInfoBox(
                        "Let's Create an Application Configuration File",
                        new SimplePageControl(
                            new P(
                                "BuildMaster can store your environment-specific configuration files so that you can secure sensitive data (connection strings, API Keys, etc) and change/deploy configuration files without requiring code changes. See our ",
                                PrivobexDocsLink.ConfigurationFiles("Configuration Files Documentation"),
                                " to learn more."
                            ),
                            new P(
                                "An application's configuration file will have different contents based on the environment it's deployed to. These are called \"Instances\" in BuildMaster, and you'll be able to edit, deploy, and secure them separately."
                            ),
                            new P(
                                "You can add or delete instances later."
                            )
                        ),
                        "set-remediation.svg"
                    )
                );
            }

            // need to obtain the names of the environments so we can suggest instances
            var environments = DB.Environments_GetEnvironments().Select(env => env.Environment_Name);

            // Environment names are passed to the tag box. AllowTagCreation also accepts instance
            // names that match no environment.
            var ttbInstances = new TagTextBox2(environments, environments)
            {
                AllowTagCreation = true
            };
            ttbInstances.Attributes.Add("data-placeholder", "Enter one or more instance names...");

            this.MainContent.Add(
                new SlimFormField(
                    "Instances:",
                    ttbInstances,
                    new SimpleHtml.SimpleServerValidator(() => ttbInstances.SelectedTags.Count <= 0 ? new Privobex.Web.ValidationResults(false, "You must add one or more instances.") : true) { Solid = false }
                ),
                new Privobex.Web.Controls.Layout.ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(this.BuildUrl(Steps.SelectType), "All options...") { Color = ButtonColor.Stone, Solid = false }) { Visible = this.ConfigType != "D" && this.Step != Steps.EnterInstancesForGit },
                    new PostBackButtonLink("Set File Options »", () =>
                    {
                        // Replaces the stored instance list and keeps any Git fields saved on the
                        // earlier step.
                        this.SaveConfig((config) => config with
                        {
                            Instances = [.. ttbInstances.SelectedTags],
                        });

                        this.Context.Response.Redirect(this.BuildUrl(Steps.CreateFile, this.ConfigType));
                    }),
                    new PostBackButtonLink("Cancel", () =>
                    {
                        // Cancelling deletes the temporary state before closing, so abandoned
                        // state doesn't wait for the five-day cleanup.
                        this.DeleteConfig();
                        this.CloseModalWindow(refreshParent: true);
                    })
                    {
                        CausesValidation = false,
                        Color = ButtonColor.Gray,
                        Hollow = true
                    }
                )
            );
        }

        // Final step: collects the name, description, per-instance environment restriction and
        // processing mode, then creates everything in one postback.
        void ShowCreateFilePage()
        {
            if (this.ConfigType == "D")
            {
                this.Title = "Create Docker Run Config";
            }
            else if (this.ConfigType == "K")
            {
                this.Title = "Create a Key/Value Pair Configuration File";
            }
            else
            {
                this.MainContent.Add(
                    new CuteInfoBox(
                        "Ready to Create your Application Configuration File",
                        new SimplePageControl(
                            new P(
                                "Last but not least, enter a name for the configuration file. This should be the name of the file that will be deployed to disk later"
                            ),
                            new P(
                                "You can also configure instance security and other deployment options now, or you can do that later."
                            )
                        ),
                        "name-application.svg"
                    )
                );
            }

            // When the temporary file is missing, LoadConfig returns empty state, so no
            // restriction fields render and no instances are created.
            TemporaryConfig tempConfig = this.LoadConfig();

            // Pre-fills the name from the imported Git file name, or "DockerRun" for type "D";
            // otherwise the field starts empty and is required.
            var txtConfigFileName = new AhTextInput
            {
                Value = tempConfig.ConfigFile ?? (this.ConfigType == "D" ? "DockerRun" : null),
                Required = true,
                ServerValidate = v =>
                {
                    // Rejects a name that matches an existing file path of this application
                    // case-insensitively. For example, "web.config" is refused when "Web.config"
                    // exists.
                    var existing = DB.ConfigurationFiles_GetConfigurationFiles(this.ApplicationId, YNIndicator.Yes, YNIndicator.No, YNIndicator.No);
                    if (existing.ConfigurationFiles_Extended.Where(cf => cf.FilePath_Text.Equals(v, StringComparison.OrdinalIgnoreCase)).Any())
                        return new Privobex.Web.ValidationResults(false, "A configuration file with this name already exists.");

                    return true;
                }
            };

            var txtDescription = new AhTextArea
            {
                Placeholder = "Describe how this configuration is used",
                Rows = 4,
            };

            this.MainContent.Add(
                new SlimFormField("File Name:", txtConfigFileName),
                new SlimFormField("Description:", txtDescription)
            );

            this.MainContent.Add(
                new SimpleHtml.Div(InfoBox.Info("You can control which users can view, edit, and deploy instances within a configuration file. This is done by associating an instance with an Environment.")) { Class = "slim-form-field", Attributes = { ["data-category"] = "Instance security" }, Style = "border:0; padding:0" }
            );

            // instance restrictions
            var environments = DB.Environments_GetEnvironments();
            // Maps each instance name to its restriction dropdown so the create postback can read
            // the chosen environment per instance. Dictionary.Add throws ArgumentException if the
            // stored list has the same name twice.
            var dicRestricts = new Dictionary<string, SimpleHtml.Select>();
            foreach (var instance in tempConfig.Instances)
            {
                // The first option has an empty value for no restriction. An environment whose
                // name equals the instance name ignoring case is preselected, so instance
                // "production" defaults to "Production Environment".
                var restrictInstance = new SimpleHtml.Select(
                    new SimpleHtml.Option("(any environment)", string.Empty),
                    environments.Select(e => new SimpleHtml.Option(e.Environment_Name + " Environment", e.Environment_Id.ToString(), instance.Equals(e.Environment_Name, StringComparison.OrdinalIgnoreCase)))
                );

                dicRestricts.Add(instance, restrictInstance);

                var formField = new SlimFormField($"Restrict \"{instance}\" to:", restrictInstance)
                {
                    Category = "Instance security"
                };

                this.MainContent.Add(formField);
            }

            // variable replacement
            var ddlVariableReplacement = new SimpleHtml.Select(
                new SimpleHtml.Option("No processing (deploy file as is)", "N") { Visible = this.ConfigType != "K" },
                new SimpleHtml.Option("Replace variables ($MyVar, $ReleaseNumber, etc.)", "S"),
                new SimpleHtml.Option("Advanced processing (<%if ...%>, <%foreach...%>, etc.)", "A") { Visible = (this.ConfigType != "D") }
            );

            // Only takes effect when a Git object id was saved; checked, it puts a backtick before
            // each "$" byte of the imported content.
            var chkUpdateFile = new AhCheckboxInput("Escape \"$\" characters before importing file from Git");

            this.MainContent.Add(
                new SimpleHtml.Div(InfoBox.Info("Prior to deploying the file to disk, BuildMaster can replace variables or perform advanced processing that allows you to show/hide sections based on if/else statements. ")) { Class = "slim-form-field", Attributes = { ["data-category"] = "Deployment options" }, Style = "border:0; padding:0" },
                new SlimFormField("Predeployment Processing:", ddlVariableReplacement)
                {
                    Category = "Deployment options"
                },
                new Hideable(
                    new SlimFormField("Options:", chkUpdateFile)
                    {
                        Category = "Deployment options",
                        Visible = !string.IsNullOrEmpty(tempConfig.ObjectId),
                    })
                {
                    // Also hidden while "N" is selected.
                    Hideable.HideIf(ddlVariableReplacement, "N")
                }
            );

            this.MainContent.Add(
                new ActionButtonContainer(
                    new PostBackButtonLink("Create Configuration File", async () =>
                    {
                        // pretty long... mostly to create files and instances in db
                        int configId;
                        // creates the config file record
                        if (this.ConfigType == null)
                            this.ConfigType = "S";

                        // Creates the configuration file record and takes its id from the returned
                        // nullable value. A ConfigType of "git" is stored as "S".
                        configId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(
                            this.ApplicationId,
                            txtConfigFileName.Value,
                            filePath: null,
                            description: txtDescription.Value,
                            configType: this.ConfigType == "git" ? "S" : this.ConfigType,
                            processingType: ddlVariableReplacement.SelectedValue)
                        ).Value;

                        // The key/value template instance is created first so the instances
                        // created next can name "Template" as their template.
                        if (this.ConfigType == "K")
                        {
                            // create a template instance restricted to no environment
                            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(configId, "Template", null, template: YNIndicator.Yes, templateFormat: "K", configType: "T");
                        }

                        // create the instances
                        var tempConfig = this.LoadConfig();
                        // Reloads the stored instances and creates one record for each. Type "K"
                        // maps to instance type "K", "D" to "C", and any other type to "T";
                        // key/value instances also reference "Template".
                        foreach (string instance in tempConfig.Instances)
                        {
                            // Looks up the dropdown built for this name on the same request; a
                            // stored name that has no entry throws KeyNotFoundException.
                            var cb = dicRestricts[instance];
                            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(configId, instance, AH.ParseInt(cb.SelectedValue), template: YNIndicator.No, templateInstanceName: this.ConfigType == "K" ? "Template" : null, configType: this.ConfigType == "K" ? "K" : this.ConfigType == "D" ? "C" : "T");
                        }

                        // only import file from git if it was selected
                        if (!string.IsNullOrEmpty(tempConfig.ObjectId))
                        {
                            // Finds the connection again by the saved repository name; if it no
                            // longer exists, the import is skipped without an error.
                            var conn = GitConnection.GetConnections(this.ApplicationId).Where(conn => conn.ConnectionName == tempConfig.RepositoryName).FirstOrDefault();
                            if (conn != null)
                            {
                                using var localRepo = await conn.GetLocalRepositoryAsync(this.Context.CancellationToken);
                                using var blob = localRepo.OpenBlob(tempConfig.ObjectId);

                                MemoryStream outStream = new MemoryStream();
                                // Copies byte by byte and writes a backtick before each "$". For
                                // example, the bytes "a$b" become "a`$b".
                                if (chkUpdateFile.Checked)
                                {
                                    int data;
                                    while ((data = blob.ReadByte()) != -1)
                                    {
                                        if (data == '$')
                                            outStream.WriteByte((byte)'`');

                                        outStream.WriteByte((byte)data);
                                    }
                                }
                                else
                                {
                                    // Without escaping, the blob is copied unchanged.
                                    blob.CopyTo(outStream);
                                }

                                var sb = new StringBuilder();
                                // Builds one XML document with a ConfigFiles root and one Version
                                // element per instance, each holding the same Base64 content.
                                // Instances "Test" and "Prod" produce two Version elements with
                                // the same File_Bytes.
                                using (var xmlWriter = XmlWriter.Create(sb, new XmlWriterSettings { Indent = false }))
                                {
                                    xmlWriter.WriteStartElement("ConfigFiles");
                                    foreach (string instance in tempConfig.Instances)
                                    {
                                        xmlWriter.WriteStartElement("Version");
                                        xmlWriter.WriteAttributeString("Instance_Name", instance);
                                        xmlWriter.WriteAttributeString("File_Bytes", Convert.ToBase64String(outStream.ToArray()));
                                        xmlWriter.WriteEndElement();
                                    }
                                    xmlWriter.WriteEndElement();
                                }

                                // All instance versions are written in one call with the
                                // serialized XML.
                                DB.ConfigurationFiles_CreateConfigurationFileVersions(configId, sb.ToString());
                            }
                        }

                        // The temporary state is deleted only after all records are written, so an
                        // exception above leaves it for the cleanup in Steps.None.
                        this.DeleteConfig();

                        // close and go to appropriate config page
                        this.CloseModalWindow(this.ConfigType == "D" ? ListDockerRunConfigurations.BuildUrl(this.ApplicationId.Id) : ConfigurationFileOverviewPage.BuildUrl(this.ApplicationId.Id));
                    }),
                    new PostBackButtonLink("Cancel", DeleteConfigAndCloseModal)
                    {
                        CausesValidation = false,
                        Color = ButtonColor.Gray,
                        Hollow = true
                    }
                )
            );
        }

        // Async iterator for the file picker. It yields nothing when no connection has the given
        // name. It walks the whole branch tree first and yields only after the walk ends, so the
        // picker receives no options until the full tree has been scanned.
        async IAsyncEnumerable<ConfigFileInfo> GetGitFiles(string? repositoryName, string? branch, string? filter, [EnumeratorCancellation] CancellationToken cancelationToken = default)
        {
            var connections = GitConnection.GetConnections(this.ApplicationId);
            var conn = connections.Where(conn => conn.ConnectionName == repositoryName).FirstOrDefault();
            if (conn == null)
                yield break;

            ConfigFileInfo? info = null;
            using (var localRepo = await conn.GetLocalRepositoryAsync(cancelationToken))
            {
                List<ConfigFileInfo> infos = [];
                // Visits each path on the branch with its object id and a function that opens the
                // blob; the callback returns true for every path.
                localRepo.TraverseTree(new GitBrowseTarget(GitBrowseTargetType.Branch, branch), (path, objectId, openBlob) =>
                {
                    // With no filter, only the suffixes in configExtensions count. With a filter,
                    // any path containing it case-insensitively counts, so "web" matches both
                    // "src/Web.config" and "web/index.html".
                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        if (configExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                        {
                            // The blob is opened only to read its length for the option record and
                            // is closed right away.
                            using (var blob = openBlob())
                            {
                                infos.Add(new ConfigFileInfo(PathEx.GetFileName(path), path, objectId, blob.Length));
                            }
                        }
                    }
                    else if (path.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    {
                        using (var blob = openBlob())
                        {
                            infos.Add(new ConfigFileInfo(PathEx.GetFileName(path), path, objectId, blob.Length));
                        }
                    }

                    return true;
                });

                foreach (var i in infos)
                {
                    info = i;
                    yield return info;
                }
            }
        }
    }

    /// <summary>
    /// Shared by the Cancel buttons: drops the temporary state, then closes the modal and refreshes
    /// the page behind it.
    /// </summary>
    private void DeleteConfigAndCloseModal()
    {
        this.DeleteConfig();
        this.CloseModalWindow(refreshParent: true);
    }

    /// <summary>
    /// Does nothing when no temporary id is set.
    /// </summary>
    private void DeleteConfig()
    {
        if (this.TemporaryConfigId is not null)
            DB.TemporaryFiles_DeleteFile(this.TemporaryConfigId);
    }

    /// <summary>
    /// Scans every temporary file for an exact name match. Missing state comes back as an empty
    /// record with no instances, and stored state is deserialized from its JSON bytes.
    /// </summary>
    private TemporaryConfig LoadConfig()
    {
        var file = DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == this.TemporaryConfigId);
        if (file == null)
            return new TemporaryConfig(null, null, null, null, [], []);
        else
            return JsonSerializer.Deserialize<TemporaryConfig>(file.Content_Bytes)!;
    }

    /// <summary>
    /// Read-modify-write of the whole state: loads it, applies the caller's update and overwrites
    /// the file. It relies on CreateChildControls having set TemporaryConfigId.
    /// </summary>
    private void SaveConfig(Func<TemporaryConfig, TemporaryConfig> update)
    {
        var newConfig = update(this.LoadConfig());


        var buffer = JsonSerializer.SerializeToUtf8Bytes(newConfig);
        DB.TemporaryFiles_WriteFile(this.TemporaryConfigId!, buffer);
    }

    /// <summary>
    /// Loads the page's stylesheet.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        base.IncludeClientResource(new StylesheetResource("/pages/configfiles/createconfigurationfilepage.cs.css"));
    }

    /// <summary>
    /// One Git file for the picker: its file name, full path, blob object id and size in bytes.
    /// </summary>
    private record ConfigFileInfo(string Name, string Path, string ObjectId, long FileSize);

    /// <summary>
    /// Shape of the JSON temporary file that carries the wizard's choices between requests.
    /// </summary>
    private record TemporaryConfig(string? RepositoryName, string? Branch, string? ConfigFile, string? ObjectId, string[] Instances, Dictionary<string, string> Environments);

    /// <summary>
    /// Query-string values of the wizard's steps; None is the default value and starts the wizard.
    /// </summary>
    private enum Steps
    {
        None,
        SelectType,
        ImportGit,
        EnterInstances,
        EnterInstancesForGit,
        CreateFile,
    }
}
