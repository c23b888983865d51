/*
 * Builds the editor for a script template that deploys a build artifact and builds a Docker image
 * from it. InitializeAsync fills the Dockerfile dropdown from the application's raft items, and
 * CreateEditorControl lays the fields out in three categories. GetStatements turns the field
 * values into a fixed sequence of actions, and BindToStatements reads that sequence back into the
 * fields. The two conversions must agree on statement order, the Tag default and the "%(...)" form
 * of template arguments, or a saved script will no longer bind to the editor.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.ExecutionEngine;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates
{
    [DisplayName("Build Docker Image")]
    [Description("Builds a new Docker image using a build artifact.")]
    internal sealed class CreateDockerImageEditor : ScriptTemplateEditor
    {
        /// <summary>
        /// Both dropdowns start with a single blank Option and allow option creation, so a
        /// Dockerfile that is not in the loaded list can still be entered.
        /// </summary>
        private readonly Select2 ddlDockerFile = New_ddl();
        private readonly AhTextArea txtTemplateArguments = new AhTextArea { Placeholder = "eg. name: value" };
        private readonly Select2 ddlEnvFile = New_ddl();
        private readonly AhTextArea txtEvnInstance = new AhTextArea { Placeholder = "$PipelineStageName" };
        private readonly AhTextInput txtAdditionalArguments = new AhTextInput();
        private readonly AhTextInput txtTagName = new AhTextInput { Placeholder = "$ReleaseNumber-pre.$BuildNumber" };
        private readonly AhTextInput txtArtifactName = new AhTextInput { Placeholder = "Default" };
        public CreateDockerImageEditor() { }
        /// <summary>
        /// Only sets the selection; InitializeAsync later adds options but never changes
        /// SelectedValue.
        /// </summary>
        public CreateDockerImageEditor(string dockerFileAsset) => this.ddlDockerFile.SelectedValue = dockerFileAsset;
        public override string DefaultScriptName => "Package";
        public override SimplePageControl CreateDescriptionControl() => InfoBox.Info("This script template will build a new Docker image.");
        protected override async Task InitializeAsync(EditorContext context)
        {
            // Any exception from the lookup or the loop is swallowed, so the dropdown keeps
            // whatever options were added before the failure.
            try
            {
                var assets = await RaftItems.GetAllItemsForContextAsync(context.ApplicationId, RaftItemType.ApplicationAsset, new[] { RaftItemType.BinaryFile });
                foreach (var asset in assets)
                {
                    // Every application asset is offered. A binary file is offered only when its
                    // name ends in "dockerfile", ignoring case, so "web.Dockerfile" is listed and
                    // "Dockerfile.txt" is not. Option values are ids relative to the application.
                    if (asset.RaftItemId.ItemType == RaftItemType.ApplicationAsset)
                    {
                        ddlDockerFile.Items.Add(
                            new Option(asset.ItemName, asset.RaftItemId.ToAppRelativeId(context.ApplicationId))
                            );
                    }
                    else if (asset.RaftItemId.ItemType == RaftItemType.BinaryFile && asset.ItemName.EndsWith("dockerfile", System.StringComparison.OrdinalIgnoreCase))
                    {
                        ddlDockerFile.Items.Add(
                            new Option(asset.ItemName, asset.RaftItemId.ToAppRelativeId(context.ApplicationId))
                            );
                    }
                }
            }
            catch
            {
            }
        }
        public override SimplePageControl CreateEditorControl()
        {
            var panel = new SimplePageControl();
            // Category yields its controls lazily, and it assigns a category to each field as that
            // field is enumerated.
            panel.Controls.Add(
                Category("Docker Options", null,
                new SlimFormField("Repository Tag:", this.txtTagName),
                new SlimFormField("Additional Docker Build Arguments:", this.txtAdditionalArguments) { HelpText = "Additional arguments for the docker CLI build command, such as --build-arg=ARG_NAME=value" }
                )
            );
            panel.Controls.Add(
                Category("Artifact Options", null,
                new SlimFormField("Artifact Name:", this.txtArtifactName)
                )
            );
            panel.Controls.Add(
                Category("Advanced", null,
                new SlimFormField("Dockerfile:", this.ddlDockerFile),
                new SlimFormField("Template Arguments:", this.txtTemplateArguments) { HelpText = "One per line.  These will be passed in as ARGs to the Dockerfile." }
                )
            );

            return panel;
        }
        public override bool BindToStatements(System.ReadOnlySpan<ActionStatement> s)
        {
            // With no statements there is nothing to read, so the editor refuses the script.
            if (s.IsEmpty)
            {
                return false;
            }

            // A script is only read back if it has the order GetStatements writes:
            // Deploy-Artifact, an optional Docker::Login, then Docker::Build-Image and an optional
            // Docker::Logout. Any other shape returns false.
            if (s[0].ActionName.FullName == "Deploy-Artifact")
            {
                // A missing Name argument leaves the field empty.
                this.txtArtifactName.Value = ArgVal(s[0], "Name", "");
                if(!Advance(ref s))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            if (s[0].ActionName.FullName == "Docker::Login")
            {
                if (!Advance(ref s))
                {
                    return false;
                }
            }

            if (s[0].ActionName.FullName == "Docker::Build-Image")
            {
                // A tag equal to the default is shown as an empty field. GetStatements writes the
                // default back when the field is empty, so the tag survives a round trip
                // unchanged.
                this.txtTagName.Value = AH.NullIf(ArgVal(s[0], "Tag", ""), "$ReleaseNumber-pre.$BuildNumber");
                BindDdl(this.ddlDockerFile, s[0], "DockerfileAsset");
                this.txtAdditionalArguments.Value = ArgVal(s[0], "AdditionalArguments", "");
                var targs = ArgVal(s[0], "TemplateArguments", "");
                // The stored form is "%(a: 1, b: 2)". Substring(2, Length - 3) drops the leading
                // "%(" and the final character, which gives "a: 1, b: 2". Splitting on commas with
                // trimming then puts "a: 1" and "b: 2" on separate lines. A value without the "%("
                // prefix leaves the field untouched.
                if(targs?.StartsWith("%(") == true)
                {
                    this.txtTemplateArguments.Value = string.Join("\r\n",
                        targs.Substring(2, targs.Length - 1 - 2)
                        .Split(",", System.StringSplitOptions.TrimEntries)
                    );
                }
                // Only a closing Docker::Logout may follow the build.
                if (s.Length > 2 || (s.Length == 2 && s[1].ActionName.FullName != "Docker::Logout"))
                    return false;
                return true;
            }

            // Without a Docker::Build-Image, the script, even one that starts with
            // Deploy-Artifact, is not this template.
            return false;
        }
        public override IEnumerable<ActionStatement> GetStatements()
        {
            // An empty artifact name is written as null. Login and Logout are always emitted
            // around the build, which matches the order BindToStatements expects.
            yield return Action("Deploy-Artifact",
                ("Name", AH.NullIf(this.txtArtifactName.Value, string.Empty))
                );
            yield return Action("Docker::Login");
            // Lines are split only on CRLF. Blank and whitespace-only lines are dropped, so "a:
            // 1\r\n\r\nb: 2" becomes "%(a: 1, b: 2)". When no lines remain, the argument is null.
            var temaplateargs = this.txtTemplateArguments.Value?.Split(
                "\r\n", 
                System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries
                ) ?? [];
            yield return Action("Docker::Build-Image",
                ("Tag", AH.CoalesceString(this.txtTagName.Value, "$ReleaseNumber-pre.$BuildNumber")),
                ("DockerfileAsset", AH.NullIf(this.ddlDockerFile.SelectedValue, string.Empty)),
                ("AdditionalArguments", AH.NullIf(this.txtAdditionalArguments.Value, string.Empty)),
                ("TemplateArguments", temaplateargs.Length > 0 ? "%(" + string.Join(", ", temaplateargs) + ")" : null)
                );
            yield return Action("Docker::Logout");
        }

        /// <summary>
        /// If any hideables are given, a Hideable named after the category is yielded first. Each
        /// control is then tagged with the category and yielded.
        /// </summary>
        private static IEnumerable<SimplePageControl> Category(
            string category,
            Hideable.HideableDirective[] hideables,
            params SimplePageControl[] controls
        )
        {
            if (hideables != null && hideables.Length > 0)
            {
                var tabHideable = new Hideable(category);
                System.Array.ForEach(hideables, h => tabHideable.Add(h));
                yield return tabHideable;
            }

            foreach (var c in controls)
            {
                if (c is SlimFormField slimField)
                {
                    slimField.Category = category;
                }
                else
                {
                    // ToList forces the lazy recursive iterator to run, so nested SlimFormFields
                    // get their category. The recursion's results themselves are discarded.
                    Category(category, null,
                        c.Controls.OfType<SimplePageControl>().ToArray()
                        ).ToList();
                }

                yield return c;
            }
        }

        private static void BindDdl(Select2 ddl, ActionStatement s, string argName)
        {
            var value = ArgVal(s, argName, "");
            // A saved value that is not among the loaded assets is added as an option, so it stays
            // selected. A missing argument binds the empty string.
            if (!ddl.Items.Any(o => o.Value == value))
            {
                ddl.Items.Add(new Option(value, value));
            }
            ddl.SelectedValue = value;
        }

        /// <summary>
        /// Returns defaultValue only when the argument is absent; a value that is present is
        /// returned as stored.
        /// </summary>
        private static string ArgVal(ActionStatement s, string argName, string defaultValue = "")
        {
            if (s.Arguments.TryGetValue(argName, out var v))
            {
                return v;
            }

            return defaultValue;
        }

        private static Select2 New_ddl() => new Select2(new Option())
        {
            AllowOptionCreation = true
        };
    }
}
