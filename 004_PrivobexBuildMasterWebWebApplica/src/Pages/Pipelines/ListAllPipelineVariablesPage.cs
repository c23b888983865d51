/*
 * Lists the template variables of one pipeline as a table with edit and delete actions, and
 * removes variables through an AJAX handler. CreateChildControls first picks which pipeline to
 * show: users who can manage see the working copy, others see the stored one, and a missing
 * pipeline sends the browser to another page. Each row is keyed by the variable's position in the
 * list shown. The edit link and DeleteVariable both use that index, so the rendered list and the
 * working pipeline DeleteVariable changes must keep the same order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Applications;
using Privobex.Extensibility.VariableTemplates;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[CanonicalUrl("/pipelines/pipeline/variables/list")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ViewPipeline)]
internal sealed class ListAllPipelineVariablesPage : PipelineEditorPage
{
    /// <summary>
    /// Uses the pipeline's own application when no context application is given, and carries the
    /// pipeline id as the PipelineId query argument.
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId, ApplicationId? context)
    {
        return BuildMasterSimplePage.BuildUrlBase<ListAllPipelineVariablesPage>(context ?? pipelineId.ApplicationId, SimplePageBase.Arg("PipelineId", pipelineId));
    }

    protected override void CreateChildControls()
    {
        // Viewers without manage rights go back to the pipeline list when the stored pipeline does
        // not exist; managers continue to the working copy below.
        if (!RaftPipelineInfo.Exists && !CanManage)
        {
            this.Context.Response.Redirect(ListPipelinesPage.BuildUrl(this.ApplicationId));
            return;
        }

        Pipeline pipeline = RaftPipelineInfo.Pipeline;
        // Managers are shown the working copy so that row indexes match the list DeleteVariable
        // edits. When that copy is null, or a viewer's stored pipeline is null, the page redirects
        // to the pipeline's JSON page.
        if (CanManage)
        {
            pipeline = this.WorkingPipeline;
            if (pipeline == null)
            {
                this.Context.Response.Redirect(PipelineJsonPage.BuildUrl(this.PipelineId, this.ApplicationId));
                return;
            }
        }
        else if (pipeline == null)
        {
            this.Context.Response.Redirect(PipelineJsonPage.BuildUrl(this.PipelineId, this.ApplicationId));
            return;
        }

        this.Title = pipeline.Name + " Pipeline Variables";
        AhTable tblVariables = new(
            new AhTableHeaderRow("Variable", "Stages", ""),
            []
        );
        // Select's index overload supplies each variable's position, which becomes the key for
        // both the edit link and the delete button of the row.
        tblVariables.Body.Rows.AddRange(
            pipeline.TemplateVariables.Select((variable, index) =>
            {
                object variableName;
                // Constants show their value inline, with sensitive values replaced by asterisks;
                // every other type is shown as a prompt followed by the type's description.
                if (variable.Type == VariableTemplateType.Constant)
                {
                    var varValue = variable.Sensitive ? "*****" : variable.InitialValue;
                    variableName = new Element("code", $"{variable.Name} = {varValue}");
                }
                else
                {
                    variableName = new SimplePageControl("Prompt for $" + variable.Name + " ", "(", variable.Type.GetDescription(), ")");
                }
                // Either label is wrapped in a modal link to the edit page for this index, with
                // the variable's description as its tooltip and the table as the link's target.
                variableName = new A(variableName)
                {
                    Href = EditPipelineTemplateVariablePage.BuildUrl(this.PipelineId, index),
                    Title = variable.Description
                }.ToModalLink(tblVariables);

                InfoBlock? renderer = string.IsNullOrEmpty(variable.CustomRenderer) ? null : new InfoBlock("Custom Renderer") { BlockType = InfoBlockType.Secondary, Solid = false, Title = "Render as " + variable.CustomRenderer };

                // Constants are described by their stage scope. Prompts whose Usage equals exactly
                // Release, Build or Deploy get fixed text, and Deploy lists its stages. Any other
                // Usage, such as a combination of flags, yields null and is handled below.
                object enabledDescription = variable.Type == VariableTemplateType.Constant
                  ? variable.PipelineStageNames.Count == 0
                    ? "Pipeline"
                    : variable.PipelineStageNames.Count == 1
                      ? variable.PipelineStageNames[0] + " Stage"
                      : "Multiple Stages (" + string.Join(", ", variable.PipelineStageNames) + ")"
                  : variable.Usage == (TemplateVariableUsage.Release)
                    ? "Create Release"
                    : variable.Usage == (TemplateVariableUsage.Build)
                      ? "Create Build"
                      : variable.Usage == (TemplateVariableUsage.Deploy)
                        ? variable.PipelineStageNames.Count == 0
                          ? "Deploy Build to Any Stage"
                          : variable.PipelineStageNames.Count == 1
                          ? "Deploy Build to " + variable.PipelineStageNames[0] + " Stage"
                          : "Deploy Build to Stages (" + string.Join(", ", variable.PipelineStageNames) + ")"
                        : null;

                // Builds the text flag by flag; for example, Usage Release|Deploy with stages Test
                // and Prod gives "Release, Deploy (Test, Prod)". When none of the three flags is
                // set, a warning block says the variable is never prompted.
                if (enabledDescription == null)
                {
                    List<string> prompts = [];
                    if (variable.Usage.HasFlag(TemplateVariableUsage.Release))
                    {
                        prompts.Add("Release");
                    }

                    if (variable.Usage.HasFlag(TemplateVariableUsage.Build))
                    {
                        prompts.Add("Build");
                    }

                    if (variable.Usage.HasFlag(TemplateVariableUsage.Deploy))
                    {
                        var stages = variable.PipelineStageNames.Count == 0 ? "all stages" : string.Join(", ", variable.PipelineStageNames);
                        prompts.Add($"Deploy ({stages})");
                    }

                    enabledDescription = prompts.Count == 0
                      ? new InfoBlock(InfoBlockType.Warning, "Never prompted") { Solid = false }
                      : string.Join(", ", prompts);
                }

                // The delete button is created for every row but is visible only to managers.
                // After a confirmation, it sends the pipeline id and the row index to
                // DeleteVariable.
                return new AhTableRow(
                    variableName,
                    new Span(enabledDescription) { Class = "pipline-variable-usage" },
                    new Controls.SmallDeleteActionButton(ActionHandlerDirective.Create<string, int>(DeleteVariable, this.PipelineId.ToString(), index), "Are you sure you want to delete this variable?") { Visible = this.CanManage, UpdateOnClose = tblVariables }
                );
            })
        );
        // With no variables the body has no rows, so a single message cell spanning all three
        // header columns is added.
        if (tblVariables.Body.Rows.Count == 0)
        {
            tblVariables.AddRow(
                new AhTableCell("There are no variables or prompts in this pipeline") { ColumnSpan = 3 }
            );
        }

        var banner = CreatePageBanner(this.ApplicationId, this.Title);
        banner.Add(pipeline.Name + " Pipeline", PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId));

        this.MainContent.Add(banner,
            new ContentContainer(
                InfoBox.Info(
                    new H2("Variables & Prompts in " + pipeline.Name + " Pipeline"),
                    new P("To help you reuse Scripts and create flexible Deployment Targets, you can add variables to your pipeline and prompt users for their value at different parts of the process."),
                    new ActionButtonContainer(
                        new ButtonLink(EditPipelineTemplateVariablePage.BuildUrl(this.PipelineId), "Add Variable") { Visible = this.CanManage }.ToModalLink(tblVariables),
                        new ButtonLink(PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId), "Return to Pipeline") { Solid = true }
                    )
                ),
                tblVariables
            )
        );
    }

    /// <summary>
    /// Checks the manage privilege for the pipeline's application itself, because the page
    /// attribute only requires view access. It then removes the variable at the given index from
    /// the working pipeline and saves that working copy.
    /// </summary>
    [AjaxMethod]
    private static void DeleteVariable(string id, int index)
    {
        var pipelineId = RaftItemId.Parse(id);
        UserContext.Current.ValidatePrivileges(
            new ScopedTask(BuildMasterSecuredTask.Pipelines_ManagePipeline, pipelineId.ApplicationId)
        );

        var pipeline = GetWorkingPipeline(pipelineId);
        pipeline.TemplateVariables.RemoveAt(index);
        SaveWorkingPipeline(pipelineId, pipeline);
    }
}
