/*
 * A modal form that adds a deployment window to a stage's gate or, when an Index argument is
 * given, edits the window at that position. The page finds the stage by name, closing the modal if
 * it or the working pipeline is missing, and fills the pickers from the existing window. On save,
 * a fresh DeploymentWindow is built from the controls. It either replaces the list entry at Index
 * or is appended, and then the working pipeline is saved and the modal closed.
 */
using System.Globalization;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[CanonicalUrl("/pipelines/deployment-window")]
[PageTitle("Create Deployment Window")]
[ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditDeploymentWindowPage : PipelineEditorPage
{
    public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null) => BuildUrl<EditDeploymentWindowPage>(Arg(nameof(PipelineId), pipelineId), Arg(nameof(StageName), stageName), Arg(nameof(Index), index));

    [QueryStringArgument]
    public string? StageName { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? Index { get; set; }

    protected override void CreateChildControls()
    {
        var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName!);
        if (stage == null)
        {
            this.CloseModalWindow();
            return;
        }

        // Index is used as a list position without a range check; no Index means a new window, so
        // the controls below start empty.
        var window = this.Index == null ? null : stage.Gate.DeploymentWindows[this.Index.Value];

        var ctlStartTime = new TimePicker
        {
            Time = TimeOnly.FromTimeSpan(window?.Start?.ToLocalTime().TimeOfDay ?? TimeSpan.Zero)
        };

        var ctlEndTime = new TimePicker
        {
            Time = TimeOnly.FromTimeSpan(window?.End?.ToLocalTime().TimeOfDay ?? TimeSpan.Zero)
        };

        // The offered tags are the current culture's day names, and the existing window's days are
        // preselected; a new window starts with none selected.
        var ctlDayOfWeek = new TagTextBox(CultureInfo.CurrentCulture.DateTimeFormat.DayNames, window?.Days ?? [])
        {
            Placeholder = "any"
        };

        var ctlException = new InfoBox
        {
            BoxType = InfoBoxType.Exception,
            Visible = false
        };

        var lkSave = new PostBackButtonLink
        {
            InnerText = "Save",
            Click = () =>
            {
                var startTime = ctlStartTime.Time;
                var endTime = ctlEndTime.Time;
                // Both pickers must hold a time; if either is empty, saving throws instead of
                // storing a partial window.
                if (startTime == null || endTime == null)
                    throw new InvalidOperationException("Start and end times must be set.");

                var newWindow = new DeploymentWindow
                {
                    Days = ctlDayOfWeek.SelectedTags.Count > 0 ? ctlDayOfWeek.SelectedTags.ToArray() : null,
                    StartTime = startTime?.ToString(),
                    EndTime = endTime?.ToString()
                };

                // With an Index, the new object overwrites the old one in place and keeps the list
                // order; otherwise it goes to the end.
                if (this.Index != null)
                    stage.Gate.DeploymentWindows[this.Index.Value] = newWindow;
                else
                    stage.Gate.DeploymentWindows.Add(newWindow);

                this.SaveWorkingPipelineAndClose();
            }
        };

        AhControls.Add(
            this.MainContent,
            ctlException,
            new SlimFormField("Start time:", ctlStartTime),
            new SlimFormField("End time:", ctlEndTime),
            new SlimFormField("Week days:", ctlDayOfWeek),
            new ActionButtonContainer(
                lkSave,
                new CloseModalButtonLink()
            )
        );
    }
}
