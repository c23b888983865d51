/*
 * Provides a modal form that creates or edits one automatic approval in a stage's promotion gate.
 * With Type absent, the page edits the entry at Index: it binds the editor to that instance and
 * takes Type from it. With Type present, it opens an unbound editor for a new instance of that
 * type. On save, the editor values are written into the instance, which then replaces the slot at
 * Index or is appended, and the pipeline is saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Security;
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
    [CanonicalUrl("/pipelines/edit-requirement")]
    internal sealed class EditPromotionRequirementPage : PipelineEditorPage
    {
        [QueryStringArgument]
        public string Stage { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }
        /// <summary>
        /// A type passed through the query string; when given, it selects create mode regardless of
        /// Index.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }

        public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null, Type type = null)
        {
            return HttpArgumentProvider.BuildUrl<EditPromotionRequirementPage>(
                Arg("PipelineId", pipelineId),
                Arg(nameof(Stage), stageName),
                Arg(nameof(Index), index),
                Arg(nameof(Type), type)
            );
        }

        protected override void CreateChildControls()
        {
            PromotionRequirement instance = null;
            // Either a missing working pipeline or an unknown stage name closes the modal before
            // anything is built.
            var stage = this.WorkingPipeline?.Stages.TryGetStage(this.Stage);
            if (stage == null)
            {
                this.CloseModalWindow();
                return;
            }

            ExtensionEditor editor;
            if (this.Type == null)
            {
                if (this.Index == null)
                    throw new ArgumentNullException(nameof(Index));

                // For example, with two approvals an Index of 2 or more throws here before any
                // list access.
                if (this.Index >= stage.Gate.AutomaticApprovals.Count)
                {
                    throw new IndexOutOfRangeException(
                        string.Format("Automatic approval gate index {0} not found in {1} pipeline stage {2}.",
                            this.Index, this.WorkingPipeline.Name, this.Stage));
                }

                instance = stage.Gate.AutomaticApprovals[this.Index.Value];
                editor = PromotionRequirementEditor.GetEditor(instance.GetType());
                editor.BindToInstance(instance);
                // Stored so that the title and the save handler can rely on Type in both modes.
                this.Type = instance.GetType();
            }
            else
            {
                // No instance is bound, so the editor shows defaults; if Index is also given,
                // saving replaces that slot with a brand-new instance.
                editor = PromotionRequirementEditor.GetEditor(this.Type);
                instance = null;
            }

            // A type without a DisplayNameAttribute contributes no text, leaving only "Edit" and
            // "Approval".
            this.Title = "Edit " + this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName + " Approval";

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = delegate
                {
                    // In edit mode the bound existing object is updated in place; only in create
                    // mode is a new one constructed.
                    instance = instance ?? (PromotionRequirement)Activator.CreateInstance(this.Type);
                    editor.WriteToInstance(instance);

                    // Captures Index, so the same Index rule decides overwrite versus append for
                    // the list.
                    void AddOrOverwrite<T>(IList<T> list, T newItem)
                    {
                        if (this.Index != null)
                            list[this.Index.Value] = newItem;
                        else
                            list.Add(newItem);
                    }

                    AddOrOverwrite(stage.Gate.AutomaticApprovals, instance);

                    this.SaveWorkingPipelineAndClose();
                }
            };

            this.MainContent.Add(
                editor.EditorControl,
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
