/*
 * Shows a modal form that imports a build from a CI server connection into the current
 * application. The build follows either a pipeline, taken from a release, a pipeline id or the
 * only available import type, or an ad hoc build script. CreateChildControlsAsync first resolves
 * the connection through TryGetConnection and then the release, pipeline and script through
 * TryGetRelease. Either one may redirect or add an error box, and rendering then stops. The
 * remaining fields feed an import button that creates the build in one transaction, records its CI
 * and Docker details, and closes the modal with a link to the resulting execution or build.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.CI;

/// <summary>
/// Opens as a modal and needs the Builds_CreateBuild task.
/// </summary>
[ModalPage, CanonicalUrl("/projects/builds/import")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_CreateBuild)]
internal sealed class ImportCiBuildPage : CreateBuildPageBase
{
    /// <summary>
    /// When absent, TryGetConnection falls back to the application's only CI connection and writes
    /// that connection's id back here.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? SecureResourceId { get; set; }

    /// <summary>
    /// When set, the CI build is fixed and shown as a link; when null, the user picks one from a
    /// dropdown.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string CIBuildId { get; set; }

    /// <summary>
    /// TryGetRelease checks ReleaseId first, then PipelineId, then this id, so a script is used
    /// only when neither of the others is given.
    /// </summary>
    [RaftItemIdQueryStringArgument(IsOptional = true)]
    public RaftItemId BuildScriptId { get; set; }

    [RaftItemIdQueryStringArgument(IsOptional = true)]
    public RaftItemId PipelineId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? ReleaseId { get; set; }

    /// <summary>
    /// Fills only the application, secure resource and CI build id, so TryGetRelease must work out
    /// the import type itself or redirect to the selection page.
    /// </summary>
    public static string BuildUrl(CIServerBuilds_Extended build)
    {
        return BuildUrl((ApplicationId)build.Application_Id, build.SecureResource_Id, build.CIBuild_Id);
    }
    /// <summary>
    /// The argument names match this page's query-string properties, so the generated URL binds
    /// back onto them.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId, int? secureResourceId = null, string buildNumber = null, RaftItemId pipelineId = null, RaftItemId buildScriptId = null, int? releaseId = null)
    {
        return HttpArgumentProvider.BuildUrl<ImportCiBuildPage>([
            Arg("ApplicationId", applicationId),
            Arg("CIBuildId", buildNumber),
            Arg("SecureResourceId", secureResourceId),
            Arg("PipelineId", pipelineId),
            Arg("BuildScriptId", buildScriptId),
            Arg("ReleaseId", releaseId)
        ]);
    }
    /// <summary>
    /// Each Try helper returns false after it has already added an error box or issued a redirect,
    /// so returning here leaves just that output.
    /// </summary>
    protected override async Task CreateChildControlsAsync()
    {
        if (!this.TryGetConnection(out var connection))
            return;

        if (!this.TryGetRelease(out var release, out var pipeline, out var buildScript))
            return;

        Title = "Import " + connection.Service.ServiceName + " Build";
        // Keeps the property in step with the resolved connection, which matters when the
        // connection was chosen by default rather than from the query string.
        this.SecureResourceId = connection.ResourceInfo.SecureResource_Id;

        // Stays hidden until the import handler fills it after a failure.
        var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
        this.MainContent.Add(ctlError);

        this.AddField(connection.Service.ProjectDisplayName + ":", connection.ConnectionName);

        SimpleHtml.Select ddlBuilds = null;

        // One list of builds serves both branches: it fills the dropdown, or it is searched for
        // the requested id.
        var builds = await DB.CIServerBuilds_GetBuildsAsync(connection.ResourceInfo.SecureResource_Id, null);
        if (this.CIBuildId == null)
        {
            // Option text is the scope and build number followed by the date, for example scope
            // "main" and number 42 give "main #42 (...)", or just "#42 (...)" with no scope. The
            // option value is CIBuild_Id.
            ddlBuilds = new SimpleHtml.Select(
                from b in builds
                let text = (b.Scope_Text is null ? string.Empty : (b.Scope_Text + " ")) + $"#{b.CIBuild_Number}" + " (" + WUtil.FormatUtcDateTime(b.CIBuild_Date) + ")"
                select new SimpleHtml.Option(text, b.CIBuild_Id)
            );

            this.AddField("CI Build:", ddlBuilds);
        }
        else
        {
            // The match ignores case, and an id not found among this connection's builds raises an
            // argument error instead of rendering the form.
            var matchingBuild = builds.FirstOrDefault(b => b.CIBuild_Id.Equals(this.CIBuildId, StringComparison.OrdinalIgnoreCase))
                ?? throw new HttpArgumentException(nameof(CIBuildId), this.CIBuildId + " build not found");

            this.AddField(
                "CI Build:",
                new CIServerBuildHyperlink(matchingBuild, CIServerConnection.FromSecureResourceId(matchingBuild.SecureResource_Id))
                {
                    Target = "_blank"
                }
            );
        }

        SimpleHtml.Select ddlDockerRepositories = null;

        {
            var connections = DockerRepositoryConnection.GetConnections(this.ApplicationId).ToList();
            if (connections.Count > 0)
            {
                // The label falls back to the connection name when there is no repository name,
                // while the value is always the connection name.
                ddlDockerRepositories = new SimpleHtml.Select(from r in connections select new SimpleHtml.Option(r.Repository ?? r.ConnectionName, r.ConnectionName));
                // Preselecting the first item keeps SelectedValue set even when the user never
                // touches the control.
                ddlDockerRepositories.SelectedValue = ddlDockerRepositories.Items[0].Value;

                if (connections.Count > 1)
                {
                    this.MainContent.Add(
                        new SlimFormField("Docker Repository:", ddlDockerRepositories)
                    );
                }
                else
                {
                    // With a single repository, the name is shown as plain text. The hidden select
                    // keeps its preselected value for the import handler.
                    ddlDockerRepositories.Visible = false;
                    this.MainContent.Add(
                        new SlimFormField("Docker Repository:", ddlDockerRepositories, connections[0].Repository ?? connections[0].ConnectionName)
                    );
                }
            }
        }

        if (release != null)
        {
            this.AddField(
                "Release:",
                new ReleaseHyperlink(release.Release)
                {
                    ShowPipeLine = false,
                    Target = "_top"
                }
            );
        }

        // Only the first stage is shown, because that is the stage the handler promotes to and
        // deploys.
        if (pipeline.Valid)
        {
            this.AddField(
                "Pipeline:",
                new PipelineHyperlink(pipeline, this.ApplicationId)
                {
                    Target = "_top"
                },
                " (",
                pipeline.Pipeline.Stages[0].Name,
                " stage)"
            );
        }

        Select ddlServer = null;
        if (buildScript?.Exists is true)
        {
            // Option values are server ids as strings, and the non-pipeline branch of the handler
            // parses them back with int.Parse.
            ddlServer = new Select(DB.Servers_GetServers(null).Select(s => new SimpleHtml.Option(s.Server_Name, s.Server_Id.ToString())));
            this.AddField(
                "Build script:",
                new OtterScriptHyperlink(buildScript, this.ApplicationId)
            );
            this.AddField("Run on server:", ddlServer);
        }

        VariablePrompts ctlVariables = null;

        // Prompts for the pipeline's build variables plus the first stage's deploy variables. The
        // release id goes into the template context when a release was resolved.
        if (pipeline.Valid)
        {
            var p = pipeline.Pipeline;
            var vars = p.GetBuildVariables().Concat(p.GetDeployVariables(p.Stages[0].Name));
            ctlVariables = new VariablePrompts(vars, new VariableTemplateContext(this.ApplicationId.Id, release?.ReleaseId));
            this.MainContent.Add(ctlVariables);
        }
        else if (buildScript?.Exists == true && buildScript.Item.ItemType == RaftItemType.Script)
        {
            var info = Scripting.GetScriptInfo(buildScript.Item);
            if (info is not null && info.Parameters.Count > 0)
            {
                ctlVariables = new VariablePrompts(TemplateVariable.FromScriptParameterInfos(info.Parameters), new VariableTemplateContext(this.ApplicationId.Id));
                this.MainContent.Add(ctlVariables);
            }
        }

        this.MainContent.Add(
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(SelectCIImportTypePage.BuildUrl(this, true), "More Options...") { Solid = false, Color = ButtonColor.Purple }),
                new PostBackButtonLink(
                    "Import " + connection.Service.ServiceName + " Build",
                    async () =>
                    {
                        // Each click opens its own context. The build, CI info, Docker info,
                        // promotion and deployment all share its transaction.
                        using var context = new DB.Context();
                        try
                        {
                            context.BeginTransaction();
                            BuildModel build;

                            // A resolved release adds its release number to the pipeline build;
                            // without a pipeline the build is created ad hoc.
                            if (pipeline.Exists)
                            {
                                build = await BuildModel.CreateBuildAsync(this.ApplicationId, release?.Release.Release_Number, null, pipeline.ToAppRelativeId(this.ApplicationId), ctlVariables?.GetVariableValues(), context);
                            }
                            else
                            {
                                build = await BuildModel.CreateAdHocBuildAsync(this.ApplicationId, null, ctlVariables?.GetVariableValues(), context);
                            }

                            // A CI build id from the query string takes precedence over the
                            // dropdown, which exists only when that id is null.
                            var ciBuildNumber = this.CIBuildId ?? ddlBuilds?.SelectedValue;

                            context.Builds_SetCIInfo(build.BuildId, connection.ConnectionName, ciBuildNumber);
                            // Docker info is recorded only when there is a non-blank repository
                            // selection, which is not the case when the application has no Docker
                            // connections.
                            if (!string.IsNullOrWhiteSpace(ddlDockerRepositories?.SelectedValue))
                                context.Builds_SetDockerInfo(build.BuildId, ddlDockerRepositories.SelectedValue);

                            if (pipeline.Valid)
                            {
                                var stage = pipeline.Pipeline.Stages[0].Name;
                                // The build is promoted and deployed to the first stage only if
                                // both checks pass. Otherwise the modal closes to the build
                                // overview, and the build is still created.
                                if (await build.CanPromoteAsync(stage) && build.CanPerformDeploy(stage))
                                {
                                    var promotionId = await build.PromoteBuildAsync(stage, null, false);
                                    var newExecutionId = await build.DeployBuildAsync(promotionId);
                                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(newExecutionId));
                                }
                                else
                                {
                                    this.CloseModalWindow(BuildOverviewPage.BuildUrl(build.Build));
                                }
                            }
                            else
                            {
                                // Runs the selected script, named in the application's scope, on
                                // the server chosen in ddlServer.
                                var newExecutionId = await build.DeployAdHocBuildAsync(buildScript.GetScopedName(this.ApplicationId), int.Parse(ddlServer.SelectedValue), null);
                                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(newExecutionId));
                            }
                            // The commit happens after CloseModalWindow is called, so any
                            // exception before this point undoes the whole import.
                            context.CommitTransaction();
                        }
                        catch (Exception ex)
                        {
                            // On failure, everything written in the transaction is discarded, the
                            // message is shown in the hidden error box, and the full exception is
                            // logged.
                            context.RollbackTransaction();
                            AhControls.Add(ctlError.Controls,
                                new P("Could not create build: " + ex.Message),
                                new P("See the error log for details.")
                            );

                            ctlError.Visible = true;
                            Logger.Log(MessageLevel.Error, "Could not create build: " + ex.Message, "HTTP", ex.ToString(), ex);
                        }
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Wraps the label and any mix of text and controls in one form field, as the pipeline row does
    /// with its stage suffix.
    /// </summary>
    private void AddField(LiteralHtml label, params object[] content)
    {
        this.MainContent.Add(new SlimFormField(label, content));
    }

    /// <summary>
    /// With no SecureResourceId, the application's connections are scanned. None gives the error
    /// box, exactly one is used, and finding a second redirects to the project selection page. An
    /// explicit id is loaded directly.
    /// </summary>
    private bool TryGetConnection(out CIServerConnection connection)
    {
        connection = null;

        if (this.SecureResourceId == null)
        {
            foreach (var conn in CIServerConnection.GetConnections(this.ApplicationId))
            {
                if (connection != null)
                {
                    this.Context.Response.Redirect(SelectCIProjectPage.BuildUrl(this.ApplicationId));
                    return false;
                }

                connection = conn;
            }

            this.SecureResourceId = connection?.ResourceInfo.SecureResource_Id;
        }
        else
        {
            connection = CIServerConnection.FromSecureResourceId(this.SecureResourceId.Value);
        }

        if (connection == null)
        {
            this.MainContent.Add(
                InfoBox.Error("A CI project repository was not found in this application. To add a repository, navigate to Settings > Connections.")
            );
            return false;
        }

        // A connection whose project last failed to sync blocks the import with an error box.
        if (connection.Project.LastSyncError != null)
        {
            this.MainContent.Add(
                InfoBox.Error(new P("There was an error syncing " + connection.ConnectionName + ", and a build cannot be imported."))
            );

            return false;
        }

        return true;
    }
    /// <summary>
    /// Resolves at most one source: a release id, a pipeline id, a build script id, or else the
    /// application's single import type. Pipeline starts as the result for a null id, which later
    /// code tests through Valid rather than against null.
    /// </summary>
    private bool TryGetRelease(out ReleaseModel release, out PipelineLoadResults pipeline, out RaftItemLoadResults buildScript)
    {
        release = null;
        pipeline = PipelineCache.GetPipeline(null);
        buildScript = null;

        if (this.ReleaseId != null)
        {
            release = new ReleaseModel(this.ReleaseId.Value);
            pipeline = release.PipelineLoadResults;

            // An explicit release or pipeline id that does not load a pipeline is rejected as an
            // out-of-range argument, not redirected.
            if (pipeline.Pipeline == null)
                throw new ArgumentOutOfRangeException(nameof(this.ReleaseId));
        }
        else if (this.PipelineId != null)
        {
            pipeline = PipelineCache.GetPipeline(this.PipelineId);
            if (pipeline.Pipeline == null)
                throw new ArgumentOutOfRangeException(nameof(this.PipelineId));
        }
        else if (this.BuildScriptId != null)
        {
            buildScript = BuildMaster.Rafts.RaftItems.GetItem(this.BuildScriptId);
            if (!buildScript.Exists)
                throw new ArgumentOutOfRangeException(nameof(this.BuildScriptId));
        }
        else
        {
            // Unless exactly one import type is available, the user is sent to the selection page
            // to choose.
            var types = GetImportTypes(this.ApplicationId, false).ToList();
            if (types.Count != 1)
            {
                this.Context.Response.Redirect(SelectCIImportTypePage.BuildUrl(this));
                return false;
            }

            // The single type is matched by its runtime type. A release or pipeline without a
            // loadable pipeline also redirects to the selection page, and a script item is used as
            // it is.
            switch (types[0])
            {
                case Releases_Slim r:
                    release = new ReleaseModel(r);
                    pipeline = release.PipelineLoadResults;

                    if (pipeline.Pipeline == null)
                    {
                        this.Context.Response.Redirect(SelectCIImportTypePage.BuildUrl(this));
                        return false;
                    }
                    break;

                case PipelineLoadResults p:
                    pipeline = p;

                    if (pipeline.Pipeline == null)
                    {
                        this.Context.Response.Redirect(SelectCIImportTypePage.BuildUrl(this));
                        return false;
                    }
                    break;

                case RaftItemLoadResults buildItem:
                    buildScript = buildItem;
                    break;
            }
        }

        // Validation errors stop rendering with a list of the errors. Warnings are listed, but the
        // form is still built.
        if (pipeline.Valid)
        {
            var validationResult = pipeline.Pipeline.ValidatePipeline(pipeline.PipelineId);
            if (!validationResult.Valid)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        "The specified pipeline is not valid: ",
                        new Ul(validationResult.Errors.Select(e => new Li(e)))
                    )
                );
                return false;
            }
            if (!validationResult.ValidNoWarnings)
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        "The specified pipeline may not be valid: ",
                        new Ul(validationResult.Warnings.Select(e => new Li(e)))
                    )
                );
            }
        }

        return true;
    }
}
