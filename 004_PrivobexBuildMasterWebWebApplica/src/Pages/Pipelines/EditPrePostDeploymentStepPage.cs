/*
 * Provides a modal form that creates or edits a single pre- or post-deployment step on a named
 * pipeline stage. When Index is present, GetStep reads the existing step from the stage's pre or
 * post list and parses it, and its values prefill one of four input sections. Client script shows
 * only the section that matches the action dropdown. On save, a new step object is built from the
 * selected section's inputs and converted to a pre or post step. It then overwrites the step at
 * Index or is appended, and the working pipeline is saved before the window closes.
 */
using System;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [CanonicalUrl("/pipelines/stage-tep")]
    internal sealed class EditPrePostDeploymentStepPage : PipelineEditorPage
    {
        /// <summary>
        /// Name of the stage inside the working pipeline whose step list is edited.
        /// </summary>
        [QueryStringArgument]
        public string Stage { get; set; }
        /// <summary>
        /// True selects the stage's PreDeploymentSteps list and false selects PostDeploymentSteps,
        /// for both reading and saving.
        /// </summary>
        [QueryStringArgument]
        public bool Pre { get; set; }
        /// <summary>
        /// Position in the chosen list; null means a new step is appended, otherwise that slot is
        /// read and later overwritten.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }

        public static string BuildUrl(RaftItemId pipelineId, string stageName, bool pre, int? index = null)
        {
            // The pipeline id is passed under the literal key "PipelineId" because this class
            // declares no property for it.
            return HttpArgumentProvider.BuildUrl<EditPrePostDeploymentStepPage>(
                Arg("PipelineId", pipelineId),
                Arg(nameof(Stage), stageName),
                Arg(nameof(Pre), pre),
                Arg(nameof(Index), index)
            );
        }

        protected override void CreateChildControls()
        {
            if (this.WorkingPipeline == null)
            {
                this.CloseModalWindow();
                return;
            }

            // For example, Index null with Pre true gives "Create Pre-Deployment Step", and Index
            // 2 with Pre false gives "Edit Post-Deployment Step".
            this.Title = (this.Index == null ? "Create " : "Edit ") + (this.Pre ? "Pre" : "Post") + "-Deployment Step";

            var stage = this.WorkingPipeline.Stages.TryGetStage(this.Stage);

            // In create mode this yields (null, null), so every input below starts empty and the
            // dropdown falls through to the email section.
            var (step, runOnFailure) = GetStep(stage, this.Pre, this.Index);

            // Each option's value is the ID of one of the section Divs added below, so the client
            // script can show the section by using the value as an element ID.
            var ddlAction = new SelectList(
                new[]
                {
                    new SelectListItem("Send an email...", "divEmail"),
                    new SelectListItem("Set stage variable...", "divVariable"),
                    new SelectListItem("Execute PowerShell...", "divPowerShell"),
                    new SelectListItem("Execute custom OtterScript...", "divOtterScript")
                })
            {
                // A fixed ID is required because the document-ready script binds to '#ddlAction'.
                IsIdRequired = true,
                ID = "ddlAction",
                SelectedValue = step is SetVariableStep
                ? "divVariable"
                : step is PsExecStep
                    ? "divPowerShell"
                    : step is CustomOtterScriptStep
                        ? "divOtterScript"
                        : "divEmail"
            };

            // Each `as` cast gives null unless the existing step is of that type, so only the
            // matching section is prefilled.
            var txtVariableName = new AhTextInput { Value = (step as SetVariableStep)?.Name };
            var txtVariableValue = new AhTextInput { Value = (step as SetVariableStep)?.Value };

            var txtTo = new AhTextInput { Value = (step as SendEmailStep)?.To };
            var txtSubject = new AhTextInput { Value = (step as SendEmailStep)?.Subject };
            var txtBody = new AhTextArea { Value = (step as SendEmailStep)?.Body, Rows = 5 };

            var txtPowerShell = new SimpleCodeEditor
            {
                ID = "txtPowerShell",
                Mode = "powershell",
                Width = 400,
                Height = 400,
                ShowLineNumbers = true,
                Text = (step as PsExecStep)?.PsScript,
                DarkMode = UserConfig.DarkMode
            };
            var txtOtterScript = new AhTextArea
            {
                ID = "txtOtterScript",
                Rows = 10,
                Value = (step as CustomOtterScriptStep)?.OtterScript
            };

            // runOnFailure is null for pre steps and in create mode, and both cases show as
            // unchecked.
            var chkRunOnFailure = new AhCheckboxInput { LabelText = "Run on failure", Checked = runOnFailure ?? false };

            var btnSave = new PostBackButtonLink("Save", () =>
            {
                PrePostScript script;

                // Only the inputs of the selected section are read, and values typed into hidden
                // sections are discarded; any value other than the first three options produces an
                // OtterScript step.
                if (ddlAction.SelectedValue == "divEmail")
                {
                    script = new SendEmailStep(txtTo.Value, txtSubject.Value, txtBody.Value);
                }
                else if (ddlAction.SelectedValue == "divVariable")
                {
                    script = new SetVariableStep(txtVariableName.Value, txtVariableValue.Value);
                }
                else if (ddlAction.SelectedValue == "divPowerShell")
                {
                    script = new PsExecStep(txtPowerShell.Text);
                }
                else
                {
                    script = new CustomOtterScriptStep(txtOtterScript.Value);
                }

                if (this.Pre)
                {
                    // Pre steps carry no run-on-failure flag, so the checkbox is ignored on this
                    // path.
                    var r = script.ToPreDeploymentStep();

                    // When editing, Index must still lie within the list, and the step at that
                    // position is replaced rather than a new one being inserted.
                    if (this.Index != null)
                        stage.PreDeploymentSteps[this.Index.Value] = r;
                    else
                        stage.PreDeploymentSteps.Add(r);

                }
                else
                {
                    // The checkbox value goes only into post steps, which matches its visibility
                    // being limited to !Pre below.
                    var r = script.ToPostDeploymentStep(runOnFailure: chkRunOnFailure.Checked);

                    if (this.Index != null)
                        stage.PostDeploymentSteps[this.Index.Value] = r;
                    else
                        stage.PostDeploymentSteps.Add(r);
                }

                // This runs after the stage's list has been changed in memory, so that change is
                // what gets persisted.
                this.SaveWorkingPipelineAndClose();
            });

            this.MainContent.Add(
                new SlimFormField("Action:", ddlAction),
                new Div { ID = "divEmail", Class = "section" }.Add(
                    new SlimFormField("To:", txtTo),
                    new SlimFormField("Subject:", txtSubject),
                    new SlimFormField("Body:", txtBody)
                ),
                new Div { ID = "divVariable", Class = "section" }.Add(
                    new SlimFormField("Name:", txtVariableName),
                    new SlimFormField("Value:", txtVariableValue)
                ),
                new Div { ID = "divPowerShell", Class = "section" }.Add(
                    new SlimFormField("Script:", txtPowerShell)
                ),
                new Div { ID = "divOtterScript", Class = "section" }.Add(
                    new SlimFormField("Script:", txtOtterScript)
                ),
                new RenderJQueryDocReadyDelegator(delegate(System.IO.TextWriter w)
                {
                    // The trailing .change() runs the handler once at page ready, which hides
                    // every section except the one matching the prefilled selection.
                    w.Write(@"
$('#ddlAction').change(function(){
    
    var val = $(this).val();
    $('.section').hide();
    $('#' + val).show();

    // resize the ace editor if it's been shown
    editor.resize();

}).change();
");
                }),
                new SlimFormField("Options:", chkRunOnFailure)
                {
                    HelpText = "When checked, this post-deployment step will only be run if the execution has an error status, or if the pre-deployment steps failed.",
                    Visible = !this.Pre
                },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// The pre list stores the step directly, while each post entry wraps a Script and a
        /// RunOnFail flag. As a result, the flag is returned only for post steps.
        /// </summary>
        private static (PrePostScript, bool?) GetStep(PipelineStage stage, bool pre, int? index = null)
        {
            if (index == null)
                return (null, null);

            if (pre)
            {
                var step = stage.PreDeploymentSteps[index.Value];
                return (PrePostScript.Parse(step), null);
            }
            else
            {
                var step = stage.PostDeploymentSteps[index.Value];
                return (PrePostScript.Parse(step.Script), step.RunOnFail);
            }
        }
    }
}
