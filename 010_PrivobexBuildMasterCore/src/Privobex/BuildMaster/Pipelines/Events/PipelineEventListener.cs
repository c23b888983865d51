/*
 * Models the actions a pipeline can take when one of its events occurs. The base class holds the
 * event to react to, an optional list of stages that narrows it, and a server, and
 * `AppliesToStage` tests a stage against that list. Listeners derived from
 * `RunStatementEventListener` turn their settings into an OtterScript statement through
 * `ToStatement`, mostly with the `Operation` helper. The other listeners hold only settings and a
 * description; `Pipeline.HandleEventAsync` acts on the deploy, create, cancel, close and
 * transition kinds. Each listener gives display text through `GetDescription`.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.BuildMaster.Pipelines.Events
{
    /// <summary>
    /// Something a pipeline does when one of its events occurs (optionally only for some stages).
    /// </summary>
    public abstract class PipelineEventListener
    {
        /// <summary>
        /// `Pipeline.HandleEventAsync` matches this against the event being raised before it checks
        /// the stage.
        /// </summary>
        public PipelineEvent Event { get; set; }
        /// <summary>The stages it applies to; none means every stage.</summary>
        public List<string> PipelineStageNames { get; set; } = [];
        /// <summary>The server that statements run on; the local server when not set.</summary>
        public string RunOnServer { get; set; }

        /// <summary>
        /// A null or empty list matches any stage; otherwise names compare case-insensitively, so
        /// ["Production"] matches "production" but not "Testing".
        /// </summary>
        public bool AppliesToStage(string stageName) => this.PipelineStageNames == null || this.PipelineStageNames.Count == 0
            || this.PipelineStageNames.Any(s => string.Equals(s, stageName, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Rich text that shows what the listener does; optional parts are passed as null where a
        /// setting is unset.
        /// </summary>
        public abstract ExtendedRichDescription GetDescription();
    }

    /// <summary>A listener that runs as an OtterScript statement on a server.</summary>
    public abstract class RunStatementEventListener : PipelineEventListener
    {
        /// <summary>
        /// Builds the statement that the deployment's execution runs for this listener.
        /// </summary>
        public abstract Statement ToStatement();

        /// <summary>
        /// Arguments whose value is null are dropped, so unset properties are never passed;
        /// Send-Email with no subject gets only To and Text. `ToDictionary` would throw on a
        /// repeated name, but each caller here passes distinct names.
        /// </summary>
        protected static ActionStatement Operation(string name, params (string name, string value)[] arguments) =>
            new(new QualifiedName(name), arguments.Where(a => a.value != null).ToDictionary(a => a.name, a => a.value));
    }

    [DisplayName("Set Variable")]
    [Description("Sets a release or build variable.")]
    public sealed class SetVariableEventListener : RunStatementEventListener
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool BuildVariable { get; set; }

        /// <summary>
        /// `BuildVariable` picks which operation runs; a null `Value` leaves the Value argument
        /// out.
        /// </summary>
        public override Statement ToStatement() => Operation(this.BuildVariable ? "Set-BuildVariable" : "Set-ReleaseVariable", ("Name", this.Name), ("Value", this.Value));
        public override ExtendedRichDescription GetDescription() => new(new RichDescription("Set ", this.BuildVariable ? "build" : "release", " variable ", new Hilite(this.Name), " = ", new Hilite(this.Value)));
    }

    [DisplayName("Send Email")]
    [Description("Sends an email message.")]
    public sealed class SendEmailEventListener : RunStatementEventListener
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        /// <summary>
        /// The body is passed to the operation as its Text argument.
        /// </summary>
        public override Statement ToStatement() => Operation("Send-Email", ("To", this.To), ("Subject", this.Subject), ("Text", this.Body));
        public override ExtendedRichDescription GetDescription() => new(new RichDescription("Send email to ", new Hilite(this.To)), new RichDescription("with subject ", new Hilite(this.Subject)));
    }

    [DisplayName("Run PowerShell")]
    [Description("Runs a PowerShell script.")]
    public sealed class PsExecEventListener : RunStatementEventListener
    {
        public string PsScript { get; set; }

        /// <summary>
        /// The script is passed as the Text argument of PSExec.
        /// </summary>
        public override Statement ToStatement() => Operation("PSExec", ("Text", this.PsScript));
        public override ExtendedRichDescription GetDescription() => new(new RichDescription("Run PowerShell script"), new RichDescription(new Hilite(this.PsScript)));
    }

    [DisplayName("Run OtterScript")]
    [Description("Runs OtterScript.")]
    public sealed class OsExecEventListener : RunStatementEventListener
    {
        public string OtterScript { get; set; }

        public override Statement ToStatement()
        {
            // The script is compiled each time a statement is built, so edits need no separate
            // compile step.
            var output = Compiler.CompileText(this.OtterScript);
            // Any compile error throws with all errors joined by "; ", so a broken script fails
            // when the statement is built.
            if (output.Errors.Length > 0)
                throw new System.InvalidOperationException("The OtterScript of the event listener has errors: " + string.Join("; ", output.Errors));
            // The whole compiled script is wrapped as a single block statement.
            return new AnonymousBlockStatement(output.Script);
        }
        public override ExtendedRichDescription GetDescription() => new(new RichDescription("Run OtterScript"), new RichDescription(new Hilite(this.OtterScript)));
    }

    [DisplayName("Call Script")]
    [Description("Calls a script or module with arguments.")]
    public sealed class CallScriptEventListener : RunStatementEventListener
    {
        /// <summary>The operation that runs the script (e.g. PSCall, SHCall, or call for an OtterScript module).</summary>
        public string OperationName { get; set; }
        public string ScriptName { get; set; }
        /// <summary>Arguments, one <c>name=value</c> per line.</summary>
        public string ScriptParams { get; set; }

        public override Statement ToStatement()
        {
            // Lines are split on '\n' with '\r' and spaces trimmed; lines without '=' are dropped.
            // Each line splits at its first '=', so "path = a=b" gives "path" → "a=b". A repeated
            // name makes `ToDictionary` throw. Null or empty params give no arguments.
            var args = (this.ScriptParams ?? string.Empty).Split('\n')
                .Select(l => l.Trim('\r', ' '))
                .Where(l => l.Contains('='))
                .ToDictionary(l => l[..l.IndexOf('=')].Trim(), l => l[(l.IndexOf('=') + 1)..].Trim());
            // An empty name or "call" calls an OtterScript module by `ScriptName` with the parsed
            // arguments.
            if (string.IsNullOrEmpty(this.OperationName) || this.OperationName == "call")
                return new CallTemplateStatement(new QualifiedName(this.ScriptName), args);
            // Any other operation, such as PSCall, gets the script name as its one positional
            // argument beside the named ones.
            return new ActionStatement(new QualifiedName(this.OperationName), args, positionalArguments: [this.ScriptName]);
        }
        /// <summary>
        /// Only a null operation name shows as "call"; an empty one shows as empty text.
        /// </summary>
        public override ExtendedRichDescription GetDescription() => new(new RichDescription(this.OperationName ?? "call", " ", new Hilite(this.ScriptName)));
    }

    [DisplayName("Deploy Release")]
    [Description("Marks the build's release as deployed, or rejects the build.")]
    public sealed class DeployReleaseEventListener : PipelineEventListener
    {
        public bool Reject { get; set; }
        public string Comments { get; set; }

        /// <summary>
        /// With no comments the second line of the description is null.
        /// </summary>
        public override ExtendedRichDescription GetDescription() => new(new RichDescription(this.Reject ? "Reject build" : "Mark release as deployed"), this.Comments == null ? null : new RichDescription(new Hilite(this.Comments)));
    }

    [DisplayName("Create Release")]
    [Description("Creates the next release of the application.")]
    public sealed class CreateReleaseEventListener : PipelineEventListener
    {
        public override ExtendedRichDescription GetDescription() => new(new RichDescription("Create next release"));
    }

    [DisplayName("Cancel Releases")]
    [Description("Cancels the application's earlier active releases.")]
    public sealed class CancelReleasesEventListener : PipelineEventListener
    {
        public override ExtendedRichDescription GetDescription() => new(new RichDescription("Cancel earlier releases"));
    }

    [DisplayName("Tag Git Commit")]
    [Description("Tags the build's Git commit.")]
    public sealed class GitTagEventListener : PipelineEventListener
    {
        /// <summary>The tag to create; the build's release and build number when not set.</summary>
        public string Tag { get; set; }

        /// <summary>
        /// A null tag drops both " as " and the highlighted tag, leaving "Tag Git commit".
        /// </summary>
        public override ExtendedRichDescription GetDescription() => new(new RichDescription("Tag Git commit", this.Tag == null ? null : " as ", this.Tag == null ? null : new Hilite(this.Tag)));
    }

    [DisplayName("Archive or Promote ProGet Release")]
    [Description("Archives or promotes the release's package in ProGet.")]
    public sealed class ArchiveProGetReleaseEventListener : PipelineEventListener
    {
        public bool Promote { get; set; }
        public string BuildStage { get; set; }

        /// <summary>
        /// A null stage drops the " to stage " part.
        /// </summary>
        public override ExtendedRichDescription GetDescription() => new(new RichDescription(this.Promote ? "Promote" : "Archive", " ProGet release", this.BuildStage == null ? null : " to stage ", this.BuildStage == null ? null : new Hilite(this.BuildStage)));
    }

    [DisplayName("Close Issue Tracker Version")]
    [Description("Closes the release's version in an issue tracker.")]
    public sealed class CloseVersionEventListener : PipelineEventListener
    {
        public string ResourceName { get; set; }

        public override ExtendedRichDescription GetDescription() => new(new RichDescription("Close version in ", new Hilite(this.ResourceName)));
    }

    [DisplayName("Transition Issues")]
    [Description("Moves the release's issues from one status to another in an issue tracker.")]
    public sealed class TransitionIssuesEventListener : PipelineEventListener
    {
        public string ResourceName { get; set; }
        public string FromStatus { get; set; }
        public string ToStatus { get; set; }
        public string Comment { get; set; }

        /// <summary>
        /// A null from-status leaves out the " from " part, so only the target status is shown.
        /// </summary>
        public override ExtendedRichDescription GetDescription() => new(new RichDescription("Transition issues in ", new Hilite(this.ResourceName), this.FromStatus == null ? null : " from ", this.FromStatus == null ? null : new Hilite(this.FromStatus), " to ", new Hilite(this.ToStatus)));
    }
}
