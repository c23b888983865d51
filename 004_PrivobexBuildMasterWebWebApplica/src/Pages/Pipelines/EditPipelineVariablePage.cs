/*
 * Renders a modal form that creates, edits or renames a variable, either on the working pipeline
 * itself or, when StageName is given, on that stage. The current value and sensitivity are loaded
 * by VariableName. On save, RemoveVariablePrefix strips the sigil from the entered name, the old
 * key is removed if the name changed, and the new value is stored before the pipeline is saved.
 */
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [CanonicalUrl("/pipelines/variable")]
    [ModalPage(Width = 600, Height = 500)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
    internal sealed class EditPipelineVariablePage : PipelineEditorPage
    {
        [QueryStringArgument(IsOptional = true)]
        public string StageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string VariableName { get; set; }

        public static string BuildUrl(RaftItemId pipelineId, string variableName = null, string stageName = null) => HttpArgumentProvider.BuildUrl<EditPipelineVariablePage>(
            Arg(nameof(PipelineId), pipelineId),
            Arg(nameof(VariableName), variableName),
            Arg(nameof(StageName), stageName)
        );

        protected override void CreateChildControls()
        {
            if (this.WorkingPipeline == null)
            {
                this.CloseModalWindow();
                return;
            }

            // An empty or missing StageName selects the pipeline-level variables; otherwise the
            // named stage's variables are used.
            var variables = string.IsNullOrEmpty(this.StageName) ? this.WorkingPipeline.Variables : this.WorkingPipeline.Stages.TryGetStage(this.StageName).Variables;
            // A missing VariableName is looked up as the empty string instead of null.
            var exists = variables.ContainsKey(this.VariableName ?? "");
            var current = exists ? variables[this.VariableName] : (VariableValueJsonModel?)null;

            // The title shows the edit wording only when an existing variable was loaded,
            // otherwise the create wording.
            this.Title = (current != null ? $"Edit {this.VariableName} Pipeline {this.StageName} Variable" : $"Create Pipeline {this.StageName} Variable");

            var txtName = new AhTextInput
            {
                Value = this.VariableName,
                Required = true
            };
            var txtValue = new AhTextArea
            {
                Rows = 3,
                Value = current?.Value ?? ""
            };
            var chkSensitive = new AhCheckboxInput
            {
                LabelText = "Obscure the value of this variable from casual viewing",
                Checked = current?.Sensitive ?? false
            };

            var btnSave = new PostBackButtonLink(
                "Save Variable",
                () =>
                {
                    var name = RemoveVariablePrefix(txtName.Value, txtValue.Value);
                    // Names are compared ordinally and case-sensitively, so changing "foo" to
                    // "Foo" removes the old key and writes a new one.
                    if (exists && !string.Equals(this.VariableName, name))
                        variables.Remove(this.VariableName);

                    variables[name] = new VariableValueJsonModel(txtValue.Value, chkSensitive.Checked);

                    this.SaveWorkingPipelineAndClose();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Value:", txtValue),
                new SlimFormField("Sensitive:", chkSensitive),
                new ActionButtonContainer(
                  btnSave,
                  new CloseModalButtonLink()
                )
            );
        }

        private static string RemoveVariablePrefix(string name, string value)
        {
            // The sigil stripped depends on the value: a value starting "@(" strips a leading "@",
            // one starting "%(" strips "%", and anything else strips "$"; a name without the
            // expected sigil is kept whole. For example, ("$Foo", "bar") gives "Foo", ("@Items",
            // "@(a, b)") gives "Items", and ("$X", "@(1)") stays "$X".
            bool hasPrefix = (value?.StartsWith("@(") == true) ? (name?.StartsWith("@") ?? false) : (value?.StartsWith("%(") == true) ? (name?.StartsWith("%") ?? false) : (name?.StartsWith("$") ?? false);
            // A null name returns null.
            return name?.Substring(hasPrefix ? 1 : 0);
        }
    }
}
