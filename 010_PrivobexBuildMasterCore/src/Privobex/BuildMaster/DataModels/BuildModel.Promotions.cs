/*
 * Adds the promotion workflow to the build model: cached notes, approvals and stage executions,
 * static factories that create or reject builds, and the gate that decides whether a build may
 * move to a stage. CanPromoteAsync applies its checks in a fixed order and stops at the first
 * failure. The approval part comes from GetApprovalStatusAsync, which combines
 * GetManualApprovalStatus, GetAutomatedChecksAsync and the gate's automatic approval requirements
 * into one ApprovalStatus. PromoteBuildAsync uses that gate unless forced and then refreshes the
 * cached promotions in place. DeployBuildAsync drops the cached stage executions. IsOpen decides
 * whether a deployment window covers a local time, including windows that cross midnight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;

namespace Privobex.BuildMaster.DataModels
{
    partial class BuildModel
    {
        /// <summary>
        /// These caches are plain fields filled with ??= rather than Lazy. Setting one back to
        /// null, as DeployBuildAsync does for stageExecutions, makes the next read query again.
        /// </summary>
        private List<BuildNotes_Extended> notes;
        private List<BuildPromotionApprovals> approvals;
        private List<PipelineStageDeploymentExecutions_Extended> stageExecutions;

        public List<BuildNotes_Extended> BuildNotes => this.notes ??= this.db.Builds_GetBuildNotes(this.BuildId);
        /// <summary>The manual approvals the build received, to every stage, in the order they came.</summary>
        public List<BuildPromotionApprovals> BuildApprovalsReceived => this.approvals ??= this.db.Promotions_GetApprovals(this.BuildId);
        /// <summary>The build's deployments to its stages, latest first.</summary>
        public List<PipelineStageDeploymentExecutions_Extended> StageExecutions => this.stageExecutions ??= this.db.Builds_GetStageExecutions(this.BuildId);

        /// <summary>A model with everything its pages show read at once, now.</summary>
        public static BuildModel PreloadWithUncommittedData(int buildId)
        {
            var model = new BuildModel(buildId);
            // For a missing build none of the other queries run, and the model comes back with a
            // null Build.
            if (model.Build != null)
            {
                _ = model.BuildPromotions;
                _ = model.BuildVariables;
                _ = model.TargetExecutions;
                _ = model.ScheduledBuildPromotions;
                _ = model.StageExecutions;
                _ = model.BuildApprovalsReceived;
                _ = model.BuildNotes;
                _ = model.Pipeline;
            }
            return model;
        }

        /// <summary>A new build of the application in the release's pipeline (or the one named), with the variables given.</summary>
        public static async Task<BuildModel> CreateBuildAsync(int? applicationId, string releaseNumber, string buildNumber, string pipelineName, IDictionary<string, string> buildVariables, DB.Context context)
        {
            context ??= DB.Context.Default;
            // The release's pipeline is looked up only when no pipeline name was given and there
            // is a release number. It is taken from the first Releases_Extended row of that
            // release.
            if (string.IsNullOrEmpty(pipelineName) && releaseNumber != null)
                pipelineName = context.Releases_GetRelease(applicationId, releaseNumber)?.Releases_Extended.FirstOrDefault()?.Pipeline_Name;
            // Fails when neither the caller nor the release supplied a pipeline, for example a
            // null release number with no pipeline name.
            if (string.IsNullOrEmpty(pipelineName))
                throw new InvalidOperationException("A build needs a pipeline.");
            return await CreateAsync(applicationId, releaseNumber, buildNumber, pipelineName, buildVariables, context).ConfigureAwait(false);
        }
        /// <summary>A new build of the application outside any release and pipeline, which runs scripts on its own.</summary>
        public static Task<BuildModel> CreateAdHocBuildAsync(int? applicationId, string buildNumber, IDictionary<string, string> buildVariables, DB.Context context)
            => CreateAsync(applicationId, null, buildNumber, null, buildVariables, context ?? DB.Context.Default);

        private static async Task<BuildModel> CreateAsync(int? applicationId, string releaseNumber, string buildNumber, string pipelineName, IDictionary<string, string> buildVariables, DB.Context context)
        {
            // A null applicationId throws before any database call. The current user's name is
            // recorded as the creator.
            var buildId = await context.Builds_CreateBuildAsync(applicationId ?? throw new ArgumentNullException(nameof(applicationId)), releaseNumber, buildNumber, pipelineName, UserContext.Current.UserInfo.Name).ConfigureAwait(false);
            // Variables are written one call each, after the build exists, because they need its
            // id. Each value is stored as UTF-8 bytes, and a null value is stored as empty bytes.
            foreach (var v in buildVariables ?? new Dictionary<string, string>())
                await context.Variables_CreateOrUpdateBuildVariableAsync(buildId, v.Key, "S", Encoding.UTF8.GetBytes(v.Value ?? string.Empty), false, false).ConfigureAwait(false);
            return new BuildModel(buildId, context);
        }

        /// <summary>Rejects an active build and runs its pipeline's rejection listeners; a rejected build can't be promoted any more.</summary>
        public static async Task RejectAsync(Builds_Extended build, string comments, DB.Context db = null)
        {
            // The rejection is stored before the pipeline's rejection handling runs. The db
            // argument is passed on as given, which may be null.
            await (db ?? DB.Context.Default).Builds_RejectBuildAsync(build.Build_Id, UserContext.Current.UserInfo.Name, comments).ConfigureAwait(false);
            await HandleBuildCompletionAsync(build, db, Pipelines.Events.PipelineEvent.PipelineRejected).ConfigureAwait(false);
        }

        /// <summary>
        /// Whether the build may be promoted to the stage now: it is active, the stage is in its pipeline, the build was deployed
        /// to the stage before it (when the pipeline enforces the sequence), and the stage's gate is met (approvals, checks, deployment windows).
        /// </summary>
        public async Task<AnnotatedBool> CanPromoteAsync(string stageName)
        {
            if (this.Build == null)
                return new AnnotatedBool(false, "The build does not exist.");
            // The failure message uses the status name in lower case.
            if (this.Build.BuildStatus_Name != BuildStatus.Active)
                return new AnnotatedBool(false, $"The build is {this.Build.BuildStatus_Name?.ToLowerInvariant()}.");
            var pipeline = this.Pipeline;
            if (pipeline == null)
                return new AnnotatedBool(false, $"Pipeline {this.Build.Pipeline_Name} could not be loaded.");
            // Stage names are matched without regard to case. This index also selects the previous
            // stage below.
            var index = pipeline.Stages.FindIndex(s => string.Equals(s.Name, stageName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return new AnnotatedBool(false, $"Stage {stageName} is not in pipeline {pipeline.Name}.");

            // The first stage has no predecessor, so the sequence rule never blocks it.
            if (pipeline.EnforceStageSequence && index > 0)
            {
                var previous = pipeline.Stages[index - 1].Name;
                // BuildPromotions is oldest first, so LastOrDefault gives the latest promotion to
                // the previous stage. Example: Completed and then Failed blocks the promotion. A
                // stage never promoted gives null, and null never equals "Completed".
                var last = this.BuildPromotions.LastOrDefault(p => string.Equals(p.PipelineStage_Name, previous, StringComparison.OrdinalIgnoreCase));
                if (last?.PromotionStatus_Name != "Completed")
                    return new AnnotatedBool(false, $"The build must first be deployed to {previous}.");
            }

            var stage = pipeline.Stages[index];
            var windows = stage.Gate?.DeploymentWindows ?? [];
            // Deployment windows are checked before approvals, so the approval queries do not run
            // while the stage is closed.
            if (windows.Count > 0 && !windows.Any(w => IsOpen(w, DateTime.Now)))
                return new AnnotatedBool(false, $"Stage {stage.Name} is outside its deployment windows.");

            // Approvals, automated checks and automatic approvals are evaluated here only when the
            // gate reports HasApprovals. Otherwise the build passes once it is inside a window.
            if (stage.Gate?.HasApprovals == true)
            {
                var status = await this.GetApprovalStatusAsync(stage).ConfigureAwait(false);
                // Counts are capped per requirement. Example: one user approval and two group
                // approvals are needed, and the group gave three while the user gave none.
                // Received is 0 + 2 = 2, which is less than 3, so the promotion is blocked.
                if (status.ManualApprovalsReceivedCount < status.ManualApprovalsRequiredCount)
                    return new AnnotatedBool(false, $"{status.ManualApprovalsReceivedCount}/{status.ManualApprovalsRequiredCount} manual approvals received.");
                // Automated checks come first, then automatic approvals. Any state other than Met
                // blocks, including Error and Unsatisfied, and that check's description becomes
                // the reason.
                var unmet = status.AutomatedChecks.Concat(status.AutomaticApprovals).FirstOrDefault(c => c.State != PromotionRequirementState.Met);
                if (unmet != null)
                    return new AnnotatedBool(false, unmet.Description);
            }
            return true;
        }

        /// <summary>
        /// Promotes the build to the stage (and clears its schedule to it); returns the promotion's id. Unless forced, the
        /// build must be promotable (see <see cref="CanPromoteAsync"/>).
        /// </summary>
        public async Task<int> PromoteBuildAsync(string stageName, string comments = null, bool force = false)
        {
            // Forcing skips the whole gate, but the stage must still exist in the build's
            // pipeline.
            if (!force)
            {
                var can = await this.CanPromoteAsync(stageName).ConfigureAwait(false);
                if (!can)
                    throw new InvalidOperationException(can.FailureReason);
            }
            else if (this.Pipeline?.TryGetStage(stageName) == null)
            {
                throw new InvalidOperationException($"Stage {stageName} is not in the build's pipeline.");
            }
            var id = await this.db.Builds_PromoteBuildAsync(this.BuildId, stageName, UserContext.Current.UserInfo.Name, force, comments).ConfigureAwait(false);
            // The promotions list is emptied and refilled in the same instance, so lists returned
            // earlier by BuildPromotions show the new promotion. If the list was not loaded yet,
            // reading Value queries it first.
            this.promotions.Value.Clear();
            this.promotions.Value.AddRange(await this.db.Builds_GetPromotionsAsync(this.BuildId).ConfigureAwait(false));
            return id;
        }

        /// <summary>Creates the deployment of the promotion (pending, from the date given or now); returns its execution id.</summary>
        public Task<int> DeployBuildAsync(int promotionId, IDictionary<string, string> variableValues = null, DateTime? scheduledDate = null)
        {
            string xml = null;
            // Example: {Env: prod} becomes <Variables><Variable Name="Env" Value="prod"
            // /></Variables> on one line. Null or empty values send no XML at all.
            if (variableValues?.Count > 0)
                xml = new XElement("Variables", variableValues.Select(v => new XElement("Variable", new XAttribute("Name", v.Key), new XAttribute("Value", v.Value ?? string.Empty)))).ToString(SaveOptions.DisableFormatting);
            // The cached stage executions are dropped so the next read of StageExecutions includes
            // the new deployment.
            this.stageExecutions = null;
            return this.db.Builds_CreateStageExecutionAsync(promotionId, xml, scheduledDate, UserContext.Current.UserInfo.Name);
        }

        /// <summary>Runs the script against the build on the server, outside the pipeline; the variables given are set on the build first.</summary>
        public async Task<int> DeployAdHocBuildAsync(string scriptName, int serverId, IDictionary<string, string> variables = null)
        {
            // The build must exist before any variables are written for its id.
            if (this.Build == null)
                throw new InvalidOperationException("The build does not exist.");
            // Uses the same encoding as build creation: UTF-8 bytes, with null stored as empty. A
            // variable with an existing name is updated rather than added.
            foreach (var v in variables ?? new Dictionary<string, string>())
                await this.db.Variables_CreateOrUpdateBuildVariableAsync(this.BuildId, v.Key, "S", Encoding.UTF8.GetBytes(v.Value ?? string.Empty), false, false).ConfigureAwait(false);
            return await this.db.Builds_CreateBuildExecutionAsync(this.BuildId, scriptName, serverId, UserContext.Current.UserInfo.Name).ConfigureAwait(false);
        }

        /// <summary>The stage's manual approvals (its users', then its groups'), in the order of their requirement index.</summary>
        public List<ManualApprovalStatus> GetManualApprovalStatus(PipelineStage stage)
        {
            // A null stage or gate is treated as a gate with no approvals. The name filter then
            // compares against a null stage name.
            var gate = stage?.Gate ?? new PipelineStageGate();
            var received = this.BuildApprovalsReceived.Where(a => string.Equals(a.PipelineStage_Name, stage?.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            var list = new List<ManualApprovalStatus>();
            // Indexes come from list.Count, so user approvals get 0 to n-1 and group approvals
            // continue after them. Example: two users and one group get 0, 1 and 2. The received
            // approvals are matched to these numbers through Requirement_Index.
            foreach (var u in gate.UserApprovals)
                list.Add(new ManualApprovalStatus(list.Count, u.Description ?? $"Approval from {u.Name}", 1, u.Name, false, received));
            foreach (var g in gate.GroupApprovals)
                list.Add(new ManualApprovalStatus(list.Count, g.Description ?? $"{g.Count} approval(s) from {g.Name}", Math.Max(1, g.Count), g.Name, true, received));
            return list;
        }

        /// <summary>Where the build stands with the stage's gate.</summary>
        public async Task<ApprovalStatus> GetApprovalStatusAsync(PipelineStage stage)
        {
            var manual = this.GetManualApprovalStatus(stage);
            // Unlike GetManualApprovalStatus, this dereferences stage directly, so stage must not
            // be null.
            var gate = stage.Gate ?? new PipelineStageGate();

            var automatic = new List<RequirementStatus>();
            // Environments are read only when the gate has automatic approvals.
            if (gate.AutomaticApprovals?.Count > 0)
            {
                var environments = this.db.Environments_GetEnvironments();
                // Target environment names are matched to environment ids without regard to case.
                // Names without a matching environment are dropped, and repeated ids collapse in
                // the set.
                var ids = stage.Targets.Select(t => environments.FirstOrDefault(e => string.Equals(e.Environment_Name, t.EnvironmentName, StringComparison.OrdinalIgnoreCase))?.Environment_Id)
                    .Where(id => id != null).Select(id => id.Value).ToHashSet();
                var context = new PromotionContext(this.Build.Application_Id, this.Build.Release_Number, this.Build.Build_Number, stage.Name, ids, this.Build.Release_Id, this.BuildId);
                foreach (var r in gate.AutomaticApprovals)
                {
                    PromotionRequirementStatus s;
                    // An exception from one requirement becomes an Error status carrying its
                    // message. The remaining requirements are still evaluated, and CanPromoteAsync
                    // treats Error as not met.
                    try
                    {
                        s = await r.GetStatusAsync(context).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        s = new PromotionRequirementStatus(PromotionRequirementState.Error, new Documentation.RichDescription(ex.Message));
                    }
                    // Example: description "QA sign-off" with status text "pending" gives "QA
                    // sign-off: pending". A null status description leaves only the requirement's
                    // description.
                    automatic.Add(new RequirementStatus(s.State, $"{r.GetDescription()}{(s.Description == null ? "" : ": " + s.Description)}"));
                }
            }

            return new ApprovalStatus(manual, await this.GetAutomatedChecksAsync(gate.AutomatedChecks ?? new AutomatedChecks()).ConfigureAwait(false), automatic);
        }

        private async Task<List<RequirementStatus>> GetAutomatedChecksAsync(AutomatedChecks checks)
        {
            var list = new List<RequirementStatus>();
            if (checks.Tests != UnitTestRequirements.Ignore)
            {
                // The query is keyed by application, release and build number, so the results are
                // narrowed afterwards to this build's id.
                var results = await this.db.BuildTestResults_GetTestGroupResultsForApplicationAsync(this.Build.Application_Id, this.Build.Release_Number, this.Build.Build_Number).ConfigureAwait(false);
                results = results.Where(r => r.Build_Id == this.BuildId).ToList();
                int failed = results.Sum(r => r.Failed_Tests ?? 0), total = results.Sum(r => r.Total_Tests ?? 0), passed = results.Sum(r => r.Passed_Tests ?? 0);
                // In Pass mode at least one test must exist and every test must pass: 10/10 is
                // met, 0/0 is not. Any other mode needs only no failures, so a build with no test
                // results meets it. Null counts are treated as 0.
                var met = checks.Tests == UnitTestRequirements.Pass ? total > 0 && passed == total : failed == 0;
                list.Add(new RequirementStatus(met ? PromotionRequirementState.Met : PromotionRequirementState.NotMet,
                    checks.Tests == UnitTestRequirements.Pass ? $"All unit tests must pass ({passed}/{total} passed)" : $"No unit tests may fail ({failed} failed)"));
            }
            // When Closed is set, it decides the check and Statuses is ignored.
            if (checks.Issues?.Closed == true || checks.Issues?.Statuses?.Count > 0)
            {
                // A build outside a release has no issues, so the issue check is met.
                var issues = this.Build.Release_Id is int releaseId ? this.db.Issues_GetIssues(this.Build.Application_Id, releaseId) : [];
                // A null issue status is compared as an empty string. Example: with Statuses
                // {Resolved}, issues Resolved and Open give one open issue, so the check is not
                // met.
                var open = issues.Count(i => checks.Issues.Closed ? !i.Closed_Indicator
                    : !checks.Issues.Statuses.Contains(i.IssueTracker_IssueStatus_Text ?? string.Empty, StringComparer.OrdinalIgnoreCase));
                list.Add(new RequirementStatus(open == 0 ? PromotionRequirementState.Met : PromotionRequirementState.NotMet,
                    checks.Issues.Closed ? $"All issues must be closed ({open} open)" : $"All issues must be in status {string.Join(", ", checks.Issues.Statuses)} ({open} not)"));
            }
            if (!string.IsNullOrWhiteSpace(checks.Variables))
            {
                // Without a release, only the build's own variables are searched.
                var releaseVariables = this.ReleaseModel?.Variables ?? [];
                // Each line is $Name (it must have a value) or $Name=value (it must have that value).
                foreach (var line in checks.Variables.Split('\n').Select(n => n.Trim().TrimStart('$')).Where(n => n.Length > 0))
                {
                    var equals = line.IndexOf('=');
                    var name = equals < 0 ? line : line[..equals].Trim();
                    var required = equals < 0 ? null : line[(equals + 1)..].Trim();
                    // Build variables are searched before release variables, and empty values are
                    // skipped. An empty build value therefore falls through to the release's
                    // value.
                    var value = this.BuildVariables.Where(v => string.Equals(v.Variable_Name, name, StringComparison.OrdinalIgnoreCase)).Select(v => v.Variable_Value)
                        .Concat(releaseVariables.Where(v => string.Equals(v.Variable_Name, name, StringComparison.OrdinalIgnoreCase)).Select(v => v.Variable_Value))
                        .FirstOrDefault(v => v?.Length > 0);
                    // The stored bytes are decoded as UTF-8 and compared exactly, with case
                    // counting.
                    var has = value != null && (required == null || Encoding.UTF8.GetString(value) == required);
                    list.Add(new RequirementStatus(has ? PromotionRequirementState.Met : PromotionRequirementState.NotMet, required == null ? $"Variable ${name} must have a value" : $"Variable ${name} must be {required}"));
                }
            }
            // When enabled, these two checks are always Unsatisfied, so a gate that evaluates them
            // never passes CanPromoteAsync.
            if (checks.PackageOpenIssues)
                list.Add(new RequirementStatus(PromotionRequirementState.Unsatisfied, "Packages may not have open issues (not checked by this server)"));
            if (checks.PackageUnstable)
                list.Add(new RequirementStatus(PromotionRequirementState.Unsatisfied, "Packages must be stable (not checked by this server)"));
            return list;
        }

        /// <summary>Whether the window is open at the local time given (one that ends before it starts runs past midnight).</summary>
        internal static bool IsOpen(DeploymentWindow window, DateTime localNow)
        {
            // A start or end time that does not parse makes the window count as closed.
            if (!TimeOnly.TryParse(window.StartTime, out var start) || !TimeOnly.TryParse(window.EndTime, out var end))
                return false;
            var now = TimeOnly.FromDateTime(localNow);
            var day = localNow.DayOfWeek;
            // For a window that wraps past midnight, a time before its end belongs to the previous
            // day's window. Example: 22:00 to 06:00 on Monday, tested at Tuesday 02:00, checks
            // Monday and is open.
            if (end <= start && now < end)
                day = localNow.AddDays(-1).DayOfWeek;
            // No days listed means every day. Names are compared with DayOfWeek names such as
            // "Monday", without regard to case.
            if (window.Days?.Length > 0 && !window.Days.Contains(day.ToString(), StringComparer.OrdinalIgnoreCase))
                return false;
            // When start equals end, the wrapping branch is true at every time, so such a window
            // is open all day on its allowed days.
            return end > start ? now >= start && now < end : now >= start || now < end;
        }
    }

    /// <summary>A manual approval a stage requires: from one user, or a number of members of a group.</summary>
    public sealed class ManualApprovalStatus
    {
        internal ManualApprovalStatus(int index, string description, int required, string principalName, bool isGroup, IEnumerable<BuildPromotionApprovals> received)
        {
            this.RequirementIndex = index;
            this.RequirementDescription = description;
            this.RequiredCount = required;
            this.PrincipalName = principalName;
            this.IsGroup = isGroup;
            // Only approvals with this requirement's index count toward it.
            this.ApprovalsReceived = received.Where(a => a.Requirement_Index == index).ToList();
        }

        public int RequirementIndex { get; }
        public string RequirementDescription { get; }
        public int RequiredCount { get; }
        public string PrincipalName { get; }
        public bool IsGroup { get; }
        public List<BuildPromotionApprovals> ApprovalsReceived { get; }
        public bool IsMet => this.ApprovalsReceived.Count >= this.RequiredCount;

        /// <summary>The named user, or a member of the group, who hasn't approved yet, while approvals are still needed.</summary>
        public bool CanApprove(IUserDirectoryUser user)
        {
            // A user who already approved this requirement cannot approve it again. Names are
            // compared without regard to case.
            if (user == null || this.IsMet || this.ApprovalsReceived.Any(a => string.Equals(a.User_Name, user.Name, StringComparison.OrdinalIgnoreCase)))
                return false;
            // Group membership is decided by the user directory's user object.
            return this.IsGroup ? user.IsMemberOfGroup(this.PrincipalName) : string.Equals(user.Name, this.PrincipalName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The state of one check or automatic approval, described.</summary>
    public sealed class RequirementStatus(PromotionRequirementState state, string description)
    {
        public PromotionRequirementState State { get; } = state;
        public string Description { get; } = description;
    }

    /// <summary>An approval given, by whom and when.</summary>
    public sealed class ReceivedApproval(BuildPromotionApprovals row)
    {
        public int ApprovalId { get; } = row.Approval_Id;
        public string UserName { get; } = row.User_Name;
        public DateTime Date { get; } = row.Approved_Date;
        public string Comments { get; } = row.Comments_Text;
    }

    public sealed class UserApprovalStatus(UserApproval approval, ReceivedApproval received)
    {
        public UserApproval Approval { get; } = approval;
        /// <summary>Null while not given.</summary>
        public ReceivedApproval Received { get; } = received;
    }

    public sealed class GroupApprovalStatus(GroupApproval approval, List<ReceivedApproval> received)
    {
        public GroupApproval Approval { get; } = approval;
        public List<ReceivedApproval> Received { get; } = received;
    }

    /// <summary>Where a build stands with a stage's gate: its manual approvals, automated checks and automatic approvals.</summary>
    public sealed class ApprovalStatus
    {
        internal ApprovalStatus(List<ManualApprovalStatus> manual, List<RequirementStatus> automatedChecks, List<RequirementStatus> automaticApprovals)
        {
            this.ManualApprovals = manual;
            this.AutomatedChecks = automatedChecks;
            this.AutomaticApprovals = automaticApprovals;
            // A user requirement shows only its first received approval, while a group requirement
            // keeps all of them. The rebuilt UserApproval and GroupApproval use the displayed
            // description, including the generated default text.
            this.UserApprovals = manual.Where(m => !m.IsGroup)
                .Select(m => new UserApprovalStatus(new UserApproval { Name = m.PrincipalName, Description = m.RequirementDescription }, m.ApprovalsReceived.Select(a => new ReceivedApproval(a)).FirstOrDefault())).ToList();
            this.GroupApprovals = manual.Where(m => m.IsGroup)
                .Select(m => new GroupApprovalStatus(new GroupApproval { Name = m.PrincipalName, Description = m.RequirementDescription, Count = m.RequiredCount }, m.ApprovalsReceived.Select(a => new ReceivedApproval(a)).ToList())).ToList();
        }

        public List<ManualApprovalStatus> ManualApprovals { get; }
        public List<UserApprovalStatus> UserApprovals { get; }
        public List<GroupApprovalStatus> GroupApprovals { get; }
        public List<RequirementStatus> AutomatedChecks { get; }
        public List<RequirementStatus> AutomaticApprovals { get; }
        /// <summary>
        /// Example: one user requirement (1) and one group requirement of 2 give a required count
        /// of 3.
        /// </summary>
        public int ManualApprovalsRequiredCount => this.ManualApprovals.Sum(m => m.RequiredCount);
        /// <summary>Approvals beyond what a requirement needs don't count.</summary>
        public int ManualApprovalsReceivedCount => this.ManualApprovals.Sum(m => Math.Min(m.ApprovalsReceived.Count, m.RequiredCount));
    }
}
