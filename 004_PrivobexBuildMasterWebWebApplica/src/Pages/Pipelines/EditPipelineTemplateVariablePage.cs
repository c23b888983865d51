/*
 * Modal pages that add or edit a pipeline's template variables. The entry page either offers a
 * choice between an input prompt and a constant, or, when given an index, redirects to the editor
 * that matches the stored variable's type. ConstantPage and PromptPage each fill a form from the
 * variable at VariableIndex in WorkingPipeline, or from defaults when no index is given. On
 * postback they write the form back into that variable, appending a new one if needed, then save
 * the pipeline and close. PromptPage sends variable types that have persistent properties on to
 * PromptSourcePage, whose type-specific editor fills those properties in. All pages share
 * WorkingPipeline and PipelineId through PipelineEditorPage and pass scope between each other with
 * the StageName and VariableIndex query arguments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.VariableTemplates;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Serialization.Persistence;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

/// <summary>
/// Entry page of the variable editor. It holds no form itself; it either shows the two-way picker
/// or redirects to ConstantPage or PromptPage.
/// </summary>
[ModalPage]
[CanonicalUrl("/pipelines/edit/template-variable")]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Applications_ManageApplication)]
internal sealed class EditPipelineTemplateVariablePage : PipelineEditorPage
{
    /// <summary>
    /// Stage a new variable is scoped to; null means the whole pipeline. It is forwarded unchanged
    /// to whichever editor page is chosen.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? StageName { get; set; }
    /// <summary>
    /// Position in WorkingPipeline.TemplateVariables; null means a new variable is being added and
    /// selects the picker branch.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? VariableIndex { get; set; }

    /// <summary>
    /// URL for adding a variable. No VariableIndex is sent, so the page shows the picker rather
    /// than redirecting.
    /// </summary>
    public static string BuildUrl(BuildMaster.Rafts.RaftItemId pipelineId, string? stageName = null)
    {
        return BuildUrlBase<EditPipelineTemplateVariablePage>(pipelineId.ApplicationId, Arg("PipelineId", pipelineId), Arg("StageName", stageName));
    }
    /// <summary>
    /// URL for editing an existing variable by its list position; no stage is sent because the
    /// stored variable carries its own stage names.
    /// </summary>
    public static string BuildUrl(BuildMaster.Rafts.RaftItemId pipelineId, int variableIndex)
    {
        return BuildUrlBase<EditPipelineTemplateVariablePage>(pipelineId.ApplicationId, Arg("PipelineId", pipelineId), Arg("VariableIndex", variableIndex));
    }

    /// <summary>
    /// Three outcomes: no index shows the picker, an index that no longer resolves closes the
    /// modal, and a valid index redirects to the editor for that variable's type.
    /// </summary>
    protected override void CreateChildControls()
    {
        // Both picker links pass the null VariableIndex through, so the target page starts from
        // defaults and creates the variable only when saved.
        if (this.VariableIndex == null)
        {
            this.MainContent.Add(
                new CuteInfoBox(
                    new H2("Let's Add an Input Prompt or Constant Value"),
                    new P("To help you reuse Scripts and create flexible Deployment Targets, you can add variables to your pipeline and prompt users for their value at different parts of the process."),
                    "profitcalc-role.svg"
                )
            );
            this.MainContent.Add(
                new PickList2([
                    new PickListItem2(PromptPage.BuildUrl(this.PipelineId, this.StageName, this.VariableIndex), "Prompt for Input", "Use a textbox, dropdown, or checkbox input to allow a user to input a value prior to deployment."),
                    new PickListItem2(ConstantPage.BuildUrl(this.PipelineId, this.StageName, this.VariableIndex), "Set a Constant Value", "Create a constant variable/value that will be passed to your scripts at deployment time.")
                ])
            );

            this.MainContent.Add(
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
        else if (this.WorkingPipeline == null || this.WorkingPipeline.TemplateVariables.Count <= this.VariableIndex || (this.StageName != null && this.WorkingPipeline.TryGetStage(this.StageName) == null))
        {
            // Reached when the pipeline is missing, the index is past the end (for example index 3
            // with only 3 variables), or the requested stage no longer exists in the pipeline.
            this.CloseModalWindow(true);
        }
        else
        {
            // Safe to index here because the branch above has already checked Count against
            // VariableIndex.
            var variable = this.WorkingPipeline.TemplateVariables[this.VariableIndex.Value];

            // Only the Constant type goes to ConstantPage; every other type, including Text, List,
            // Checkbox and extension types, is edited on PromptPage.
            if (variable.Type == VariableTemplateType.Constant)
            {
                this.Context.Response.Redirect(ConstantPage.BuildUrl(this.PipelineId, this.StageName, this.VariableIndex));
            }
            else
            {
                this.Context.Response.Redirect(PromptPage.BuildUrl(this.PipelineId, this.StageName, this.VariableIndex));
            }
        }
    }

    /// <summary>
    /// Editor for constant variables. The value is fixed at save time and no user input is
    /// requested during deployment.
    /// </summary>
    [PageTitle("Edit Variable (Input Prompt)")]
    [ModalPage]
    [CanonicalUrl("/pipelines/edit/variable/constant")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class ConstantPage : PipelineEditorPage
    {
        [QueryStringArgument(IsOptional = true)]
        public string? StageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? VariableIndex { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? VariableType { get; set; }

        /// <summary>
        /// Both StageName and VariableIndex are optional, so this single builder serves both adding
        /// and editing.
        /// </summary>
        public static string BuildUrl(BuildMaster.Rafts.RaftItemId pipelineId, string? stageName, int? variableIndex)
        {
            return BuildUrlBase<ConstantPage>(pipelineId.ApplicationId, Arg("PipelineId", pipelineId), Arg("StageName", stageName), Arg("VariableIndex", variableIndex));
        }

        protected override void CreateChildControls()
        {
            // Same guard as the entry page, except that a null VariableIndex is valid here and
            // means a new variable.
            if (this.WorkingPipeline == null || (this.VariableIndex != null && this.WorkingPipeline.TemplateVariables.Count <= this.VariableIndex) || (this.StageName != null && this.WorkingPipeline.TryGetStage(this.StageName) == null))
            {
                this.CloseModalWindow(true);
                return;
            }

            // A null variable marks create mode; the save handler below checks for that to decide
            // whether to append.
            var variable = this.VariableIndex != null ? this.WorkingPipeline.TemplateVariables[this.VariableIndex.Value] : null;
            // Read-only scope label. For an existing variable with stage names ["Dev", "Prod"] it
            // gives "Multiple Stages (Dev, Prod)", with ["QA"] it gives "QA Stage", and with none
            // it gives "Pipeline". A new variable uses StageName instead, so "Test" gives "Test
            // Stage".
            var promptAtValue = variable != null ? variable.PipelineStageNames.Count == 0 ? "Pipeline" : variable.PipelineStageNames.Count == 1 ? variable.PipelineStageNames[0] + " Stage" : "Multiple Stages (" + string.Join(", ", variable.PipelineStageNames) + ")" : this.StageName == null ? "Pipeline" : this.StageName + " Stage";

            // The name is required and also checked on the server by CommonNameValidator.Variable
            // when the form posts back.
            var txtName = new AhTextInput
            {
                Value = variable?.Name,
                Placeholder = "e.g. MyVar (do not enter $)",
                Required = true,
                ServerValidate = CommonNameValidator.Variable
            };
            var txtConstantValue = new AhTextArea
            {
                Value = variable?.InitialValue,
                Placeholder = "e.g. MyValue",
                Required = true,
                Rows = 2
            };
            var txtDescription = new AhTextInput { Value = variable?.Description };
            var chkSensitive = new AhCheckboxInput
            {
                Checked = variable?.Sensitive ?? false,
                LabelText = "Obscure the value of this variable from casual viewing"
            };
            // Starts checked whenever a non-empty custom renderer is already stored, so the
            // renderer textarea is shown on load.
            var chkCustomRendering = new AhCheckboxInput
            {
                Checked = !string.IsNullOrEmpty(variable?.CustomRenderer),
                LabelText = "Customize the rendering (display) of the value of this variable"
            };
            var txtCustomRendering = new AhTextArea
            {
                Value = variable?.CustomRenderer,
                Placeholder = "$Value"
            };

            // The callback runs on postback and closes over the local variable, so in create mode
            // it can assign the newly built TemplateVariable to it.
            var btnSaveChanges = new PostBackButtonLink(
                "Save Changes",
                () =>
                {
                    // A new variable is created only when saving, scoped to a one-element list
                    // holding StageName or to an empty list meaning the whole pipeline. It is
                    // appended at the end, so its index equals the previous Count.
                    if (variable == null)
                    {
                        variable = new TemplateVariable
                        {
                            Name = txtName.Value.Trim().Trim('$'),
                            Type = VariableTemplateType.Constant,
                            PipelineStageNames = this.StageName != null ? [this.StageName] : []
                        };
                        this.WorkingPipeline.TemplateVariables.Add(variable);
                    }

                    variable.Name = txtName.Value.Trim();
                    variable.Description = txtDescription.Value?.Trim();
                    // Type and Usage are overwritten on every save, so a variable opened here is
                    // stored as a Constant used at Deploy whatever its earlier type was.
                    variable.Type = VariableTemplateType.Constant;
                    variable.Usage = TemplateVariableUsage.Deploy;
                    variable.InitialValue = txtConstantValue.Value;
                    // Sensitive and custom rendering are written exclusively, with Sensitive
                    // taking precedence. Unchecking a box clears its previously stored
                    // value.
                    variable.Sensitive = chkSensitive.Checked;
                    variable.CustomRenderer = !chkSensitive.Checked && chkCustomRendering.Checked ? txtCustomRendering.Value : null;

                    // SaveWorkingPipelineAndClose persists the modified WorkingPipeline and closes
                    // the modal.
                    this.SaveWorkingPipelineAndClose();
                }
            );

            // The Hideable rules hide each rendering checkbox while the other is checked, and show
            // the renderer textarea only while custom rendering is checked. This mirrors the
            // precedence the save handler applies.
            this.MainContent.Add(
                new SlimFormField("Scope:", promptAtValue, " [", new A("#", "change"), "]"),
                new SlimFormField("Name:", txtName),
                new SlimFormField("Value:", txtConstantValue),
                new SlimFormField("Help text:", txtDescription) { Category = "Display Options" },
                new SlimFormField(
                    "Rendering options:",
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
                ) { Category = "Display Options" },
                new ActionButtonContainer(
                    btnSaveChanges,
                    new CloseModalButtonLink()
                )
            );
        }
    }

    /// <summary>
    /// Editor for prompted variables of any non-constant type: basic Text, List and Checkbox types
    /// as well as extension types.
    /// </summary>
    [PageTitle("Edit Variable (Input Prompt)")]
    [ModalPage]
    [CanonicalUrl("/pipelines/edit/variable/prompt")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class PromptPage : PipelineEditorPage
    {
        [QueryStringArgument(IsOptional = true)]
        public string? StageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? VariableIndex { get; set; }

        public static string BuildUrl(BuildMaster.Rafts.RaftItemId pipelineId, string? stageName, int? variableIndex)
        {
            return BuildUrlBase<PromptPage>(pipelineId.ApplicationId, Arg("PipelineId", pipelineId), Arg("StageName", stageName), Arg("VariableIndex", variableIndex));
        }

        protected override void CreateChildControls()
        {
            // Same guard as ConstantPage; a null index means a new variable.
            if (this.WorkingPipeline == null || (this.VariableIndex != null && this.WorkingPipeline.TemplateVariables.Count <= this.VariableIndex) || (this.StageName != null && this.WorkingPipeline.TryGetStage(this.StageName) == null))
            {
                this.CloseModalWindow(true);
                return;
            }

            var variable = this.VariableIndex != null ? this.WorkingPipeline.TemplateVariables[this.VariableIndex.Value] : null;

            // Declared as object because it ends up holding a string, a warning InfoBlock, or the
            // wrapping control built below.
            object promptUsage;
            // Defaults for a new variable: with no stage it is prompted when a build is created,
            // and with a stage it is prompted on deploy to that stage. The usage checkboxes below
            // start with the same choice.
            if (variable == null)
            {
                if (this.StageName == null)
                {
                    promptUsage = "Create Build";
                }
                else
                {
                    promptUsage = "Deploy Build to " + this.StageName + " Stage";
                }
            }
            else
            {
                // Single-flag usages are matched by equality first; any combination of flags, or
                // None, falls through to the final branch.
                if (variable.Usage == TemplateVariableUsage.Release)
                {
                    promptUsage = "Create Release";
                }
                else if (variable.Usage == TemplateVariableUsage.Build)
                {
                    promptUsage = "Create Build";
                }
                else if (variable.Usage == TemplateVariableUsage.Deploy)
                {
                    if (variable.PipelineStageNames.Count == 0)
                    {
                        // An empty stage list for a deploy prompt means the prompt applies at
                        // every stage.
                        promptUsage = "Deploy Build to Any Stage";
                    }
                    else if (variable.PipelineStageNames.Count == 1)
                    {
                        promptUsage = "Deploy Build to " + variable.PipelineStageNames[0] + " Stage";
                    }
                    else
                    {
                        promptUsage = "Deploy Build to Stages (" + string.Join(", ", variable.PipelineStageNames) + ")";
                    }
                }
                else
                {
                    // Summary for combined flags. For example, Build|Deploy with stages ["QA"]
                    // gives "Build, Deploy (QA)", and Release|Deploy with no stages gives
                    // "Release, Deploy (all stages)".
                    var promptAt = new List<string>();
                    if (variable.Usage.HasFlag(TemplateVariableUsage.Release)) promptAt.Add("Release");
                    if (variable.Usage.HasFlag(TemplateVariableUsage.Build)) promptAt.Add("Build");
                    if (variable.Usage.HasFlag(TemplateVariableUsage.Deploy))
                    {
                        var deployStageNames = variable.PipelineStageNames.Count == 0 ? "all stages" : string.Join(", ", variable.PipelineStageNames);
                        promptAt.Add("Deploy (" + deployStageNames + ")");
                    }

                    // No flags at all (TemplateVariableUsage.None) produces a non-solid warning
                    // block instead of text.
                    promptUsage = promptAt.Count == 0 ? new InfoBlock(InfoBlockType.Warning, "Never prompted") { Solid = false } : string.Join(", ", promptAt);
                }
            }

            // Appends a "change" link whose inline script hides the read-only summary (element
            // prompt-at) and reveals the checkbox editor (element edit-prompt-at). Both IDs are
            // assigned in the form layout below.
            promptUsage = new SimplePageControl(
                promptUsage,
                " [",
                new A("#", "change")
                {
                    Attributes = { ["onclick"] = "$('#prompt-at').hide();$('#edit-prompt-at').show();return false;" }
                },
                "]"
            );

            // Release is never preselected for a new variable. For an existing variable each
            // checkbox mirrors its flag in Usage.
            var chkReleaseUsage = new AhCheckboxInput("Create Release") { Checked = variable != null && variable.Usage.HasFlag(TemplateVariableUsage.Release) };
            var chkBuildUsage = new AhCheckboxInput("Create Build") { Checked = variable == null ? this.StageName == null : variable.Usage.HasFlag(TemplateVariableUsage.Build) };
            var chkDeployUsage = new AhCheckboxInput("Deploy Build") { Checked = variable == null ? this.StageName != null : variable.Usage.HasFlag(TemplateVariableUsage.Deploy) };

            // Stage names are de-duplicated and sorted for the tag picker. AllowTagCreation lets a
            // user enter a stage name that is not in the pipeline.
            var availablePipelineStageNames = this.WorkingPipeline.Stages.Select(stage => stage.Name).Distinct().OrderBy(s => s).ToList();
            // A new stage-scoped variable starts with its own stage selected; an empty selection
            // means all stages, as the placeholder says.
            var selectedPipelineStageNames = variable != null ? variable.PipelineStageNames : this.StageName == null ? [] : [this.StageName];
            var ddlPipelineStageNames = new TagTextBox2(availablePipelineStageNames, selectedPipelineStageNames)
            {
                AllowTagCreation = true,
                Placeholder = "prompt in all stages"
            };

            var txtName = new AhTextInput
            {
                Value = variable?.Name,
                Placeholder = "e.g. MyVar (do not enter $)",
                Required = true,
                ServerValidate = CommonNameValidator.Variable
            };

            // Extension variable types are listed after the three basic options and grouped into
            // option groups by the rules below.
            var variableTypes = ExtensionsManager.GetComponentsByBaseClass<VariableTemplateType>().ToList();
            var ddlType = new Select2(
                    new Option("Text", "Text"),
                    new Option("List", "List"),
                    new Option("Checkbox", "Checkbox")
                );
            foreach (var component in variableTypes)
            {
                // The option value is the component's type-and-assembly name; on save, values
                // other than the three basic ones are resolved back to a type from this string.
                var option = new Option(component.Name, component.ComponentTypeNameAndAssembly);

                // Dynamic-list types are grouped by their Category attribute, falling back to
                // "BuildMaster". Types from the PrivobexCore assembly go under "ProGet", and all
                // other types are grouped by their assembly name.
                if (component.ComponentType.IsAssignableTo(typeof(BuildMasterDynamicListVariableType)))
                {
                    option.OptGroup = component.ComponentType.GetCustomAttribute<CategoryAttribute>()?.Category ?? "BuildMaster";
                }
                else if (component.ComponentType.Assembly.GetName().Name == "PrivobexCore")
                {
                    option.OptGroup = "ProGet";
                }
                else
                {
                    option.OptGroup = component.ComponentType.Assembly.GetName().Name!;
                }

                ddlType.Items.Add(option);
            }

            // Basic types are selected by their description, which must equal one of "Text",
            // "List" or "Checkbox". Other types build "FullName,AssemblyName", for example
            // "Ns.MyType,MyAssembly", and are selected only if that string equals an option value.
            if (variable?.Type?.IsBasicType ?? false)
            {
                ddlType.SelectedValue = variable.Type.GetDescription().ToString();
            }
            else if (variable?.Type != null)
            {
                var type = variable.Type.GetType();
                ddlType.SelectedValue = type.FullName + "," + type.Assembly.GetName().Name;
            }
            else
            {
                // New variables default to a Text prompt.
                ddlType.SelectedValue = "Text";
            }

            var txtInitialValue = new AhTextInput { Value = variable?.InitialValue, Placeholder = "not set" };
            // For Checkbox variables the initial value is stored as text. bool.TryParse ignores
            // case, so "True" or "true" checks the box, while null or any other text leaves it
            // unchecked.
            var chkInitialValue = new AhCheckboxInput
            {
                Checked = bool.TryParse(variable?.InitialValue, out bool isChecked) && isChecked,
                LabelText = "Initially checked"
            };
            var txtValueWhenChecked = new AhTextInput { Value = variable?.ValueWhenChecked, Placeholder = "true" };
            var chkRequired = new AhCheckboxInput
            {
                Checked = variable?.Required ?? false,
                LabelText = "Value is required"
            };
            // Restricting to list items defaults to on for new variables; stored variables keep
            // their own setting.
            var chkListRestrict = new AhCheckboxInput
            {
                Checked = variable?.ListRestrict ?? true,
                LabelText = "Restrict value to items in list"
            };
            var chkListMultiple = new AhCheckboxInput
            {
                Checked = variable?.ListMultiple ?? false,
                LabelText = "Allow multiple items"
            };
            // Stored list values are shown one per line, and the save handler splits them back on
            // the same separator.
            var txtListValues = new AhTextArea
            {
                Rows = 3,
                Value = variable?.ListValues == null ? null : string.Join(Environment.NewLine, variable.ListValues)
            };

            // List options are hidden for Text, Checkbox and any extension type that does not
            // derive from DynamicListVariableType. They stay visible for List and dynamic-list
            // types, which are the cases where the save handler keeps these settings.
            var fldListOptions = new Hideable(new SlimFormField("List options:", new Div(chkListRestrict), new Div(chkListMultiple)) { Category = "Input Options" });
            fldListOptions.Add(Hideable.HideIf(ddlType, "Text"));
            fldListOptions.Add(Hideable.HideIf(ddlType, "Checkbox"));
            foreach (var component in variableTypes)
            {
                if (!component.ComponentType.IsSubclassOf(typeof(DynamicListVariableType)))
                    fldListOptions.Add(Hideable.HideIf(ddlType, component.ComponentTypeNameAndAssembly));
            }

            var txtDescription = new AhTextInput { Value = variable?.Description };
            var chkSensitive = new AhCheckboxInput
            {
                Checked = variable?.Sensitive ?? false,
                LabelText = "Obscure the value of this variable from casual viewing"
            };
            var chkCustomRendering = new AhCheckboxInput
            {
                Checked = !string.IsNullOrEmpty(variable?.CustomRenderer),
                LabelText = "Customize the rendering (display) of the value of this variable"
            };
            var txtCustomRendering = new AhTextArea
            {
                Value = variable?.CustomRenderer,
                Placeholder = "$Value"
            };

            // The save handler rebuilds every field from the form controls, adding the variable
            // first if it is new.
            var btnSaveVariable = new PostBackButtonLink(
                "Save Variable",
                () =>
                {
                    // Whitespace is trimmed, then leading and trailing '$' characters, so " $MyVar
                    // " becomes "MyVar".
                    var name = txtName.Value.Trim().Trim('$');
                    // Any non-basic value is resolved to a type and created with
                    // Activator.CreateInstance, so every save produces a fresh instance that is
                    // then stored as the variable's Type.
                    var type = ddlType.SelectedValue switch
                    {
                        "Text" => VariableTemplateType.Text,
                        "List" => VariableTemplateType.List,
                        "Checkbox" => VariableTemplateType.Checkbox,
                        _ => (VariableTemplateType)Activator.CreateInstance(PrivobexExtensionsManager.GetPossiblyExtensibleType(ddlType.SelectedValue))!
                    };

                    // A new variable starts with the same stage scope rule as on ConstantPage and
                    // is appended to the end of the list.
                    if (variable == null)
                    {
                        variable = new TemplateVariable
                        {
                            Name = name,
                            Type = type,
                            PipelineStageNames = this.StageName != null ? [this.StageName] : []
                        };
                        this.WorkingPipeline.TemplateVariables.Add(variable);
                    }
                    else
                    {
                        variable.Name = name;
                        variable.Type = type;
                    }

                    variable.Description = txtDescription.Value?.Trim();
                    // The three checkboxes are OR-ed into flags; leaving all of them unchecked
                    // stores None, which the summary shows as "Never prompted".
                    variable.Usage = (chkReleaseUsage.Checked ? TemplateVariableUsage.Release : TemplateVariableUsage.None)
                        | (chkBuildUsage.Checked ? TemplateVariableUsage.Build : TemplateVariableUsage.None)
                        | (chkDeployUsage.Checked ? TemplateVariableUsage.Deploy : TemplateVariableUsage.None);
                    // Stage names are replaced only when Deploy is checked. Otherwise the earlier
                    // list is kept, which for a new variable is its StageName scope.
                    if (chkDeployUsage.Checked)
                    {
                        variable.PipelineStageNames = ddlPipelineStageNames.SelectedTags.ToList();
                    }

                    // Checkbox types store "true" or "false" from the checkbox; every other type
                    // stores the text box contents, which may be null.
                    variable.InitialValue = variable.Type == VariableTemplateType.Checkbox ? chkInitialValue.Checked ? "true" : "false" : txtInitialValue.Value;
                    // ValueWhenChecked is written only for Checkbox types; for other types any
                    // earlier value is left in place.
                    if (variable.Type == VariableTemplateType.Checkbox)
                    {
                        variable.ValueWhenChecked = txtValueWhenChecked.Value;
                    }
                    variable.Required = chkRequired.Checked;
                    // As on the constant page, Sensitive takes precedence over custom rendering,
                    // and an unchecked option clears the earlier stored value.
                    variable.Sensitive = chkSensitive.Checked;
                    variable.CustomRenderer = !chkSensitive.Checked && chkCustomRendering.Checked ? txtCustomRendering.Value : null;

                    // Only plain List types keep literal values. Splitting on Environment.NewLine
                    // with RemoveEmptyEntries and TrimEntries turns " a ", "", "b" on separate
                    // lines into ["a", "b"].
                    variable.ListValues = variable.Type == VariableTemplateType.List ? txtListValues.Value?.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : null;
                    // Dynamic-list extension types keep the restrict and multiple settings even
                    // though they store no literal values; every other type resets both to false.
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

                    // Types with persistent properties need a second step. The pipeline is saved
                    // first, then the variable's position, found by IndexOf after any append, is
                    // passed to PromptSourcePage.
                    if (variable.Type.GetType().GetPersistentProperties().Any())
                    {
                        // go to editor/view page
                        SaveWorkingPipeline(this.PipelineId, this.WorkingPipeline);
                        this.Context.Response.Redirect(PromptSourcePage.BuildUrl(this.PipelineId, this.WorkingPipeline.TemplateVariables.IndexOf(variable)));
                    }
                    else
                    {
                        this.SaveWorkingPipelineAndClose();
                    }
                }
            );

            // The summary field and the usage editor share a slot on the page. The script block
            // hides the editor on load, and the "change" link swaps the two.
            this.MainContent.Add(
                new SlimFormField("Prompt at:", promptUsage) { ID = "prompt-at" },
                new Div(
                    new SlimFormField(
                        "Prompt at:",
                        chkReleaseUsage,
                        chkBuildUsage,
                        chkDeployUsage
                    ),
                    new Hideable(new SlimFormField("Prompt for stages:", ddlPipelineStageNames))
                    {
                        Hideable.ShowIfChecked(chkDeployUsage)
                    },
                    new JavascriptBlock("$(function(){$('#edit-prompt-at').hide()})")
                )
                {
                    // This ID is the target of the "change" link's show call.
                    ID = "edit-prompt-at"
                },
                new SlimFormField("Name:", txtName),
                new SlimFormField("Type:", ddlType) { Category = "Input Options" },
                new Hideable(new Div(
                    new SlimFormField("Initial value:", new Hideable(new Div(txtInitialValue))
                    {
                        Hideable.HideIf(ddlType, "Checkbox")
                    }, new Hideable(new Div(chkInitialValue))
                    {
                        Hideable.ShowIf(ddlType, "Checkbox")
                    }) { Category = "Input Options" },
                    new Hideable(new SlimFormField("Value When Checked:", txtValueWhenChecked) { Category = "Input Options" })
                    {
                        Hideable.ShowIf(ddlType, "Checkbox")
                    }
                )),
                new Hideable(new SlimFormField("Options:", new Div(chkRequired)) { Category = "Input Options" }),
                fldListOptions,
                new Hideable(new SlimFormField("List values:", txtListValues) { Category = "Input Options" })
                {
                    // Literal list values are edited only for the basic List type; dynamic-list
                    // types take their items from the type itself.
                    Hideable.ShowIf(ddlType, "List")
                },
                new SlimFormField("Help text:", txtDescription) { Category = "Display Options" },
                new SlimFormField(
                    "Rendering options:",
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
                ) { Category = "Display Options" },
                new ActionButtonContainer(
                    btnSaveVariable,
                    new CloseModalButtonLink()
                )
            );
        }
    }


    /// <summary>
    /// Second step for extension variable types whose instance has persistent properties. It edits
    /// those properties through the editor registered for the runtime type.
    /// </summary>
    [PageTitle("Edit Input Prompt Source")]
    [CanonicalUrl("/pipelines/edit/variable/prompt/source")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Applications_ManageApplication)]
    [ModalPage]
    internal sealed class PromptSourcePage : PipelineEditorPage
    {
        /// <summary>
        /// Position of the variable in WorkingPipeline.TemplateVariables, supplied by PromptPage
        /// after it saved the pipeline.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int VariableIndex { get; set; }

        public static string BuildUrl(BuildMaster.Rafts.RaftItemId pipelineId, int variableIndex)
        {
            return BuildUrlBase<PromptSourcePage>(pipelineId.ApplicationId, Arg("PipelineId", pipelineId), Arg("VariableIndex", variableIndex));
        }

        protected override void CreateChildControls()
        {
            // The variable's Type instance is edited in place, so changes reach WorkingPipeline
            // without being reassigned.
            var variable = this.WorkingPipeline.TemplateVariables[this.VariableIndex];
            var instance = variable.Type;

            // The editor is chosen from the runtime type and filled from the current instance so
            // that it shows the existing property values.
            var editor = VariableTemplateTypeEditor.GetEditor(instance.GetType());
            editor.BindToInstance(instance);
            // Credentials referenced by the editor are resolved in the context of this page's
            // application.
            editor.EditorContext = new CredentialResolutionContext(this.ApplicationId, null);

            var btnSaveChanges = new PostBackButtonLink(
                "Save Variable",
                () =>
                {
                    // Copies the posted editor fields back into the same instance held by the
                    // variable, then saves the whole working pipeline and closes the modal.
                    editor.WriteToInstance(instance);
                    SaveWorkingPipelineAndClose();
                }
            );

            this.MainContent.Add(
                InfoBox.Info("This Variable Type has additional fields which may be configured."),
                new SlimFormField("Variable name:", variable.Name),
                editor.EditorControl,
                new ActionButtonContainer(
                    btnSaveChanges,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
