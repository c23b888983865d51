/*
 * Turns a stage's pre- or post-deployment OtterScript text into one of the editor's step forms,
 * and writes it back. Parse compiles the text and looks at it only when there are no errors, no
 * templates and exactly one statement. A scalar assignment becomes a SetVariableStep. A Send-Email
 * action with exactly To, Subject and Text becomes a SendEmailStep, and a PSExec action with only
 * Text becomes a PsExecStep. Anything else keeps the original text as a CustomOtterScriptStep.
 * Writing goes through ToOtterScript, which renders the subclass's statement with a ScriptWriter.
 */
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// A stage's pre- or post-deployment step in one of the forms that the pipeline editor offers, kept in the stage as
    /// OtterScript text. Text in none of the forms reads back as custom OtterScript.
    /// </summary>
    public abstract class PrePostScript
    {
        public static PrePostScript Parse(string script)
        {
            var output = Compiler.CompileText(script);
            // Warnings don't block a match. Any error, any template, or a second statement sends
            // the text to the custom form; for example, two set statements stay custom.
            if (!output.Errors.Any(e => e.Level == ScriptErrorLevel.Error) && output.Script.Templates.Count == 0 && output.Script.Statements.Count == 1)
            {
                switch (output.Script.Statements[0])
                {
                    // Only scalar variables match. A list or map assignment leaves the switch and
                    // ends up as custom script.
                    case AssignVariableStatement a when a.VariableName.Type == RuntimeValueType.Scalar:
                        return new SetVariableStep(a.VariableName.Name, a.VariableValue);
                    // An action with positional or out arguments has no editor form, so it is left
                    // to fall through to custom.
                    case ActionStatement a when a.PositionalArguments.Count == 0 && a.OutArguments.Count == 0:
                        // values are kept as written; the quotes that writing escaped are given back
                        string arg(string name) => a.Arguments.TryGetValue(name, out var v) ? v.Replace("`\"", "\"") : null;
                        // The exact argument count matters. An extra named argument keeps the text
                        // custom, so rebuilding it from the three fields can't drop that argument.
                        // The action name is compared without regard to case.
                        if (string.Equals(a.ActionName.FullName, SendEmailStep.OperationName, System.StringComparison.OrdinalIgnoreCase) && a.Arguments.Count == 3 && arg("To") != null && arg("Subject") != null && arg("Text") != null)
                            return new SendEmailStep(arg("To"), arg("Subject"), arg("Text"));
                        if (string.Equals(a.ActionName.FullName, PsExecStep.OperationName, System.StringComparison.OrdinalIgnoreCase) && a.Arguments.Count == 1 && arg("Text") != null)
                            return new PsExecStep(arg("Text"));
                        break;
                }
            }

            // The untouched original text is kept, so reading a step and writing it back gives the
            // same script.
            return new CustomOtterScriptStep(script);
        }

        public string ToPreDeploymentStep() => this.ToOtterScript();
        /// <summary>
        /// The same OtterScript as a pre-deployment step, paired with the flag that says whether it
        /// runs only on a failed deployment.
        /// </summary>
        public PostDeploymentStep ToPostDeploymentStep(bool runOnFailure) => new() { Script = this.ToOtterScript(), RunOnFail = runOnFailure };

        protected abstract Statement ToStatement();

        /// <summary>
        /// This method is virtual because the custom step has no statement to render and returns
        /// its own text instead.
        /// </summary>
        protected virtual string ToOtterScript()
        {
            using var text = new StringWriter();
            this.ToStatement().Write(new ScriptWriter(text));
            return text.ToString();
        }
    }

    public sealed class SendEmailStep(string to, string subject, string body) : PrePostScript
    {
        internal const string OperationName = "Send-Email";

        public string To { get; } = to ?? string.Empty;
        public string Subject { get; } = subject ?? string.Empty;
        /// <summary>
        /// Null inputs become empty strings, so the written action never carries a null argument
        /// value.
        /// </summary>
        public string Body { get; } = body ?? string.Empty;

        protected override Statement ToStatement() => new ActionStatement(new QualifiedName(OperationName), new Dictionary<string, string> { ["To"] = this.To, ["Subject"] = this.Subject, ["Text"] = this.Body });
    }

    /// <summary>Sets a variable of the stage's deployment: <c>set $Name = Value;</c></summary>
    public sealed class SetVariableStep(string name, string value) : PrePostScript
    {
        public string Name { get; } = name;
        public string Value { get; } = value ?? string.Empty;

        protected override Statement ToStatement() => new AssignVariableStatement(new RuntimeVariableName(this.Name, RuntimeValueType.Scalar), this.Value);
    }

    public sealed class PsExecStep(string psScript) : PrePostScript
    {
        internal const string OperationName = "PSExec";

        public string PsScript { get; } = psScript ?? string.Empty;

        protected override Statement ToStatement() => new ActionStatement(new QualifiedName(OperationName), new Dictionary<string, string> { ["Text"] = this.PsScript });
    }

    public sealed class CustomOtterScriptStep(string otterScript) : PrePostScript
    {
        public string OtterScript { get; } = otterScript ?? string.Empty;

        /// <summary>
        /// Never called, since this class overrides ToOtterScript, the only caller.
        /// </summary>
        protected override Statement ToStatement() => null;
        /// <summary>
        /// Returned as stored, with no compile or reformat.
        /// </summary>
        protected override string ToOtterScript() => this.OtterScript;
    }

    /// <summary>A post-deployment step: its OtterScript, and whether it runs only when the deployment failed.</summary>
    public sealed class PostDeploymentStep
    {
        public string Script { get; set; }
        public bool RunOnFail { get; set; }
    }
}
