/*
 * Runs a modal wizard that collects one volume mapping, one port mapping with a network name, one
 * environment variable and a set of instance names, then creates a Docker run configuration file
 * from them. Each step is a separate request chosen by the Step query value. A step's forward
 * button saves that step's inputs into a JSON record in temporary file storage and redirects to
 * the next step's URL. That URL carries the same TemporaryConfigId, so every step reads and
 * updates one shared record. The last step creates the file, its instances and one version per
 * instance, and Cancel on any step deletes the record and closes the modal.
 */
using System.Text;
using System.Text.Json;
using System.Xml;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

[ModalPage(Width = 640, MinimumHeight = 440)]
[CanonicalUrl("/applications/docker-run-configuration/create")]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
[PageTitle("Create Docker Run Config")]
internal sealed class CreateDockerRunConfigurationPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Optional and bound from the query string; it picks the application whose cache entry is read
    /// on each step and which owns the created configuration file.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId ApplicationId { get; set; }
    /// <summary>
    /// When absent, this keeps the enum default, None, which shows the introduction step.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    private Steps Step { get; set; }
    /// <summary>
    /// Names the temporary file that holds the wizard's JSON record between requests; it is handed
    /// from step to step through the URL built by BuildUrl(Steps).
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    private string? TemporaryConfigId { get; set; }

    /// <summary>
    /// Entry URL for opening the wizard; it carries no Step or TemporaryConfigId, so the first
    /// request lands on the introduction and creates a new record id.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId) => HttpArgumentProvider.BuildUrl<CreateDockerRunConfigurationPage>(Arg("ApplicationId", applicationId));

    /// <summary>
    /// Builds the next step's URL and repeats the current TemporaryConfigId, so each step keeps
    /// working on the same stored record.
    /// </summary>
    private string BuildUrl(Steps step) => HttpArgumentProvider.BuildUrl<CreateDockerRunConfigurationPage>(
        Arg("ApplicationId", this.ApplicationId),
        Arg("Step", step),
        Arg("TemporaryConfigId", this.TemporaryConfigId)
    );

    protected override void CreateChildControls()
    {
        // A null id gets a new one with the DockerRun- prefix; the cleanup in the None step relies
        // on that prefix to recognise wizard records.
        if (string.IsNullOrEmpty(this.TemporaryConfigId))
            this.TemporaryConfigId ??= $"DockerRun-{Guid.NewGuid()}";

        var application = ApplicationCache.GetApplication(this.ApplicationId);
        // Only one step's controls are built per request; each step's forward button saves its
        // inputs and redirects with the next Step value, giving None, AddVolumes, AddPorts,
        // AddEnvironmentVariables, EnterInstances and then CreateFile.
        switch (this.Step)
        {
            case Steps.None:
                try
                {
                    // clear out any older tmp files just in case
                    foreach(var file in DB.TemporaryFiles_GetFiles())
                    {
                        // Only wizard records, matched by prefix without regard to case, are
                        // considered, so other temporary files are left alone.
                        if(file.File_Name.StartsWith("DockerRun-", StringComparison.OrdinalIgnoreCase))
                        {
                            // The cutoff is five days before now in UTC. A record last modified
                            // six days ago falls before it and is deleted; one modified two days
                            // ago is kept.
                            var cutoff = DateTime.UtcNow.AddDays(-5);
                            if(cutoff > file.ModifiedOn_Date)
                            {
                                DB.TemporaryFiles_DeleteFile(file.File_Name);
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // A cleanup failure is logged and swallowed, so the wizard still opens.
                    Logger.Log(MessageLevel.Error, "Cannot delete temporary config files older than 5 days old. " + ex.Message, "Configuration Files", ex.ToString());
                }
                this.InitializeDescription();
                break;
            case Steps.AddVolumes:
                this.InitializeVolumes();
                break;
            case Steps.AddPorts:
                this.InitializePorts();
                break;
            case Steps.AddEnvironmentVariables:
                this.InitializeEnvironmentVariables();
                break;
            case Steps.EnterInstances:
                this.InitializeInstances();
                break;
            case Steps.CreateFile:
                this.InitializeCreateFile();
                break;
            // Any Step value that matches no member closes the modal instead of rendering a page.
            default:
                this.CloseModalWindow(true);
                break;
        }       
    }

    private void InitializeDescription()
    {
        const string Title = "Let's Create a Docker Run Config";
        var content = new SimplePageControl(
            new P("A Docker Run Config is used to map volumes, ports, and environment variables to input parameters for the ", new I("docker run"), " command."),
            new P("We'll first walk through setting up your first configuration instance.  Other instances can be configured later.  See our ", PrivobexDocsLink.DockerRunConfig("Docker Run Config Documentation"), " for more information.")
        );

        // Only the buttons are added here; this step writes nothing to the temporary record, so
        // the record first appears when the volume step saves.
        AhControls.Add(
            this.MainContent,
            new CuteInfoBox(Title, content, "create-docker-runconfig.svg"),
            new ActionButtonContainer(
                 new PostBackButtonLink("Add Volume Mapping »", () => this.Context.Response.Redirect(this.BuildUrl(Steps.AddVolumes))),
                 new PostBackButtonLink("Cancel", () => { this.DeleteConfig(); this.CloseModalWindow(true); })
                 { CausesValidation = false, Color = ButtonColor.Gray, Hollow = true }
             )
            );
    }

    private void InitializeVolumes()
    {
        // The fields are prefilled from the stored record, so returning to this URL shows values
        // saved earlier; a new wizard loads an all-null record.
        var config = this.LoadConfig();

        var txtContainerPath = new AhTextInput()
        {
            Value = config?.volumeContainerPath,
            Placeholder = "e.g. myapp-data"
        };

        var txtServerPath = new AhTextInput()
        {
            Value = config?.volumeServerPath,
            Placeholder = "e.g. /var/container-storage/myapp"
        };

        const string Title = "Add Volume Mapping";
        var content = new SimplePageControl(
             new P("Volume mappings will be passed as the ", new I("\"-v  «container-path»:«server-path»\""), " parameter to the ", new I("docker run"), " command. ",
                 "Let's start by adding our first volume mapping.  More volume mappings can be added later."),
             new P(new B("Note:"), " if these values change between environments, just enter PLACEHOLDER for Server Path and you can edit it later.") { Class = "small-text" }
        );

        AhControls.Add
        (
         this.MainContent,
         new CuteInfoBox(Title, content, "create-docker-runconfig-volumes.svg"),
         new SlimFormField("Container Path:", txtContainerPath),
         new SlimFormField("Server Path:", txtServerPath),
         new ActionButtonContainer(
             new PostBackButtonLink("Add Port Mapping »", () => {
                 // AH.NullIf stores an empty input as null, and CreateFile writes the -v line only
                 // when the container path is not null. Leaving it blank therefore drops the
                 // volume argument.
                 this.SaveConfig(config => config with
                 {
                     volumeContainerPath = AH.NullIf(txtContainerPath.Value, string.Empty),
                     volumeServerPath = AH.NullIf(txtServerPath.Value, string.Empty)
                 });
                 // The redirect follows the save, so the next step's LoadConfig sees these values.
                 this.Context.Response.Redirect(this.BuildUrl(Steps.AddPorts));
             }),
             new PostBackButtonLink("Cancel", () => { this.DeleteConfig(); this.CloseModalWindow(true); })
             { CausesValidation = false, Color = ButtonColor.Gray, Hollow = true }
         )
        );
    }

    private void InitializePorts()
    {
        var config = this.LoadConfig();

        var txtContainerPort = new AhTextInput()
        {
            Value = config?.portContainer,
            Placeholder = "e.g.. 80"
        };

        var txtServerPort = new AhTextInput()
        {
            Value = config?.portServer,
            Placeholder = "e.g. 8848"
        };

        var txtNetwork = new AhTextInput()
        {
            Value = config?.networkName,
            Placeholder = "e.g. my-network"
        };

        const string Title = "Add Port Mapping";
        var content = new SimplePageControl(
             new P("Port mappings will be passed as the ", new I("\"-p «container-port»:«server-port»\""), " parameter to the ", new I("docker run"), " command. ",
                 "Next, lets add our first port mapping.  More port mappings can be added later."),
             new P(new B("Note:"), " if these values change between environments, just enter PLACEHOLDER for Server Port and you can edit it later.") { Class = "small-text" }
        );

        AhControls.Add
       (
        this.MainContent,
        new CuteInfoBox(Title, content, "create-docker-runconfig-ports.svg"),
        new SlimFormField("Container Port:", txtContainerPort),
        new SlimFormField("Server Port:", txtServerPort),
        new SlimFormField("Network Name:", txtNetwork),
        new ActionButtonContainer(
            new PostBackButtonLink("Add Environment Variable »", () => 
            {
                // Blank inputs are stored as null. The -p line depends only on the container port,
                // and the --network line depends only on the network name, so each can be skipped
                // by itself.
                this.SaveConfig(config => config with
                {
                    portContainer = AH.NullIf(txtContainerPort.Value, string.Empty),
                    portServer = AH.NullIf(txtServerPort.Value, string.Empty),
                    networkName = AH.NullIf(txtNetwork.Value, string.Empty)
                });
                this.Context.Response.Redirect(this.BuildUrl(Steps.AddEnvironmentVariables));
            }),
            new PostBackButtonLink("Cancel", () => { this.DeleteConfig(); this.CloseModalWindow(true); })
            { CausesValidation = false, Color = ButtonColor.Gray, Hollow = true }
        )
       );

    }

    private void InitializeEnvironmentVariables()
    {
        var config = this.LoadConfig();

        // The loaded record is used directly here; LoadConfig returns an all-null record rather
        // than null when nothing is stored.
        var txtName = new AhTextInput()
        {
            Value = config.envName,
            Placeholder = "e.g., DB_CONN_STR"
        };

        var txtValue = new AhTextInput()
{
            Value = config.envValue,
            Placeholder = "e.g., server=prodsqsv1.corp;database=myapp;username=myappusr;password=hunter42 "
        };

        const string Title = "Add Environment Variable";
        var content = new SimplePageControl(
             new P("Environment variables will be passed as the ", new I("\"-e «name»=«value»\""), " parameter to the ", new I("docker run"), " command. ",
                 "Next, lets add our first environment variable.  More environment variables can be added later."),
             new P(new B("Note:"), " if these values change between environments, just enter PLACEHOLDER for Value and you can edit it later.") { Class = "small-text" }
        );

        AhControls.Add
        (
         this.MainContent,
         new CuteInfoBox(Title, content, "create-docker-runconfig-envvar.svg"),
         new SlimFormField("Name:", txtName),
         new SlimFormField("Value:", txtValue),
         new ActionButtonContainer(
             new PostBackButtonLink("Enter Instances »", () => {
                 // An empty Name stores null, which makes CreateFile omit the -e line even when a
                 // value was typed.
                 this.SaveConfig(config => config with
                 {
                     envName = AH.NullIf(txtName.Value, string.Empty),
                     envValue = AH.NullIf(txtValue.Value, string.Empty)
                 });
                 this.Context.Response.Redirect(this.BuildUrl(Steps.EnterInstances));
             }),
             new PostBackButtonLink("Cancel", () => { this.DeleteConfig(); this.CloseModalWindow(true); })
             { CausesValidation = false, Color = ButtonColor.Gray, Hollow = true }
         )
        );
    }

    private void InitializeInstances()
    {
        // Environment names are offered as suggestions, and AllowTagCreation lets the user type
        // instance names that match no environment.
        var environments = DB.Environments_GetEnvironments().Select(env => env.Environment_Name);
        var ttbInstances = new TagTextBox2(environments, environments)
        {
            AllowTagCreation = true
        };

        ttbInstances.Attributes.Add("data-placeholder", "Enter one or more instance names...");

        const string Title = "Specify the Docker Run Config Instances to Create";
        var content = new SimplePageControl(
            new P("A Docker Run Config will have different contents based on the environment it's deployed to. These are called \"Instances\" in BuildMaster, and you'll be able to edit, deploy, and secure them separately."),
            new P("You can add or delete instances later.")
        );

        AhControls.Add
        (
         this.MainContent,
         new CuteInfoBox(Title, content, "set-remediation.svg"),
         new SlimFormField("Instances:", ttbInstances,
            new SimpleServerValidator(() => ttbInstances.SelectedTags.Count <= 0
                ? new ValidationResults(false, "You must add one or more instances.")
                : true)
                { 
                    Solid = false 
                }
         ),
         new ActionButtonContainer(
             new PostBackButtonLink("Set Configuration Options »", () =>
             {
                 // Saving only replaces Instances; the earlier steps' values are copied unchanged
                 // by the with expression.
                 this.SaveConfig(config => config with
                 {
                     Instances = ttbInstances.SelectedTags.ToArray()
                 });

                 this.Context.Response.Redirect(this.BuildUrl(Steps.CreateFile));
             }),
             new PostBackButtonLink("Cancel", () => { this.DeleteConfig(); this.CloseModalWindow(true); })
             { CausesValidation = false, Color = ButtonColor.Gray, Hollow = true }
         )
        );
    }

    private void InitializeCreateFile()
    {
        const string Title = "Ready to Create your Docker Run Config";
        var content = new SimplePageControl(
            new P("Last but not least, enter a name for the configuration. This name will be used in the Docker run operation later"),
            new P("You can also configure instance security and other deployment options now, or you can do that later.")
        );

        this.MainContent.Add(
            new CuteInfoBox(Title, content, "name-application.svg")
        );

        var config = this.LoadConfig();

        // The name defaults to DockerRun and is required. The server check fails when a
        // configuration file of this application already has the same FilePath_Text, compared
        // without regard to case.
        var txtConfigFileName = new AhTextInput()
        {
            Value = "DockerRun",
            Required = true,
            ServerValidate = v =>
                DB.ConfigurationFiles_GetConfigurationFiles(this.ApplicationId, Privobex.Data.YNIndicator.Yes, Privobex.Data.YNIndicator.No, Privobex.Data.YNIndicator.No).ConfigurationFiles_Extended.Where(cf => cf.FilePath_Text.Equals(v, StringComparison.OrdinalIgnoreCase)).Any()
                    ? new ValidationResults(false, "A DockerRun configuration with this name already exists.")
                    : true
        };

        var txtDescription = new AhTextArea()
        {
            Placeholder = "Describe how this configuration is used",
            Rows = 4
        };

        AhControls.Add(
            this.MainContent,
            new SlimFormField("Name:", txtConfigFileName),
            new SlimFormField("Description:", txtDescription)
            );

        // This Div and the restriction dropdowns below share the "Instance security" category
        // value, so the form can group them.
        this.MainContent.Add(
            new Div(InfoBox.Info("You can control which users can view, edit, and deploy instances within a configuration. This is done by associating an instance with an Environment."))
            { 
                Class = "slim-form-field",
                Attributes = { ["data-category"] = "Instance security" },
                Style = "border:0; padding:0"
            }
        );

        IList<Privobex.BuildMaster.Data.Tables.Environments_Extended> environments = DB.Environments_GetEnvironments();
        // Each instance name is mapped to its own dropdown, so the create handler can find the
        // chosen restriction by instance name.
        var dicRestricts = new Dictionary<string, Select>();

        foreach (var instance in config.Instances)
        {
            // The empty-valued "(any environment)" option comes first. An environment is
            // preselected when its name equals the instance name without regard to case, so an
            // instance named "production" preselects the "Production Environment" option.
            var ddlRestrict = new Select(
                    new Option("(any environment)", string.Empty),
                    environments.Select(e => new Option(e.Environment_Name + " Environment", e.Environment_Id.ToString(), instance.Equals(e.Environment_Name, StringComparison.OrdinalIgnoreCase)))
                );
            dicRestricts.Add(instance, ddlRestrict);
            this.MainContent.Add(
                new SlimFormField($"Restrict \"{instance}\" to:", ddlRestrict)    
                {
                    Category = "Instance security",
                }
            ); 

        }

        // The option values N and S are passed unchanged as the last argument when the
        // configuration file is created.
        var ddlVariableReplacement = new Select(
            new Option("No processing (deploy file as is)", "N"),
            new Option(@"Replace variables ($MyVar, $ReleaseNumber, etc.)", "S")
        );

        AhControls.Add(
            this.MainContent,
            new Div(InfoBox.Info("Prior to deploying the configuration, BuildMaster can replace variables. "))
            { 
                Class = "slim-form-field",
                Attributes = { ["data-category"] = "Deployment options" },
                Style = "border:0; padding:0"
            },
            new SlimFormField("Predeployment Processing:", ddlVariableReplacement)
            {
                Category = "Deployment options"
            }
        );

        this.MainContent.Add(
            new ActionButtonContainer(
                new PostBackButtonLink("Create Configuration", async () =>
                {
                    // The file is created first because its returned id is needed by the instance
                    // and version calls that follow.
                    var configurationFileID = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(this.ApplicationId, txtConfigFileName.Value, null, null, "D", ddlVariableReplacement.SelectedValue)).Value;
                    // The record is loaded again inside the handler, so the instances iterated are
                    // those stored in temporary storage when the button is pressed.
                    var tempConfig = this.LoadConfig();

                    foreach (var instance in tempConfig.Instances)
                    {
                        // The lookup uses the dropdowns built for the same stored instance list
                        // during this request.
                        var ddlRestrict = dicRestricts[instance];

                        await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(
                            configurationFileID,
                            instance,
                            AH.ParseInt(ddlRestrict.SelectedValue),
                            false,
                            null,
                            null,
                            "C"
                        );
                    }

                    //populate file contents
                    var sbDockerRun = new StringBuilder();

                    // Lines are appended in a fixed order: -v, -p, -e, then --network. For
                    // example, container path myapp-data and server path /var/app give "-v
                    // myapp-data:/var/app"; a null server path is interpolated as empty and gives
                    // "-v myapp-data:".
                    if (tempConfig.volumeContainerPath != null)
                    {
                        sbDockerRun.AppendLine($"-v {tempConfig.volumeContainerPath}:{tempConfig.volumeServerPath}");
                    }
                    if (tempConfig.portContainer != null)
                    {
                        sbDockerRun.AppendLine($"-p {tempConfig.portContainer}:{tempConfig.portServer}");
                    }
                    if (tempConfig.envName != null)
                    {
                        sbDockerRun.AppendLine($"-e {tempConfig.envName}={tempConfig.envValue}");
                    }
                    if (tempConfig.networkName != null)
                    {
                        sbDockerRun.AppendLine($"--network={tempConfig.networkName}");
                    }

                    var sbConfigFile = new StringBuilder();
                    // The versions are sent as one XML string: a ConfigFiles root with one Version
                    // element per instance, holding its name and its content as Base64.
                    using (var w = XmlWriter.Create(sbConfigFile, new XmlWriterSettings { Indent = false }))
                    {
                        w.WriteStartElement("ConfigFiles");

                        foreach (var instance in tempConfig.Instances)
                        {

                            w.WriteStartElement("Version");
                            w.WriteAttributeString("Instance_Name", instance);


                            // Each instance receives the same content, the UTF-8 bytes of the
                            // assembled argument lines encoded as Base64.
                            w.WriteAttributeString("File_Bytes", Convert.ToBase64String(PrivobexLib.UTF8Encoding.GetBytes(sbDockerRun.ToString())));

                            w.WriteEndElement();
                        }

                        w.WriteEndElement();
                    }
                    DB.ConfigurationFiles_CreateConfigurationFileVersions(configurationFileID, sbConfigFile.ToString());

                    // The temporary record is removed only after the file, its instances and its
                    // versions have been created.
                    DeleteConfig();
                    // On success the modal goes to the application's Docker run configuration list
                    // instead of simply closing.
                    this.CloseModalWindow(ListDockerRunConfigurations.BuildUrl(this.ApplicationId.Id));
                }),
                new PostBackButtonLink("Cancel", () => { this.DeleteConfig(); this.CloseModalWindow(true); })
                { 
                    CausesValidation = false, Color = ButtonColor.Gray, Hollow = true 
                }
            )
        );
    }


    /// <summary>
    /// Without an id there is no record to remove, so the call is skipped.
    /// </summary>
    private void DeleteConfig()
    {
        if(this.TemporaryConfigId is not null)
        {
            DB.TemporaryFiles_DeleteFile(this.TemporaryConfigId);
        }
    }

    /// <summary>
    /// Looks up the record by exact file name among all temporary files. When none exists, it
    /// returns a record whose strings are all null and whose collections are empty, so callers need
    /// no null checks.
    /// </summary>
    private TemporaryDockerRunConfig LoadConfig()
    {
        var sessionData = DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == this.TemporaryConfigId);
        if (sessionData is null)
        {
            return new TemporaryDockerRunConfig(null, null, null, null, null, null, null, Array.Empty<string>(), []);
        }
        else
        {
            // The stored bytes are the UTF-8 JSON written by SaveConfig, deserialized back into
            // the same record type.
            return JsonSerializer.Deserialize<TemporaryDockerRunConfig>(sessionData.Content_Bytes)!;
        }
    }

    /// <summary>
    /// Read, modify, write: loads the current record, or an empty one, applies the caller's
    /// with-expression, and overwrites the temporary file. Fields the update does not set keep
    /// their stored values.
    /// </summary>
    private void SaveConfig(Func<TemporaryDockerRunConfig, TemporaryDockerRunConfig> update)
    {
    DB.TemporaryFiles_WriteFile(this.TemporaryConfigId, JsonSerializer.SerializeToUtf8Bytes(update(this.LoadConfig())));

    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(
            new StylesheetResource("/pages/configfiles/CreateDockerRunConfigurationPage.css")
        );
    }

    /// <summary>
    /// None is the first member and so the default value, which makes a request without a Step
    /// value show the introduction.
    /// </summary>
    private enum Steps
    {
        None,
        AddVolumes,
        AddPorts,
        AddEnvironmentVariables,
        EnterInstances,
        CreateFile
    }

    /// <summary>
    /// System.Text.Json writes and reads these properties under their declared names, so the JSON
    /// stored between steps uses these exact names.
    /// </summary>
    private record TemporaryDockerRunConfig(
        string volumeContainerPath,
        string volumeServerPath,
        string portContainer,
        string portServer,
        string envName,
        string envValue,
        string networkName,
        string[] Instances,
        Dictionary<string, string> Environments
        );


}
