/*
 * A three-step modal wizard that creates a Docker Compose configuration file for an application.
 * The Step query argument decides which controls CreateChildControls builds, and each step's
 * forward button redirects to a URL that carries ApplicationId, the next Step and
 * TemporaryConfigId. Between requests, the chosen instance names are kept as JSON in a temporary
 * file named by TemporaryConfigId; SaveConfig writes it and LoadConfig reads it back. The final
 * step creates the configuration file, one instance per stored name and a starter version for each
 * instance, then deletes the temporary file. Cancel on any step deletes that file and closes the
 * modal.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

/// <summary>
/// Wizard page, shown as a 640-wide modal and requiring the manage-configuration-files task; its
/// state between steps lives in the query string and a temporary file, not in page fields.
/// </summary>
[Privobex.Web.PageFree.ModalPageAttribute(Width = 640, MinimumHeight = 440)]
[Privobex.Web.PageFree.CanonicalUrlAttribute("/applications/docker-compose/create")]
[Privobex.Security.SecuredTaskRequiredAttribute(Privobex.Security.BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
[Privobex.Web.PageFree.PageTitleAttribute("Create Docker Compose File")]
internal sealed class CreateDockerComposeFilePage : BuildMasterSimplePage, Privobex.BuildMaster.Web.Security.ISecuredByApplication
{
    /// <summary>
    /// Passed into every step URL so that later steps create the file under the same application.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public Privobex.BuildMaster.ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// When the argument is absent the property keeps its default value, None, so the wizard opens
    /// on the description step.
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgumentAttribute(IsOptional = true)]
    private Steps Step { get; set; }

    /// <summary>
    /// Name of the temporary file that holds the wizard's JSON state; it is forwarded on every
    /// redirect so each step reads the same file.
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgumentAttribute(IsOptional = true)]
    private string TemporaryConfigId { get; set; }

    /// <summary>
    /// Entry URL carrying only ApplicationId, so the wizard starts at step None and generates a
    /// fresh temporary id.
    /// </summary>
    public static string BuildUrl(Privobex.BuildMaster.ApplicationId applicationId) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<CreateDockerComposeFilePage>(Privobex.Web.PageFree.SimplePageBase.Arg("ApplicationId", applicationId));
    /// <summary>
    /// Keeps the current TemporaryConfigId in the URL so the next request loads the instances that
    /// this request saved.
    /// </summary>
    private string BuildUrl(Steps step) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<CreateDockerComposeFilePage>(Privobex.Web.PageFree.SimplePageBase.Arg("ApplicationId", this.ApplicationId), Privobex.Web.PageFree.SimplePageBase.Arg("Step", step), Privobex.Web.PageFree.SimplePageBase.Arg("TemporaryConfigId", TemporaryConfigId));

    protected override void CreateChildControls()
    {
        // The generated name looks like DockerCompose-<guid>; the prefix matters because the
        // cleanup in step None selects files by it.
        if (string.IsNullOrEmpty(this.TemporaryConfigId))
        {
            this.TemporaryConfigId ??= $"DockerCompose-{Guid.NewGuid()}";
        }

        var app = Privobex.BuildMaster.ApplicationCache.GetApplication(this.ApplicationId);

        switch (this.Step)
        {
            case Steps.None:
                try
                {
                    // Removes any DockerCompose- temporary file last modified more than five days
                    // before the current UTC time. A file modified six days ago is deleted; one
                    // modified four days ago is kept.
                    foreach (var file in DB.TemporaryFiles_GetFiles())
                        if (file.File_Name.StartsWith("DockerCompose-", StringComparison.OrdinalIgnoreCase))
                            if (DateTime.UtcNow.AddDays(-5) > file.ModifiedOn_Date)
                                DB.TemporaryFiles_DeleteFile(file.File_Name);
                }
                catch (Exception ex)
                {
                    // A cleanup failure is only logged, and the description step is still shown.
                    Logger.Log(MessageLevel.Error, "Cannot delete temporary config files older than 5 days old. " + ex.Message, "Configuration Files", ex.ToString());
                }

                this.InitializeDescription();
                break;

            case Steps.EnterInstances:
                this.InitializeInstances();
                break;

            case Steps.CreateFile:
                this.InitializeCreateFile();
                break;

            // Any Step value outside the enum closes the modal.
            default:
                this.CloseModalWindow();
                break;
        }
    }

    /// <summary>
    /// First step: introductory text only; nothing is saved, and Continue just redirects to
    /// EnterInstances.
    /// </summary>
    private void InitializeDescription()
    {
        this.MainContent.Add(
            new CuteInfoBox(
                "Let's Create a Docker Compose File",
                new SimplePageControl(
                    new P(
                        "A Docker Compose file is used to map volumes, ports, and environment variables to input parameters for the ",
                        new I("docker compose"), " commands."
                    ),
                    new P(
                        "We'll first walk through setting up your first configuration instance.  Other instances can be configured later." +
                        "  See our ", PrivobexDocsLink.DockerComposeFile("Docker Compose File Documentation"), " for more information."
                    )
                ),
                imageName: "create-docker-runconfig.svg"
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Enter Instances »",
                    () => Context.Response.Redirect(this.BuildUrl(Steps.EnterInstances))
                ),
                new PostBackButtonLink("Cancel", () => { this.DeleteConfig(); this.CloseModalWindow(); })
                {
                    // Cancel skips validation so it can close the wizard whatever the field
                    // contents are.
                    CausesValidation = false,
                    Color = Privobex.Web.Controls.ButtonLinks.ButtonColor.Secondary,
                    Hollow = true
                }
            )
        );
    }

    /// <summary>
    /// Second step: collects the instance names and stores them in the temporary file before moving
    /// on.
    /// </summary>
    private void InitializeInstances()
    {
        var envNames = Privobex.BuildMaster.Data.DB.Environments_GetEnvironments()
            .Select(env => env.Environment_Name);

        // The environment names are passed to the tag box, and AllowTagCreation is enabled, so
        // names that are not environments can also be used.
        var ttbInstances = new TagTextBox2(envNames, envNames)
        {
            AllowTagCreation = true,
        };
        ttbInstances.Attributes.Add("data-placeholder", "Enter one or more instance names...");

        // The server validator on this field blocks the forward button until at least one tag is
        // selected.
        this.MainContent.Add(
            new CuteInfoBox(
                "Specify the Docker Compose Instances to Create",
                new SimplePageControl(
                    new P(
                        "A Docker Compose will have different contents based on the environment it's deployed to." +
                        " These are called \"Instances\" in BuildMaster, and you'll be able to edit, deploy, and secure them separately."
                    ),
                    new P("You can add or delete instances later.")
                ),
                imageName: "set-remediation.svg"
            ),
            new SlimFormField(
                "Instances:",
                ttbInstances,
                new SimpleServerValidator(() => ttbInstances.SelectedTags.Count > 0 ? true : (Privobex.Web.ValidationResults)new Privobex.Web.ValidationResults(false, "You must add one or more instances."))
                {
                    Solid = false
                }
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Set Configuration Options »",
                    () =>
                    {
                        // A read-modify-write: the stored config, or an empty one, is loaded, and
                        // `with` replaces only Instances. It is saved before the redirect so that
                        // the CreateFile step can read it.
                        this.SaveConfig(config => config with
                        {
                            Instances = ttbInstances.SelectedTags.ToArray()
                        });
                        Context.Response.Redirect(this.BuildUrl(Steps.CreateFile));
                    }
                ),
                new PostBackButtonLink("Cancel", () => { this.DeleteConfig(); this.CloseModalWindow(); })
                {
                    CausesValidation = false,
                    Color = Privobex.Web.Controls.ButtonLinks.ButtonColor.Secondary,
                    Hollow = true
                }
            )
        );
    }

    /// <summary>
    /// Final step: asks for a name, a description, a per-instance environment restriction and a
    /// variable-replacement mode, then creates all the database records.
    /// </summary>
    private void InitializeCreateFile()
    {
        this.MainContent.Add(
                new CuteInfoBox(
                "Ready to Create your Docker Compose file",
                new SimplePageControl(
                    new P("Last but not least, enter a name for the configuration. This name will be used in the Docker Compose operations later"),
                    new P("You can also configure instance security and other deployment options now, or you can do that later.")
                ),
                imageName: "name-application.svg"
            )
        );

        // Read at render time to build one restriction dropdown per instance; if the temporary
        // file is gone, Instances is empty and no dropdowns appear.
        var temp = LoadConfig();

        var txtConfigFileName = new Privobex.Web.Controls.AhTextInput
        {
            Value = "compose.yaml",
            Required = true,
            ServerValidate = v =>
            {
                // Rejects a name that matches, ignoring case, the FilePath_Text of an existing
                // configuration file of this application. For example, "Compose.YAML" clashes with
                // an existing "compose.yaml".
                if (Privobex.BuildMaster.Data.DB.ConfigurationFiles_GetConfigurationFiles(this.ApplicationId, new YNIndicator(true), new YNIndicator(false), new YNIndicator(false)).ConfigurationFiles_Extended.Where(cf => cf.FilePath_Text.Equals(v, StringComparison.OrdinalIgnoreCase)).Any())
                    return new Privobex.Web.ValidationResults(false, "A Docker Compose file with this name already exists.");

                return true;
            }
        };

        var txtDescription = new Privobex.Web.Controls.AhTextArea
        {
            Placeholder = "Describe how this compose file is used",
            Rows = 4
        };

        this.MainContent.Add(
            new SlimFormField("Name:", txtConfigFileName),
            new SlimFormField("Description:", txtDescription)
        );


        this.MainContent.Add(
            new Div(InfoBox.Info("You can control which users can view, edit, and deploy instances within a configuration. This is done by associating an instance with an Environment."))
            {
                Class = "slim-form-field",
                Attributes = { ["data-category"] = "Instance security" },
                Style = "border:0; padding:0"
            }
        );

        var envs = Privobex.BuildMaster.Data.DB.Environments_GetEnvironments();
        // Maps each instance name to its dropdown so the create handler can read the chosen
        // environment for that instance.
        Dictionary<string, Select> dicRestricts = [];
        foreach (var instance in temp.Instances)
        {
            // The first option, with an empty value, means no restriction. An environment is
            // preselected when its name equals the instance name ignoring case; for example,
            // instance "integration" preselects "Integration Environment".
            var ddlRestrict = new Select(
                    new Option("(any environment)", ""), 
                    envs.Select(e => new Option(e.Environment_Name + " Environment", e.Environment_Id.ToString(), instance.Equals(e.Environment_Name, StringComparison.OrdinalIgnoreCase)))
            );

            dicRestricts.Add(instance, ddlRestrict);

            this.MainContent.Add(new SlimFormField($"Restrict \"{instance}\" to:", ddlRestrict)
            {
                Category = "Instance security"
            });
        }

        // The selected value, "S" or "N", is passed directly as the last argument when the
        // configuration file is created.
        var ddlVariableReplacement = new Select(
            new Option("Replace variables ($MyVar, $ReleaseNumber, etc.)", "S"),
            new Option("No processing (deploy file as is)", "N")
        );

        this.MainContent.Add(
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
            new PostBackButtonLink(
                    "Create Configuration",
                    async () =>
                    {
                        // Creates the configuration file record first, because its returned id is
                        // needed for the instances and versions.
                        int configurationFileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(
                            this.ApplicationId,
                            txtConfigFileName.Value,
                            null,
                            null,
                            "C",
                            ddlVariableReplacement.SelectedValue
                        )).Value;


                        // The config is reloaded from the same temporary file that produced
                        // dicRestricts, so every instance name found here is a key in that
                        // dictionary.
                        TemporaryDockerComposeConfig temporaryConfig = this.LoadConfig();
                        foreach (var instance in temporaryConfig.Instances)
                        {
                            var ddlInstanceRestrict = dicRestricts[instance];
                            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(
                                configurationFileId,
                                instance,
                                AH.ParseInt(ddlInstanceRestrict.SelectedValue),
                                new YNIndicator(false),
                                null,
                                null,
                                "T");
                        }

                        // Builds a single XML string, <ConfigFiles> containing one <Version>
                        // element per instance, so that all starter versions are sent in one call.
                        var sb = new StringBuilder();
                        using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = false }))
                        {
                            writer.WriteStartElement("ConfigFiles");

                            foreach (string instance in temporaryConfig.Instances)
                            {
                                writer.WriteStartElement("Version");

                                writer.WriteAttributeString("Instance_Name", instance);
                                // Every instance gets the same starter YAML, UTF-8 encoded and
                                // then base64'd into the attribute. The $-prefixed names in it are
                                // variables left for later replacement.
                                writer.WriteAttributeString("File_Bytes", Convert.ToBase64String(PrivobexLib.UTF8Encoding.GetBytes(
                                "services:\n  web:\n    image: $DockerRepository:$DockerTag\n    container_name: my-container\n    ports:\n      - \"8080:80\"\n    environment:\n      - ENVIRONMENT=$EnvironmentName")));

                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        DB.ConfigurationFiles_CreateConfigurationFileVersions(configurationFileId, sb.ToString());

                        // The temporary file is removed only after all records exist; the modal
                        // then closes and navigates to the application's Docker Compose list.
                        this.DeleteConfig();
                        this.CloseModalWindow(ListDockerComposeFilesPage.BuildUrl(this.ApplicationId.Id));
                    }
                ),
                new PostBackButtonLink("Cancel", () => { this.DeleteConfig(); this.CloseModalWindow(); })
                {
                    CausesValidation = false,
                    Color = Privobex.Web.Controls.ButtonLinks.ButtonColor.Secondary,
                    Hollow = true
                }
            )
        );
    }

    /// <summary>
    /// Does nothing when no id is set; otherwise it deletes this wizard's temporary file.
    /// </summary>
    private void DeleteConfig()
    {
        if (this.TemporaryConfigId != null)
        {
            DB.TemporaryFiles_DeleteFile(this.TemporaryConfigId);
        }
    }

    /// <summary>
    /// Matches the temporary file by exact name; when none exists it returns a config with an empty
    /// Instances array, so callers never receive null from the missing-file case.
    /// </summary>
    private TemporaryDockerComposeConfig LoadConfig()
    {
        var temp = DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == this.TemporaryConfigId);
        return temp == null ? new([]) : JsonSerializer.Deserialize<TemporaryDockerComposeConfig>(temp.Content_Bytes);
    }

    /// <summary>
    /// Applies the caller's update to the current stored config and overwrites the temporary file
    /// with the result as UTF-8 JSON.
    /// </summary>
    private void SaveConfig(Func<TemporaryDockerComposeConfig, TemporaryDockerComposeConfig> update) => DB.TemporaryFiles_WriteFile(
        this.TemporaryConfigId!,
        JsonSerializer.SerializeToUtf8Bytes(update(this.LoadConfig()))
    );

    /// <summary>
    /// Serialized as JSON of the form {"Instances":["a","b"]}.
    /// </summary>
    private record TemporaryDockerComposeConfig(string[] Instances);

    /// <summary>
    /// Wizard steps, carried in the query string; None is the default and shows the description.
    /// </summary>
    private enum Steps
    {
        None,
        EnterInstances,
        CreateFile
    }
}
