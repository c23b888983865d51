/*
 * Modal editor for one pipeline stage's automated gate checks. It finds the stage named by the
 * query string in the working pipeline and fills a test dropdown, an issue dropdown, a status text
 * area and a variables text area from that stage's current AutomatedChecks. On Save it replaces
 * the gate's AutomatedChecks with a new object built from the posted values, then calls
 * SaveWorkingPipelineAndClose. A page-ready script shows the status area only while the third
 * issue option is selected.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
        [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
        [CanonicalUrl("/pipelines/edit-automated-checks")]
        [PageTitle("Edit Automated Checks")]
        [SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
        internal sealed class EditAutomatedChecksPage : PipelineEditorPage
    {
        /// <summary>
        /// Puts PipelineId and StageName into the URL; StageName is read back through the
        /// query-string property below.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, string stageName) => HttpArgumentProvider.BuildUrl<EditAutomatedChecksPage>(Arg("PipelineId", pipelineId), Arg("StageName", stageName));

        [QueryStringArgument]
        public string StageName { get; set; }

        protected override void CreateChildControls()
        {
            // WorkingPipeline may be null, or TryGetStage may find no stage of that name; in
            // either case the modal closes and no form is built.
            var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName);
            if (stage == null)
            {
                this.CloseModalWindow();
                return;
            }

            var pipeline = this.WorkingPipeline;
            var checks = stage.Gate.AutomatedChecks;

            // Each option value is the enum member's name, so the selected value can be turned
            // back into the enum with Enum.Parse on save.
            var ddlTests = new SelectList(
                new SelectListItem("Unit tests not required to enter this stage", UnitTestRequirements.Ignore.ToString()),
                new SelectListItem("All unit tests must strictly pass to enter this stage", UnitTestRequirements.Pass.ToString()),
                new SelectListItem("No unit tests must fail (allows inconclusive)", UnitTestRequirements.NoneMustFail.ToString())
            );
            ddlTests.SelectedValue = checks.Tests.ToString();

            // Issue option values are codes: "0" means no restriction, "1" means all issues
            // closed, "2" means a status list. The three choices are stored in two fields, Closed
            // and Statuses.
            var ddlIssues = new SelectList(
                new SelectListItem("No issue status restrictions to enter this stage", "0"),
                new SelectListItem("All issues must be closed to enter this stage", "1"),
                new SelectListItem("All open issues must be in one of the following statuses...", "2")
            );
            // A non-empty status list takes precedence over Closed when picking the option; if
            // neither is set, no selected value is assigned here.
            if (checks.Issues.Statuses.Count > 0)
            {
                ddlIssues.SelectedValue = "2"; // limit to specific statuses
            }
            else if (checks.Issues.Closed)
            {
                ddlIssues.SelectedValue = "1"; // only closed issues
            }

            // Shows one status per line, in the same shape that Save splits apart.
            var txtIssueStatuses = new AhTextArea
            {
                Rows = 5,
                Value = string.Join(Environment.NewLine, checks.Issues.Statuses)
            };

            var txtVariables = new AhTextArea
            {
                Rows = 6,
                Value = checks.Variables
            };

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    // Looks up the stage again on postback instead of reusing the stage captured
                    // while rendering.
                    var stageInner = this.WorkingPipeline.Stages.TryGetStage(this.StageName);
                    var gate = stageInner.Gate;

                    // Builds a whole new AutomatedChecks rather than changing fields in place.
                    // Closed is true only for "1", and statuses are kept only for "2", otherwise
                    // an empty array, so "0" clears both. Example: option "2" with text
                    // "Open\r\n\r\nReview" gives ["Open", "Review"], because RemoveEmptyEntries
                    // drops the blank line.
                    gate.AutomatedChecks = new AutomatedChecks
                    {
                        Issues = new BuildMaster.Pipelines.Issues
                        {
                            Closed = ddlIssues.SelectedValue == "1",
                            Statuses = ddlIssues.SelectedValue == "2" ? txtIssueStatuses.Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) : new string[0]
                        },
                        Tests = (UnitTestRequirements)Enum.Parse(typeof(UnitTestRequirements), ddlTests.SelectedValue),
                        Variables = txtVariables.Value
                    };

                    this.SaveWorkingPipelineAndClose();
                }
            };

            this.MainContent.Add(
                new SlimFormField("Tests:", ddlTests),
                new SlimFormField(
                    "Issues:",
                    ddlIssues,
                    new Div(
                        new LiteralHtml("<br/>Enter issue statuses separated by newlines:<br/>"),
                        txtIssueStatuses
                    ) { Class = "statuses" },
                    new RenderJQueryDocReadyDelegator(w => 
                        w.Write($"$('#{ddlIssues.ID}').change(function(){{ if ($(this).val() == '2') {{ $('.statuses').show() }} else {{ $('.statuses').hide() }} }}).change()")
                    )
                ),
                new SlimFormField("Variables:", txtVariables) 
                {
                    HelpText = new LiteralHtml("Variable requirements should be entered as key/value pairs separated by newlines, for example:<br/><br/><pre>$Branch=master\r\n$OterVar=other value</pre>")
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(Gates.SelectStageRequirementPage.BuildUrl(this.PipelineId, stage.Name), "Custom Requirements") { Class = "button solid grey"}
                    ),
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
