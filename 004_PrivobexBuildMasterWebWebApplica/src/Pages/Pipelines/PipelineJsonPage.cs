/*
 * Renders the JSON tab of the pipeline editor. Users who can't manage see the raft version
 * read-only, with non-blank sensitive template variable values masked. Managers see the working
 * copy instead. If that copy fails to load, they see the raw temporary-file text, an error box
 * with a revert button, and a Validate button in place of Review Changes. Review Changes parses
 * the text, stores it as the working copy and moves on to the save page. Validate writes the text
 * back unparsed and reloads, so the next request tries it again.
 */
#nullable enable
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[CanonicalUrl("/pipelines/edit-json")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ViewPipeline)]
internal sealed class PipelineJsonPage : PipelineEditorPage
{
    public static string BuildUrl(RaftItemId pipelineId, ApplicationId context) => BuildUrlBase<PipelineJsonPage>(context, Arg("PipelineId", pipelineId));

    protected override void CreateChildControls()
    {
        // Return is needed after the redirect so no controls are built for a pipeline the user can
        // neither view nor create.
        if (!this.RaftPipelineInfo.Exists && !this.CanManage)
        {
            this.Context.Response.Redirect(ListPipelinesPage.BuildUrl(this.ApplicationId));
            return;
        }

        this.Title = this.RaftPipelineInfo.ToAppRelativeId() + " Pipeline";

        var pipeline = this.RaftPipelineInfo.Pipeline;
        Exception? workingPipelineError = null;
        string json;
        if (!this.CanManage)
        {
            // ToArray fixes the list before the loop changes values. The change is made on the
            // cached raft pipeline object, so it holds for the rest of this request.
            foreach (var var in pipeline.TemplateVariables.Where(v => v.Sensitive && !string.IsNullOrWhiteSpace(v.InitialValue)).ToArray())
                var.InitialValue = "__HIDDEN__";

            json = pipeline.ToJson();
        }
        else
        {
            // Managers edit the working copy. If it fails to load, the exception is kept to fill
            // the error box shown below.
            try
            {
                pipeline = this.GetWorkingPipeline();
                json = pipeline.ToJson();
            }
            catch (Exception ex)
            {
                workingPipelineError = ex;
                // fall back to saved tmp file
                try
                {
                    // The raw file text is shown as-is so the user can correct JSON that could not
                    // be parsed.
                    var savedPipeline = DB.TemporaryFiles_GetFiles()
                        .FirstOrDefault(t => t.File_Name == GetWorkingFilePath(this.PipelineId));
                    // No temporary file means the failure did not come from a saved working copy,
                    // so there is no text to offer and the user goes back to the list.
                    if (savedPipeline == null)
                    {
                        this.Context.Response.Redirect(ListPipelinesPage.BuildUrl(this.ApplicationId));
                        return;
                    }

                    json = PrivobexLib.UTF8Encoding.GetString(savedPipeline.Content_Bytes);
                }
                catch
                {
                    this.Context.Response.Redirect(ListPipelinesPage.BuildUrl(this.ApplicationId));
                    return;
                }
            }
        }

        var ctlJsonParsingError = InfoBox.Error(new H2("JSON Parsing Error:"));
        ctlJsonParsingError.Visible = false;

        // Height works out to 475; the editor is read-only whenever the user can't manage.
        var txtPipeline = new SimpleCodeEditor
        {
            Mode = "json",
            Text = json,
            Height = 375 + 100,
            Width = 950,
            ReadOnly = !this.CanManage,
            DarkMode = BuildMaster.Users.UserConfig.DarkMode
        };

        // Saves the editor text without parsing it, then reloads the same URL so the page is
        // rebuilt from the file. If the JSON now parses, the normal editor state returns.
        var btnValidate = new PostBackButtonLink("Validate JSON", () =>
        {
            DB.TemporaryFiles_WriteFile(GetWorkingFilePath(this.PipelineId), PrivobexLib.UTF8Encoding.GetBytes(txtPipeline.Text));
            this.Context.Response.Redirect(this.Context.Request.RawUrl);
        });

        // Parsing comes first, so invalid JSON saves nothing and only adds its message to the
        // hidden error box.
        var btnSave = new PostBackButtonLink("Review Changes", () =>
        {
            try
            {
                var updatedPipeline = Pipeline.CreateFromJson(this.PipelineId, txtPipeline.Text);
                SaveWorkingPipeline(this.PipelineId, updatedPipeline);
                this.Context.Response.Redirect(SavePipelinePage.BuildUrl(this.PipelineId, this.ApplicationId));
            }
            catch (Exception ex)
            {
                ctlJsonParsingError.Controls.Add(new P(ex.Message));
                ctlJsonParsingError.Visible = true;
            }
        });

        // Only one of the two button containers can be visible for a manager: Review Changes when
        // the working copy loaded, Validate when it failed.
        this.MainContent.Add(
            CreatePageBanner(this.ApplicationId, this.Title),
            new ContentContainer(
                new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                new UnderlinedTabs(
                    new Tab("Visual Editor", PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId)),
                    new Tab("JSON Editor", BuildUrl(this.PipelineId, this.ApplicationId), true)
                ),
                ctlJsonParsingError,
                new InfoBox(InfoBoxType.Error, [
                    new H2("Error loading working pipeline"),
                    new P(workingPipelineError?.Message),
                    new ActionButtonContainer(new ActionButtonLink
                    {
                        InnerText = "Revert working changes",
                        Class = "button solid grey",
                        ActionHandler = ActionHandlerDirective.Create<string>(DeleteWorkingFile, this.PipelineId.ToString()),
                        RefreshOnClose = true,
                    })
                ])
                {
                    // The revert box appears only after a load failure. Its button deletes the
                    // working file and refreshes, falling back to the raft version.
                    Visible = workingPipelineError != null
                },
                txtPipeline,
                new ActionButtonContainer(btnSave)
                {
                    Visible = this.CanManage && workingPipelineError == null
                },
                new ActionButtonContainer(btnValidate)
                {
                    Visible = this.CanManage && workingPipelineError != null
                }
            )
        );
    }
}
