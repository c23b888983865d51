/*
 * Shows a modal form that creates or edits one variable of a release template held in the page's
 * working template. CreateChildControls loads the variable at VariableIndex, or none when the
 * index is absent, and builds input controls preset from it. It then lays the controls out with
 * Hideable rules tied to the type dropdown and the checkboxes. The Save postback copies the inputs
 * back onto the variable, appending a new one to the template when none was loaded. If the chosen
 * type has persistent properties, Save stores the template and redirects to the variable source
 * page; otherwise it saves and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [ModalPage]
    [CanonicalUrl("/release-templates/edit/variable")]
    [PageTitle("Edit Template Variable")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    internal sealed class EditReleaseTemplateVariablePage : ReleaseTemplateEditorPageBase
    {
        /// <summary>
        /// Leaving variableIndex null gives a URL for adding a new variable; passing an index opens
        /// that existing entry of TemplateVariables.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId, int? variableIndex = null)
        {
            return BuildMasterSimplePage.BuildUrlBase<EditReleaseTemplateVariablePage>(applicationId, Arg("TemplateId", templateId), Arg("VariableIndex", variableIndex));
        }

        [QueryStringArgument(IsOptional = true)]
        public int? VariableIndex { get; set; }

        protected override void CreateChildControls()
        {
            // With no working template the modal closes before any control is built, so the save
            // handler below, which dereferences WorkingTemplate, is never created.
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow(true, null, null);
                return;
            }

            // VariableIndex is used directly as a list index; null means a new variable is being
            // added, and every later "variable?." default applies to that case.
            var variable = this.VariableIndex == null ? null : this.WorkingTemplate.TemplateVariables[this.VariableIndex.Value];
            var variableTypes = ExtensionsManager.GetComponentsByBaseClass<VariableTemplateType>().ToList();

            // The three basic types use their names as option values, which the save switch
            // matches literally; extension options use ComponentTypeNameAndAssembly, which save
            // resolves back to a type.
            var ddlType = new Select(
                new Option("Text", "Text"),
                new Option("List", "List"),
                new Option("Checkbox", "Checkbox")
            );
            ddlType.Items.AddRange(variableTypes.Select(e => new Option(e.Name, e.ComponentTypeNameAndAssembly)));
            // For a basic type, the dropdown is preselected only when its description text equals
            // one of the literal option values "Text", "List" or "Checkbox".
            if (variable?.Type?.IsBasicType == true)
            {
                ddlType.SelectedValue = variable.Type.GetDescription().ToString();
            }
            else if (variable?.Type != null)
            {
                // Builds "FullName,AssemblyName" so it matches the ComponentTypeNameAndAssembly
                // value of the extension option added above.
                var type = variable.Type.GetType();
                ddlType.SelectedValue = $"{type.FullName},{type.Assembly.GetName().Name}";
            }

            // Each checkbox mirrors one usage flag; for a new variable all three start unchecked.
            var chkReleaseUsage = new AhCheckboxInput("Create Release") { Checked = variable?.Usage.HasFlag(TemplateVariableUsage.Release) == true };
            var chkBuildUsage = new AhCheckboxInput("Create Build") { Checked = variable?.Usage.HasFlag(TemplateVariableUsage.Build) == true };
            var chkDeployUsage = new AhCheckboxInput("Deploy Build") { Checked = variable?.Usage.HasFlag(TemplateVariableUsage.Deploy) == true };

            // Offers the distinct stage names of every existing pipeline the application can
            // reach, sorted alphabetically; AllowTagCreation still accepts names outside this
            // list.
            var pipelineStages = PipelineCache.GetPipelinesAccessibleToApplication(this.ApplicationId, false, false)
                .Where(info => info.Exists)
                .SelectMany(info => info.Pipeline.Stages, (info, stage) => stage.Name)
                .Distinct().OrderBy(s => s).ToList();
            var ddlPipelineStageNames = new TagTextBox2(pipelineStages, variable?.PipelineStageNames ?? Array.Empty<string>())
            {
                AllowTagCreation = true,
                Placeholder = "prompt in all stages"
            };

            var txtName = new AhTextInput
            {
                Value = variable?.Name,
                Required = true,
                ServerValidate = CommonNameValidator.Variable,
            };

            var txtDescription = new AhTextInput { Value = variable?.Description };
            var txtInitialValue = new AhTextInput { Value = variable?.InitialValue, Placeholder = "not set" };
            // The stored initial value is text, so the box is checked only when it parses as
            // boolean true, as "true" or "True" do; null or any other text leaves it unchecked.
            var chkInitialValue = new AhCheckboxInput { Checked = bool.TryParse(variable?.InitialValue, out var dummyChecked) && dummyChecked, LabelText = "Initially checked" };
            var chkRequired = new AhCheckboxInput { Checked = variable?.Required ?? false, LabelText = "Value is required" };
            var chkSensitive = new AhCheckboxInput { Checked = variable?.Sensitive ?? false, LabelText = "Obscure the value of this variable from casual viewing" };
            var chkCustomRendering = new AhCheckboxInput { Checked = !string.IsNullOrEmpty(variable?.CustomRenderer), LabelText = "Customize the rendering (display) of the value of this variable" };
            var txtCustomRendering = new AhTextArea { Value = variable?.CustomRenderer, Placeholder = "$Value" };
            // Unlike the other options, ListRestrict defaults to true for a new variable.
            var chkListRestrict = new AhCheckboxInput { Checked = variable?.ListRestrict ?? true, LabelText = "Restrict value to items in list" };
            var chkListMultiple = new AhCheckboxInput { Checked = variable?.ListMultiple ?? false, LabelText = "Allow multiple items" };

            // Shows stored list values one per line, the same separator that save splits on.
            var txtListValues = new AhTextArea { Rows = 3, Value = variable?.ListValues == null ? null : string.Join(Environment.NewLine, variable.ListValues) };

            var btnSave = new PostBackButtonLink("Save Variable", () =>
            {
                var name = txtName.Value.Trim();
                // The default branch loads the extension type named by the option value and
                // creates a fresh instance, so saving always replaces the variable's previous Type
                // object.
                VariableTemplateType type = ddlType.SelectedValue switch
                {
                    "Text" => VariableTemplateType.Text,
                    "List" => VariableTemplateType.List,
                    "Checkbox" => VariableTemplateType.Checkbox,
                    _ => (VariableTemplateType)Activator.CreateInstance(PrivobexExtensionsManager.GetPossiblyExtensibleType(ddlType.SelectedValue)!)!
                };

                // For a new variable, the index is set to the current count before the add, so it
                // points at the appended entry; the redirect further down depends on it.
                if (variable == null)
                {
                    variable = new TemplateVariable { Name = name, Type = type };
                    this.VariableIndex = this.WorkingTemplate.TemplateVariables.Count;
                    this.WorkingTemplate.TemplateVariables.Add(variable);
                }

                variable.Name = name;
                variable.Description = txtDescription.Value.Trim();
                variable.Type = type;
                variable.Usage = (chkReleaseUsage.Checked ? TemplateVariableUsage.Release : TemplateVariableUsage.None)
                               | (chkBuildUsage.Checked ? TemplateVariableUsage.Build : TemplateVariableUsage.None)
                               | (chkDeployUsage.Checked ? TemplateVariableUsage.Deploy : TemplateVariableUsage.None);
                // Stage names are kept only when Deploy usage is checked; otherwise the property
                // is set to null.
                variable.PipelineStageNames = chkDeployUsage.Checked ? (IList<string?>)ddlPipelineStageNames.SelectedTags.ToList() : default!;
                // Checkbox variables store the literal text "true" or "false"; other types store
                // the text box value untrimmed.
                variable.InitialValue = variable.Type == VariableTemplateType.Checkbox ? (chkInitialValue.Checked ? "true" : "false") : txtInitialValue.Value;
                variable.Required = chkRequired.Checked;

                // Sensitive and custom rendering exclude each other, matching the form where each
                // checkbox hides the other; a sensitive variable loses any renderer.
                if (chkSensitive.Checked)
                {
                    variable.Sensitive = chkSensitive.Checked;
                    variable.CustomRenderer = null;
                }
                else
                {
                    variable.Sensitive = false;
                    variable.CustomRenderer = chkCustomRendering.Checked ? txtCustomRendering.Value : null;
                }

                // Only basic List variables keep values; empty lines are dropped, so values
                // separated by a blank line become two entries, not three.
                variable.ListValues = variable.Type == VariableTemplateType.List ? txtListValues.Value?.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries) : default!;
                // List options are saved for List and dynamic list types and reset to false for
                // every other type, mirroring when the form shows them.
                if (variable.Type == VariableTemplateType.List || variable.Type is DynamicListVariableType)
                {
                    variable.ListRestrict = chkListRestrict.Checked;
                    variable.ListMultiple = chkListMultiple.Checked;
                }
                else
                {
                    variable.ListRestrict = false;
                    variable.ListMultiple = false;
                }

                // Types with persistent properties need the second page; the template is saved
                // first so that page finds the variable at VariableIndex, which is non-null here
                // in both the edit and add paths.
                if (Persistence.GetPersistentProperties(variable.Type.GetType()).Any())
                {
                    SaveWorkingTemplate(this.TemplateId, this.WorkingTemplate);
                    this.Context.Response.Redirect(EditReleaseTemplateVariableSourcePage.BuildUrl(this.ApplicationId, this.TemplateId, this.VariableIndex!.Value));
                }
                else
                {
                    this.SaveWorkingTemplateAndClose();
                }
            });

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Prompt at:", chkReleaseUsage, chkBuildUsage, chkDeployUsage),
                new Hideable(new SlimFormField("Prompt for stages:", ddlPipelineStageNames))
                {
                    Hideable.ShowIfChecked(chkDeployUsage)
                },
                new SlimFormField("Type:", ddlType),
                new SlimFormField(
                    "Initial value:",
                    new Hideable(txtInitialValue)
                    {
                        Hideable.HideIf(ddlType, "Checkbox")
                    },
                    new Hideable(new Div(chkInitialValue))
                    {
                        Hideable.ShowIf(ddlType, "Checkbox")
                    }
                ),
                new SlimFormField("Options:", new Div(chkRequired)),
                new SlimFormField(
                    "Display options:",
                    new Hideable(new Div(chkSensitive))
                    {
                        Hideable.HideIfChecked(chkCustomRendering)
                    },
                    new Hideable(new Div(chkCustomRendering))
                    {
                        Hideable.HideIfChecked(chkSensitive)
                    },
                    new Hideable(new Div(txtCustomRendering))
                    {
                        Hideable.ShowIfChecked(chkCustomRendering)
                    }
                )
            );

            // The list options stay visible only for List and for extension types derived from
            // DynamicListVariableType; Text, Checkbox and every other extension type hide them.
            var listOptions = new Hideable(
                new SlimFormField(
                    "List options:",
                    new Div(chkListRestrict),
                    new Div(chkListMultiple)
                )
            )
            {
                Hideable.HideIf(ddlType, "Text"),
                Hideable.HideIf(ddlType, "Checkbox")
            };
            foreach (var t in variableTypes)
            {
                if (!t.ComponentType.IsSubclassOf(typeof(DynamicListVariableType)))
                    listOptions.Add(Hideable.HideIf(ddlType, t.ComponentTypeNameAndAssembly));
            }

            // List values are shown only for the basic List type; dynamic list types supply their
            // items in other ways.
            this.MainContent.Add(
                listOptions,
                new Hideable(new SlimFormField("List values:", txtListValues))
                {
                  Hideable.ShowIf(ddlType, "List")
                },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
