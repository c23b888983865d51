/*
 * Builds an editor form for a two-step deploy script and turns it to and from action statements: a
 * Docker::Compose-DeployComposeFile action followed by a Docker::Compose-Up action.
 * InitializeAsync links the two searchable dropdowns to the database. The file list holds
 * configuration files of type "C". The instance list is narrowed by whichever file is currently
 * selected. GetStatements writes the form as the two actions, and BindToStatements reads them
 * back, accepting only that exact pair in that order. The bindDdl helpers add any stored value
 * missing from a dropdown, so loading a script never loses it.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.ExecutionEngine;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Option = Privobex.Web.Controls.SimpleHtml.Option;
using Select = Privobex.Web.Controls.SimpleHtml.Select;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates
{
    [DisplayName("Deploy via Docker Compose")]
    [Description("Deploy a Docker image using docker compose up -d.")]
    internal sealed class DeployDockerComposeEditor : ScriptTemplateEditor
    {
        public override string DefaultScriptName => "Deploy";

        /// <summary>
        /// Both dropdowns come from new_ddl, so a user can type a value that is not in the database
        /// list.
        /// </summary>
        private readonly Select2 ddlDockerComposeFile = new_ddl();
        private readonly Select2 ddlComposeInstanceName = new_ddl();
        /// <summary>
        /// An empty value is emitted as null, leaving the $WorkingDirectory placeholder as the
        /// visible hint.
        /// </summary>
        private readonly AhTextInput txtDeployToPath = new() { Placeholder = "$WorkingDirectory" };
        /// <summary>
        /// Option values are the strings from bool.ToString(), "False" and "True". "False" is the
        /// default, and GetStatements passes it as null.
        /// </summary>
        private readonly Select ddlRemoveOrphans = new([new Option(false.ToString()), new Option(true.ToString())]) { SelectedValue = false.ToString() };
        private readonly Select ddlRenewAnonymousVolumes = new([new Option(false.ToString()), new Option(true.ToString())]) { SelectedValue = false.ToString() };
        /// <summary>
        /// The first option is blank. "IfChanged" is both the initial selection and the value that
        /// GetStatements maps to null.
        /// </summary>
        private readonly Select ddlRecreate = new([new(), new Option("If Changed", "IfChanged"), new Option("If Changed Recursive", "IfChangedRecursive"), new Option("Always", "Always"), new Option("Never", "Never")]) { SelectedValue = "IfChanged" };
        private readonly AhTextInput txtProjectName = new();
        private readonly AhTextInput txtProfile = new();
        private readonly AhTextInput txtAdditionalArguments = new();

        public override SimplePageControl CreateDescriptionControl()
        {
            return InfoBox.Info("This script template deploy a container image by docker compose up -d based on the specified compose.yaml.");
        }

        protected override Task InitializeAsync(EditorContext context)
        {
            this.ddlDockerComposeFile.Attributes.Add("data-placeholder", "Enter or search for your Docker Compose File");
            this.ddlComposeInstanceName.Attributes.Add("data-placeholder", "$PipelineStageName");

            // Each option is labelled with the file's name, or its path when the name is null, and
            // its value is always the path. For example, filter "prod" keeps a file named "Prod
            // Compose", because the match ignores case.
            this.ddlDockerComposeFile.GetOptionsAsync = (filter, httpContext) =>
            {
                var options = new List<Option>();
                // Any failure while querying is swallowed, so the dropdown shows an empty list
                // instead of an error.
                try
                {
                    var files = DB.ConfigurationFiles_GetConfigurationFiles(context.ApplicationId, Privobex.Data.YNIndicator.No, Privobex.Data.YNIndicator.No, Privobex.Data.YNIndicator.No);
                    foreach (var configFile in files.ConfigurationFiles_Extended)
                    {
                        if (configFile.ConfigType_Code == "C")
                        {
                            if (!string.IsNullOrWhiteSpace(filter))
                            {
                                if (!(configFile.ConfigurationFile_Name ?? configFile.FilePath_Text).Contains(filter, StringComparison.OrdinalIgnoreCase))
                                    continue;
                            }

                            options.Add(new Option(configFile.ConfigurationFile_Name ?? configFile.FilePath_Text, configFile.FilePath_Text));
                        }
                    }
                }
                catch
                {
                }

                return options.ToAsyncEnumerable();
            };

            this.ddlComposeInstanceName.GetOptionsAsync = (filter, httpContext) =>
            {
                var options = new List<Option>();
                try
                {
                    // When no file is selected, instances of every type "C" file are offered.
                    // Otherwise only instances whose path equals the selected value are offered.
                    var instances = DB.ConfigurationFiles_GetConfigurationFileInstances(context.ApplicationId, Privobex.Data.YNIndicator.Yes).Where(c => c.ConfigType_Code == "C" && (string.IsNullOrWhiteSpace(this.ddlDockerComposeFile.SelectedValue) || this.ddlDockerComposeFile.SelectedValue == c.FilePath_Text));
                    foreach (var configFile in instances)
                    {
                        if (string.IsNullOrWhiteSpace(filter) || configFile.Instance_Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        {
                            options.Add(new Option(configFile.Instance_Name));
                        }
                    }
                }
                catch
                {
                }

                return options.ToAsyncEnumerable();
            };

            // Nothing here is awaited: only callbacks are registered, and they run later when the
            // dropdowns ask for options.
            return Task.CompletedTask;
        }

        public override SimplePageControl CreateEditorControl()
        {
            var controls = new SimplePageControl();
            const string GeneralCategory = "General";
            var instanceHideable = new Hideable(new SlimFormField("Compose File Instance:", this.ddlComposeInstanceName));
            // The instance field stays hidden while the file dropdown's value is empty.
            instanceHideable.Add(Hideable.HideIf(this.ddlDockerComposeFile, string.Empty));
            // Null hideables mean Category yields only the fields themselves, each tagged with
            // this category name.
            controls.Controls.Add(Category(GeneralCategory, null,
                new SlimFormField("Compose File:", this.ddlDockerComposeFile)
                , instanceHideable
                , new SlimFormField("Working Directory:", this.txtDeployToPath)
                ));
            controls.Controls.Add(Category("Docker Compose Options", null,
                new SlimFormField("Remove Orphans:", this.ddlRemoveOrphans)
                ,new SlimFormField("Renew Anonymous Volumes:", this.ddlRenewAnonymousVolumes)
                ,new SlimFormField("Re-create containers:", this.ddlRecreate)
            ));
            controls.Controls.Add(Category("Advanced", null,
                new SlimFormField("Project Name:", this.txtProjectName)
                ,new SlimFormField("Profile:", this.txtProfile)
                ,new SlimFormField("Additional Run Arguments:", this.txtAdditionalArguments) { HelpText = "Additional arguments for the docker compose up command" }
            ));
            return controls;
        }

        public override bool BindToStatements(ReadOnlySpan<ActionStatement> s)
        {
            // Binding requires the DeployComposeFile statement first. Any other first statement,
            // or an empty span, rejects the template.
            if (s.IsEmpty)
                return false;

            if (s[0].ActionName.FullName == "Docker::Compose-DeployComposeFile")
            {
                bindDdl(this.ddlDockerComposeFile, s[0], "DockerComposeFile");
                bindDdl(this.ddlComposeInstanceName, s[0], "DockerComposeFileInstance");
                // Advance moves past the first statement. If it returns false, there is no
                // Compose-Up statement and binding fails.
                if (!Advance(ref s))
                    return false;
            }
            else
            {
                return false;
            }

            // Requiring Length == 1 means Compose-Up must be the last statement, so scripts with
            // trailing statements are rejected.
            if (s[0].ActionName.FullName == "Docker::Compose-Up" && s.Length == 1)
            {
                // The Up statement's ComposeFile binds the same dropdown again, so it wins if it
                // differs from the first statement's DockerComposeFile.
                bindDdl(this.ddlDockerComposeFile, s[0], "ComposeFile");
                // A stored "$WorkingDirectory" is passed through NullIf against the placeholder
                // text, mirroring how GetStatements emits an empty path.
                this.txtDeployToPath.Value = argVal(s[0], "WorkingDirectory", "").NullIf("$WorkingDirectory");
                this.txtProjectName.Value = argVal(s[0], "ProjectName", "");
                this.txtProfile.Value = argVal(s[0], "Profile", "");
                bindDdl(this.ddlRemoveOrphans, s[0], "RemoveOrphans");
                bindDdl(this.ddlRenewAnonymousVolumes, s[0], "RenewAnonymousVolumes");
                bindDdl(this.ddlRecreate, s[0], "Recreate");
                this.txtAdditionalArguments.Value = argVal(s[0], "AddArgs", "");
                return true;
            }

            return false;
        }

        public override IEnumerable<ActionStatement> GetStatements()
        {
            // The path box feeds both the "To" argument here and "WorkingDirectory" below. The two
            // actions are always yielded in the order BindToStatements expects.
            yield return Action("Docker::Compose-DeployComposeFile",
                ("DockerComposeFile", this.ddlDockerComposeFile.SelectedValue.NullIf(string.Empty)),
                ("DockerComposeFileInstance", this.ddlComposeInstanceName.SelectedValue.NullIf(string.Empty)),
                ("To", this.txtDeployToPath.Value.NullIf(string.Empty)));

            yield return Action("Docker::Compose-Up",
                ("ComposeFile", this.ddlDockerComposeFile.SelectedValue.NullIf(string.Empty)),
                ("WorkingDirectory", this.txtDeployToPath.Value.NullIf(string.Empty)),
                ("ProjectName", this.txtProjectName.Value.NullIf(string.Empty)),
                ("Profile", this.txtProfile.Value.NullIf(string.Empty)),
                ("RemoveOrphans", this.ddlRemoveOrphans.SelectedValue.NullIf(false.ToString())),
                ("RenewAnonymousVolumes", this.ddlRenewAnonymousVolumes.SelectedValue.NullIf(false.ToString())),
                ("Recreate", this.ddlRecreate.SelectedValue.NullIf("IfChanged")),
                ("AddArgs", this.txtAdditionalArguments.Value.NullIf(string.Empty)));
        }

        private static IEnumerable<SimplePageControl> Category(
         string category,
         Hideable.HideableDirective[] hideables,
         params SimplePageControl[] controls)
        {
            // When directives are given, a Hideable keyed by the category name is yielded ahead of
            // the fields.
            if (hideables != null && hideables.Length > 0)
            {
                var tabHideable = new Hideable(category);
                Array.ForEach(hideables, h => tabHideable.Add(h));

                yield return tabHideable;
            }

            foreach (var child in controls)
            {
                if (child is SlimFormField formField)
                {
                    formField.Category = category;
                }
                else
                {
                    // ToList forces the lazy recursive iterator to run so that nested form fields
                    // get their Category set. The returned list itself is discarded.
                    Category(category, null, child.Controls.OfType<SimplePageControl>().ToArray()).ToList();
                }

                yield return child;
            }
        }

        private static Select2 new_ddl()
        {
            // Each dropdown starts with one blank option.
            return new Select2([new()])
            {
                AllowOptionCreation = true
            };
        }

        private static string argVal(ActionStatement s, string argName, string defaultValue = "")
        {
            // A missing argument returns defaultValue. A present argument is returned exactly as
            // stored.
            if (s.Arguments.TryGetValue(argName, out var value))
                return value;
            else
                return defaultValue;
        }

        private static void bindDdl(Select2 ddl, ActionStatement s, string argName, string? defaultValue = null)
        {
            // An absent argument reads as "", which differs from the null defaultValue, so it
            // still selects the empty value.
            var value = argVal(s, argName, "");
            if (value != defaultValue)
            {
                //ensure the import value exists
                if (!ddl.Items.Any(o => o.Value == value))
                    ddl.Items.Add(new Option(value, value));

                ddl.SelectedValue = value;
            }
        }

        /// <summary>
        /// A value missing from the options is added so the stored value survives a round trip
        /// through the form; an absent argument keeps the current (default) selection.
        /// </summary>
        private static void bindDdl(Select ddl, ActionStatement s, string argName)
        {
            // The current selection is the fallback. For example, an absent RemoveOrphans keeps
            // "False", while a stored Recreate of "Always" is found among the items and selected.
            var value = argVal(s, argName, ddl.SelectedValue);

            //ensure the import value exists
            if (!ddl.Items.Any(o => o.Value == value))
            {
                // An unknown stored value such as a custom Recreate mode is appended with the same
                // text and value.
                ddl.Items.Add(new Option(value, value));
            }

            ddl.SelectedValue = value;
        }
    }
}
