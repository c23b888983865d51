/*
 * Renders a modal form that creates a build from a Git repository connection and can start it
 * right away. CreateChildControlsAsync first resolves the Git connection, then a release, pipeline
 * or build script, taken from query-string arguments or from what the project offers. If either
 * cannot be resolved, it stops early after showing a message or redirecting. It then syncs the
 * repository and adds branch, Docker repository, server and variable fields, keeping the created
 * controls in locals that the local helper functions fill in and the Create Build callback later
 * reads. On postback that callback creates the build in one database transaction and records its
 * Git and Docker details. It then promotes and deploys the build, runs its script, or opens its
 * overview.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Diagnostics;
using Privobex.Extensibility.Git;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git
{
    /// <summary>
    /// The page opens as a modal and is only reachable by users allowed the build-creation secured
    /// task.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/projects/builds/create")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_CreateBuild)]
    internal sealed class CreateGitBuildPage : CreateBuildPageBase
    {
        /// <summary>
        /// Picks the Git connection. When absent, the project's single connection is used. After
        /// resolution it is overwritten with the chosen connection's id, so links built later keep
        /// pointing at the same repository.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? SecureResourceId { get; set; }

        /// <summary>
        /// Only consulted when neither ReleaseId nor PipelineId is given; a value naming no
        /// existing item throws.
        /// </summary>
        [RaftItemIdQueryStringArgument(IsOptional = true)]
        public RaftItemId BuildScriptId { get; set; }

        [RaftItemIdQueryStringArgument(IsOptional = true)]
        public RaftItemId PipelineId { get; set; }

        /// <summary>
        /// Takes precedence over PipelineId and BuildScriptId; the release's pipeline then drives
        /// the build.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ReleaseId { get; set; }

        /// <summary>
        /// When given, the branch is shown as fixed text instead of a dropdown and must match an
        /// existing branch, ignoring case.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Branch { get; set; }

        /// <summary>
        /// Pins the build to this commit hash; when absent, the head commit of the chosen branch is
        /// looked up at submit time.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Commit { get; set; }

        /// <summary>
        /// Builds this page's URL with each argument under the query-string name of the matching
        /// property. The [change] link calls it with branch and commit left null, which returns to
        /// the branch dropdown while keeping the other choices.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, string branch = null, string commit = null, int? secureResourceId = null, RaftItemId pipelineId = null, RaftItemId buildScriptId = null, int? releaseId = null)
        {
            return BuildUrl<CreateGitBuildPage>(
                Arg("ApplicationId", applicationId),
                Arg("Branch", branch),
                Arg("Commit", commit),
                Arg("SecureResourceId", secureResourceId),
                Arg("PipelineId", pipelineId),
                Arg("BuildScriptId", buildScriptId),
                Arg("ReleaseId", releaseId)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            // Set before any early return so that error messages still appear under a title.
            this.Title = "Create New Build";

            if (!TryGetGitConnection(out var connection) || connection == null)
                return;

            if (!TryGetReleaseOrPipelineOrScript(out var release, out var pipeline, out var buildScript))
                return;

            this.Title = "Create New Build from " + connection.ConnectionName;
            this.SecureResourceId = connection.ResourceInfo.SecureResource_Id;
            // One hidden warning box at the top collects both sync errors and build-creation
            // errors; each path fills it and makes it visible.
            var ctlError = new InfoBox(InfoBoxType.Warning) { Visible = false };
            this.MainContent.Add(ctlError);

            try
            {
                // A sync failure does not stop the page: the message is shown and the form is
                // still built from the branch data already available.
                await connection.BeginSyncAsync(true, this.Context.CancellationToken);
            }
            catch (Exception ex)
            {
                AhControls.Add(
                    ctlError.Controls,
                    new P("An error occurred connecting to the remote repository: " + ex.Message),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                ctlError.Visible = true;
            }

            // Assigned inside AddBranchSelectionAsync only when no Branch argument was given;
            // otherwise it stays null and the fixed Branch argument is used at submit time.
            Select ddlBranches = null;

            await AddBranchSelectionAsync();

            // Stays null when the project has no Docker repository connections, in which case no
            // Docker info is recorded.
            Select ddlDockerRepositories = null;

            AddDockerRepositoryIdSelection();

            if (release != null)
            {
                this.MainContent.Add(new SlimFormField("Release:", new ReleaseHyperlink(release.Release)
                {
                    ShowPipeLine = false,
                    Target = "_top"
                }));
            }
            if (pipeline.Valid)
            {
                // Names the pipeline's first stage because that is the stage the build is promoted
                // and deployed to on submit.
                this.MainContent.Add(new SlimFormField("Pipeline:", new PipelineHyperlink(pipeline, this.ApplicationId) { Target = "_top" }, " (", pipeline.Pipeline.Stages[0].Name, " stage)"));
            }

            Select ddlServer = null;
            // The server dropdown exists only for build scripts; its option values are server ids,
            // which the submit handler parses back into an integer.
            if (buildScript?.Exists ?? false)
            {
                ddlServer = new Select(
                    from s in Servers_GetServers()
                    select new Option(s.Server_Name, s.Server_Id.ToString())
                );
                this.MainContent.Add(new SlimFormField("Build script:", new OtterScriptHyperlink(buildScript, this.ApplicationId)));
                this.MainContent.Add(new SlimFormField("Run on server:", ddlServer));
            }

            VariablePrompts ctlVariables = null;

            if (pipeline.Valid)
            {
                var pipelineInfo = pipeline.Pipeline;
                // Prompts cover the pipeline's build variables followed by the deploy variables of
                // its first stage, resolved in the context of the project and, when present, the
                // release.
                ctlVariables = new VariablePrompts(pipelineInfo.GetBuildVariables().Concat(pipelineInfo.GetDeployVariables(pipelineInfo.Stages[0].Name)), new Privobex.Extensibility.VariableTemplates.VariableTemplateContext(this.ApplicationId.Id, release?.ReleaseId));
                this.MainContent.Add(ctlVariables);
            }
            else if ((buildScript?.Exists ?? false) && (buildScript.Item.ItemType == Privobex.Extensibility.RaftRepositories.RaftItemType.Script))
            {
                var scriptInfo = Scripting.GetScriptInfo(buildScript.Item);
                if (scriptInfo != null && scriptInfo.Parameters.Count > 0)
                {
                    ctlVariables = new VariablePrompts(BuildMaster.Applications.TemplateVariable.FromScriptParameterInfos(scriptInfo.Parameters), new Privobex.Extensibility.VariableTemplates.VariableTemplateContext(this.ApplicationId.Id));
                    this.MainContent.Add(ctlVariables);
                }
            }

            this.MainContent.Add(
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(SelectGitBuildTypePage.BuildUrl(this, true), "More Options...")
                        {
                            Solid = false,
                            Color = ButtonColor.Black
                        }
                    ),
                    new PostBackButtonLink("Create Build", async () =>
                    {
                        // The transaction covers build creation and the Git and Docker records;
                        // any exception in the block rolls all of them back.
                        using var context = new Context();
                        try
                        {
                            context.BeginTransaction();

                            BuildModel build;
                            // With a pipeline, the build is tied to it and to the release number
                            // if any; otherwise an ad hoc build without a pipeline is created.
                            if (pipeline.Exists)
                            {
                                build = await BuildModel.CreateBuildAsync(this.ApplicationId, release?.Release.Release_Number, null, pipeline.ToAppRelativeId(this.ApplicationId), ctlVariables?.GetVariableValues(), context);
                            }
                            else
                            {
                                build = await BuildModel.CreateAdHocBuildAsync(this.ApplicationId, null, ctlVariables?.GetVariableValues(), context);
                            }

                            // A Branch argument wins over the dropdown, since the dropdown only
                            // exists when that argument is missing.
                            var branch = this.Branch ?? ddlBranches?.SelectedValue;
                            var commit = this.Commit;
                            // The branch's current head commit is fetched only when no commit was
                            // pinned, so the build records an exact commit at creation time.
                            if (string.IsNullOrEmpty(commit) && !string.IsNullOrEmpty(branch))
                            {
                                var fullBranch = await connection.GetBranchesAsync().FirstAsync(b => b.Name == branch);
                                branch = fullBranch.Name;
                                commit = fullBranch.Commit.Hash;
                            }

                            // The hash text is stored as bytes; for example "a1b2" becomes 0xA1,
                            // 0xB2. Text that is not valid hexadecimal makes Convert.FromHexString
                            // throw, which lands in the catch and rolls back.
                            context.Builds_SetGitInfo(build.BuildId, connection.ConnectionName, branch, commit == null ? null : Convert.FromHexString(commit));
                            if (!string.IsNullOrWhiteSpace(ddlDockerRepositories?.SelectedValue))
                                context.Builds_SetDockerInfo(build.BuildId, ddlDockerRepositories.SelectedValue);

                            // Three outcomes follow. A pipeline build is promoted and deployed to
                            // its first stage when allowed. A script build is run on the chosen
                            // server. Otherwise the user is sent to the build overview.
                            if (pipeline.Valid)
                            {
                                var stageName = pipeline.Pipeline.Stages[0].Name;
                                // Both checks must pass; if either fails, the build is still
                                // committed and the modal closes on its overview page instead of
                                // deploying.
                                if ((await build.CanPromoteAsync(stageName)) && build.CanPerformDeploy(stageName))
                                {
                                    var buildNumber = await build.PromoteBuildAsync(stageName);
                                    int executionId = await build.DeployBuildAsync(buildNumber);
                                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                                }
                                else
                                {
                                    this.CloseModalWindow(BuildOverviewPage.BuildUrl(build.Build));
                                }
                            }
                            else if (ddlServer == null)
                            {
                                this.CloseModalWindow(BuildOverviewPage.BuildUrl(build.Build));
                            }
                            else
                            {
                                // ddlServer exists here, which is only the case when a build
                                // script was loaded; int.Parse expects a server id from the
                                // option values.
                                int executionId = await build.DeployAdHocBuildAsync(buildScript?.GetScopedName(this.ApplicationId), int.Parse(ddlServer.SelectedValue));
                                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                            }

                            // The commit comes after the modal close target is set; an exception
                            // here still reaches the catch below.
                            context.CommitTransaction();
                        }
                        catch (Exception ex)
                        {
                            // Rolls back before reporting, so none of the records written in this
                            // transaction are kept.
                            context.RollbackTransaction();
                            AhControls.Add(ctlError.Controls, new P("Could not create build: " + ex.Message), new P("See the error log for details."));
                            ctlError.Visible = true;
                            // The user sees only the message, while the log receives the full
                            // exception text.
                            Logger.Log(MessageLevel.Error, "Could not create build: " + ex.Message, "HTTP", ex.ToString(), ex);
                        }
                    }),
                    new CloseModalButtonLink()
                )
            );

            // Resolves which connection to use. Without a SecureResourceId, the project's
            // connections are enumerated: none gives the error below, exactly one is taken and its
            // id recorded, and a second one triggers a redirect to the repository selection page.
            // The connection must also have a known and OK sync status. Each failure adds its own
            // message and returns false.
            bool TryGetGitConnection(out GitConnection connection)
            {
                connection = null;
                if (this.SecureResourceId == null)
                {
                    foreach (var c in GitConnection.GetConnections(this.ApplicationId))
                    {
                        // Reaching here means a second connection exists, so the choice is left to
                        // the user.
                        if (connection != null)
                        {
                            this.Context.Response.Redirect(SelectGitBuildRepositoryPage.BuildUrl(this.ApplicationId));
                            return false;
                        }
                        connection = c;
                    }
                    this.SecureResourceId = connection?.ResourceInfo.SecureResource_Id;
                }
                else
                {
                    connection = GitConnection.FromSecureResourceId(this.SecureResourceId.Value);
                }

                if (connection == null)
                {
                    AhControls.Add(
                        this.MainContent,
                        InfoBox.Error("A Git repository was not found in this project. To add a repository, navigate to Settings > Connections."),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return false;
                }

                // Unknown means the repository has never been synced. This gets a warning with a
                // link to its details rather than a generic error.
                if (connection.AhCache.ConnectionStatus == GitConnectionStatus.Unknown)
                {
                    AhControls.Add(
                        this.MainContent,
                        InfoBox.Warning(
                            new Element("code", connection.ConnectionName),
                            " has not yet been synced from " + (connection.Service?.ServiceName ?? "Git") + ".",
                            new ActionButtonContainer(new ButtonLink(GitRepositoryDetailsPage.BuildUrl(connection.ResourceInfo.SecureResource_Id), "More Details"))
                        ),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return false;
                }

                if (connection.AhCache.ConnectionStatus != GitConnectionStatus.OK)
                {
                    AhControls.Add(
                        this.MainContent,
                        InfoBox.Error(new P("Cannot create a build from " + connection.ConnectionName + "; ensure your Git repository is configured at Settings > Connections.")),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return false;
                }

                return true;
            }

            // Decides what the build is based on, checking ReleaseId, then PipelineId, then
            // BuildScriptId, then the project's build types. Explicit arguments that point at
            // nothing throw, while an inferred choice that does not work redirects to the build
            // type page. Returns false only after redirecting or showing a message.
            bool TryGetReleaseOrPipelineOrScript(out ReleaseModel release, out PipelineLoadResults pipeline, out RaftItemLoadResults buildScript)
            {
                release = null;
                // Default result used when no pipeline applies; later code checks its Valid and
                // Exists flags rather than null.
                pipeline = PipelineCache.GetPipeline(null);
                buildScript = null;

                if (this.ReleaseId.HasValue)
                {
                    release = new ReleaseModel(this.ReleaseId.Value, null);
                    pipeline = release.PipelineLoadResults;
                    if (pipeline.Pipeline == null)
                        throw new ArgumentOutOfRangeException(nameof(ReleaseId));
                }
                else if (this.PipelineId != null)
                {
                    pipeline = PipelineCache.GetPipeline(this.PipelineId);
                    if (pipeline.Pipeline == null)
                        throw new ArgumentOutOfRangeException(nameof(PipelineId));
                }
                else if (this.BuildScriptId != null)
                {
                    buildScript = BuildMaster.Rafts.RaftItems.GetItem(this.BuildScriptId, null);
                    if (!buildScript.Exists)
                        throw new ArgumentOutOfRangeException(nameof(BuildScriptId));
                }
                else
                {
                    var buildTypes = GetBuildTypes(this.ApplicationId, false).ToList();
                    // With zero or several build types the user must pick one, so the page
                    // redirects; only a single type can be applied automatically.
                    if (buildTypes.Count != 1)
                    {
                        this.Context.Response.Redirect(SelectGitBuildTypePage.BuildUrl(this, null));
                        return false;
                    }

                    // The single build type may be a release row, a pipeline load result or a
                    // script load result; each fills the matching out parameter.
                    switch (buildTypes[0])
                    {
                        case Releases_Slim releaseRow:
                            release = new ReleaseModel(releaseRow, null);
                            pipeline = release.PipelineLoadResults;
                            if (pipeline.Pipeline == null)
                            {
                                this.Context.Response.Redirect(SelectGitBuildTypePage.BuildUrl(this, null));
                                return false;
                            }
                            break;

                        case PipelineLoadResults pipelineResult:
                            pipeline = pipelineResult;
                            if (pipeline.Pipeline == null)
                            {
                                this.Context.Response.Redirect(SelectGitBuildTypePage.BuildUrl(this, null));
                                return false;
                            }
                            break;

                        case RaftItemLoadResults scriptResult:
                            buildScript = scriptResult;
                            break;
                    }
                }

                // Validation errors block the form. Warnings are shown, but the method still
                // returns true, so the form is built below them.
                if (pipeline.Valid)
                {
                    var validation = pipeline.Pipeline.ValidatePipeline(pipeline.PipelineId, null);
                    if (!validation.Valid)
                    {
                        AhControls.Add(
                            this.MainContent,
                            InfoBox.Error("The specified pipeline is not valid: ", new Ul(validation.Errors.Select(e => new Li(e)))),
                            new ActionButtonContainer(new CloseModalButtonLink())
                        );
                        return false;
                    }

                    if (!validation.ValidNoWarnings)
                    {
                        AhControls.Add(
                            this.MainContent,
                            InfoBox.Warning("The specified pipeline may not be valid: ", new Ul(validation.Warnings.Select(e => new Li(e)))),
                            new ActionButtonContainer(new CloseModalButtonLink())
                        );
                    }
                }

                return true;
            }

            // Without a Branch argument, every branch goes into a dropdown whose text shows the
            // name, the first 7 hash characters and a short message, and whose value is the bare
            // name. With a Branch argument, the branch and any Commit argument are checked against
            // the repository and shown as fixed links. If either is not found,
            // HttpArgumentException is thrown.
            async Task AddBranchSelectionAsync()
            {
                var branches = await connection.GetBranchesAsync().ToListAsync();
                if (this.Branch == null)
                {
                    // For example, a branch "main" whose head is "0123456789ab" with message "Fix
                    // tests\nmore" gets the text "main (0123456: Fix tests)".
                    ddlBranches = new Select(branches.Select(b => new Option(b.Name + $" ({b.Commit.Hash.Substring(0, 7)}: {ShortCommitMessage(b.Commit.Message.AsSpan())})", b.Name)))
                    {
                        // Preselects the release's recorded branch when building for a release,
                        // falling back to the connection's default branch.
                        SelectedValue = release?.Release.GitBranch_Name ?? connection.AhCache.DefaultBranch
                    };
                    this.MainContent.Add(new SlimFormField("Branch:", ddlBranches));
                    return;
                }

                // A local repository is opened only in this path, to look up the pinned commit; it
                // is disposed when the method returns.
                using var repo = await connection.GetLocalRepositoryAsync();

                var selectedBranch = branches.FirstOrDefault(b => b.Name.Equals(this.Branch, StringComparison.OrdinalIgnoreCase))
                    ?? throw new HttpArgumentException("Branch", this.Branch + " branch not found");

                var selectedCommit = this.Commit != null
                    ? repo.GetCommits(new GitBrowseTarget(GitBrowseTargetType.Commit, this.Commit), null, null, null).FirstOrDefault() ?? throw new HttpArgumentException("Commit", this.Commit + " commit not found")
                    : selectedBranch.Commit;

                this.MainContent.Add(new SlimFormField("Branch:",
                    new GitBranchHyperlink(this.ApplicationId, connection.ConnectionName, this.Branch) { Target = "_blank" },
                    " ",
                    new A(BuildUrl(this.ApplicationId, null, null, this.SecureResourceId, this.PipelineId, this.BuildScriptId, this.ReleaseId), "[change]")
                ));
                this.MainContent.Add(new SlimFormField("Commit:", new GitCommitSummary(this.ApplicationId, connection.ConnectionName, selectedCommit, this.Branch) { Target = "_blank" }));
            }

            // With no Docker connections nothing is added. With one, the dropdown is hidden but
            // preselected, so its value still posts while the repository name shows as text. With
            // several, it is visible with the first entry preselected.
            void AddDockerRepositoryIdSelection()
            {
                var repositories = DockerRepositoryConnection.GetConnections(this.ApplicationId).ToList();
                if (repositories.Count > 0)
                {
                    // The option text prefers the repository name, but the value is the connection
                    // name, which is what gets recorded on the build.
                    ddlDockerRepositories = new Select(repositories.Select(r => new Option(r.Repository ?? r.ConnectionName, r.ConnectionName)));
                    ddlDockerRepositories.SelectedValue = ddlDockerRepositories.Items[0].Value;
                    if (repositories.Count > 1)
                    {
                        this.MainContent.Add(new SlimFormField("Docker Repository:", ddlDockerRepositories));
                        return;
                    }

                    ddlDockerRepositories.Visible = false;
                    this.MainContent.Add(new SlimFormField("Docker Repository:", ddlDockerRepositories, repositories[0].Repository ?? repositories[0].ConnectionName));
                }
            }
        }

        /// <summary>
        /// Cuts the message to at most 50 characters, then to its first line, then trims
        /// whitespace. For example, "Add feature\r\nDetails" becomes "Add feature\r" after the line
        /// cut and "Add feature" after trimming.
        /// </summary>
        private static ReadOnlySpan<char> ShortCommitMessage(ReadOnlySpan<char> fullMessage)
        {
            var m = fullMessage;
            if (m.Length > 50)
                m = m[..50];

            var lineBreak = m.IndexOf('\n');
            if (lineBreak >= 0)
                m = m[..lineBreak];

            return m.Trim();
        }
    }
}
