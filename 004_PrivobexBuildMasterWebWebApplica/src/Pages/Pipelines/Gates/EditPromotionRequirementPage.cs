/*
 * Edits one automated promotion requirement in a stage gate's AutomaticApprovals list. It works
 * either on an existing entry picked by Index or on a new one of the requirement Type named in the
 * query string. PromotionRequirementEditor supplies the editor for that type, bound to the
 * instance when editing. On Save the editor's values are written back into the instance, which
 * replaces or extends the list before the working pipeline is saved and the modal closed.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Security;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines.Gates;


[ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
[CanonicalUrl("/pipelines/edit-automated-checks/requirement")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditPromotionRequirementPage : AutomatedChecksPageBase
{
    public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null, Type type = null)
        => HttpArgumentProvider.BuildUrl<EditPromotionRequirementPage>(Arg(nameof(PipelineId), pipelineId), Arg(nameof(StageName), stageName), Arg(nameof(Index), index), Arg(nameof(Type), type));

    [QueryStringArgument(IsOptional = true)]
    public int? Index { get; set; }
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type Type { get; set; }

    protected override void CreateChildControls()
    {
        PromotionRequirement instance;
        ExtensionEditor editor;
        // Without Type the page edits an existing entry, so Index is required and must be below
        // the list count. Type is then taken from the instance so the title and save both have a
        // type.
        if (this.Type == null)
        {
            if (this.Index == null)
                throw new ArgumentNullException(nameof(this.Index));
            if (this.Index >= this.Stage.Value.Gate.AutomaticApprovals.Count)
                throw new IndexOutOfRangeException($"Automatic approval gate index {this.Index} not found in {this.WorkingPipeline.Name} pipeline stage {this.Stage}.");

            instance = this.Stage.Value.Gate.AutomaticApprovals[this.Index.Value];
            editor = PromotionRequirementEditor.GetEditor(instance.GetType());
            editor.BindToInstance(instance);
            Type = instance.GetType();
        }
        else
        {
            editor = PromotionRequirementEditor.GetEditor(this.Type);
            instance = null;
        }
        // A type without a DisplayNameAttribute leaves the name part empty, giving "Edit
        // Approval".
        this.Title = "Edit " + this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName + " Approval";

        void save()
        {
            // A new requirement is created only at save time, through the parameterless
            // constructor of Type.
            instance ??= (PromotionRequirement)Activator.CreateInstance(this.Type);
            editor.WriteToInstance(instance);

            void consolidateList<T>(IList<T> list, T newItem)
            {
                // With Index the entry at that position is replaced; without it the item is added
                // at the end.
                if (this.Index != null)
                    list[this.Index.Value] = newItem;
                else
                    list.Add(newItem);
            }

            consolidateList(this.Stage.Value.Gate.AutomaticApprovals, instance);
            this.SaveWorkingPipelineAndClose();
        }

        var MainContent = this.MainContent;
        MainContent.Add(
            editor.EditorControl,
            new ActionButtonContainer(new PostBackButtonLink { InnerText = "Save", Click = save }, new CloseModalButtonLink())
        );
    }
}
