/*
 * Tests the OtterScript compiler, writer and executer. Compiler.CompileText turns text into a
 * ScopedStatementBlock plus a list of errors, and Write renders a block back to text through
 * ScriptWriter. TestHost implements IExecutionHostEnvironment so an ExecuterThread can run a
 * compiled plan; it captures every action it is asked to run and every log message in lists that
 * the tests compare. The tests cover error lines, validator warnings, parse–write–parse round
 * trips, argument quoting, variables, loops, branches, try/catch, retry, timeout, scoping and
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Variables;
using Xunit;

namespace BuildMaster.Core.Tests.ExecutionEngine;

public sealed class OtterScriptTests
{
    [Fact]
    public void Compile_ReportsEveryErrorWithItsLine()
    {
        var output = Compiler.CompileText("set $x = 1;\nset $y 2;\nLog-Information ok;\nforeach $i @(a, b)\n{\n    Log-Debug $i;\n}\nLog-Information \"after\";\n");

        Assert.Null(output.Script);
        // LineNumber is nullable; 0 stands in so a missing line number shows up as a mismatch.
        Assert.Equal([2, 4], output.Errors.Select(e => e.LineNumber ?? 0));
        Assert.All(output.Errors, e => Assert.Equal(ScriptErrorLevel.Error, e.Level));
    }

    [Fact]
    public void GlobalPlanValidator_WarnsOfOperationsNoExtensionOffers()
    {
        // The finally block sets Compiler.Validator back to null so that later compilations do not
        // run with this validator.
        Privobex.BuildMaster.PlanExecuter.GlobalBuildMasterPlanValidator.Initialize();
        try
        {
            // An operation no extension offers gives one warning, not an error.
            var output = Compiler.CompileText("if true\n{\n    Nowhere::Missing-Operation;\n}\n");

            var warning = Assert.Single(output.Errors);
            Assert.Equal(ScriptErrorLevel.Warning, warning.Level);
            Assert.Contains("Nowhere::Missing-Operation", warning.Message);
        }
        finally
        {
            Compiler.Validator = null;
        }
    }

    [Fact]
    public void ParseWriteParse_GivesTheSameTree()
    {
        // The plan is written exactly in the writer's own layout, so writing the parsed tree must
        // give this text back unchanged; the blank line before the closing quotes supplies the
        // final newline.
        const string plan = """
            module Deploy<$Target, @Files>
            {
                Log-Debug "Deploying to $Target";
            }
            # Build
            # Compiles the code
            {
                set $x = 1;
                set @list = @(a, "b c");
                set %map = %(k: v);
                Git::Checkout-Code
                (
                    Branch: main,
                    CommitId => $commit
                );
                Sleep 3;
            }
            for server web1
            {
                foreach $f in @list
                {
                    call Deploy
                    (
                        Target: $f,
                        Files: @list
                    );
                }
            }
            foreach server in @(a, b)
            {
                await;
            }
            with async = grp, retry = 2, timeout = 30, lock = !db
            {
                fail;
            }
            await grp;
            if $x == 1 && !($y || $z != "a b")
            {
                throw;
            }
            else
            {
                Log-Warning warn;
            }
            try
            {
                Log-Error "say `"hi`"";
            }
            catch
            {
                throw;
            }

            """;

        var first = Compiler.CompileText(plan);
        Assert.Empty(first.Errors);
        var written = Write(first.Script);
        // ReplaceLineEndings makes the comparison independent of the source file's line endings,
        // matching the writer's "\n".
        Assert.Equal(plan.ReplaceLineEndings("\n"), written);

        var second = Compiler.CompileText(written);
        Assert.Empty(second.Errors);
        Assert.Equal(written, Write(second.Script));
        // The "#" comment lines above a block become its description.
        Assert.Equal("Build\nCompiles the code", ((AnonymousBlockStatement)second.Script.Statements[0]).Description.ReplaceLineEndings("\n"));
        // Index 3 is the action: 0 is set $x, 1 is set @list, 2 is set %map, and 3 is
        // Git::Checkout-Code.
        var checkout = (ActionStatement)((AnonymousBlockStatement)second.Script.Statements[0]).Body.Statements[3];
        Assert.Equal("Git::Checkout-Code", checkout.ActionName.FullName);
        Assert.Equal("main", checkout.Arguments["Branch"]);
        // "=>" makes CommitId an out argument, stored apart from Arguments.
        Assert.Equal("$commit", checkout.OutArguments["CommitId"].ToString());
    }

    [Fact]
    public async Task WrittenArgumentsReadBackAsTheSameValues()
    {
        // Each value needs quoting or escaping: backslashes including a trailing one, spaces,
        // embedded quotes, "#", CRLF, an empty string, and text that looks like a list literal.
        var values = new Dictionary<string, string> { ["Path"] = @"C:\src dir\", ["Text"] = "a \"b\" #1\r\nc", ["Empty"] = "", ["List"] = "@(a, b)" };
        var written = Write(new ScopedStatementBlock(new ActionStatement("Set-Things", values)));

        var action = (ActionStatement)Compiler.CompileText(written).Script.Statements.Single();
        foreach (var (name, value) in values)
            Assert.Equal(value, (await ProcessedString.Parse(action.Arguments[name]).EvaluateValueAsync(null)).AsString());
    }

    [Fact]
    public async Task Run_EvaluatesVariablesLoopsBranchesCatchesAndLogs()
    {
        const string plan = """
            set $greeting = Hello;
            set @servers = @(web1, web2);
            foreach $s in @servers
            {
                Record $s
                (
                    Greeting: "$greeting from ${s}!",
                    Count: $Count(@servers)
                );
            }
            if $greeting == hello && !$quiet
            {
                Log-Information matched;
            }
            else
            {
                Log-Error "not matched";
            }
            try
            {
                Fail-Op;
                Log-Information "not reached";
            }
            catch
            {
                Log-Warning caught;
            }
            Log-Information "done $ToUpper($greeting)";
            """;
        var host = new TestHost(new() { [new RuntimeVariableName("quiet", RuntimeValueType.Scalar)] = "false" });

        var status = await host.RunAsync(plan);

        // Log-* statements appear only in Log, never in Records, so the executer handles them
        // without calling ExecuteActionAsync.
        Assert.Equal(ExecutionStatus.Warning, status);
        // "Hello" matches hello, and !$quiet holds with quiet set to "false". The "not reached"
        // line after Fail-Op never runs, and $Count(@servers) gives 2.
        Assert.Equal(["Record web1 Greeting=Hello from web1! Count=2", "Record web2 Greeting=Hello from web2! Count=2", "Fail-Op"], host.Records);
        Assert.Equal(
            ["Information: matched", "Error: Fail-Op failed.", "Debug: The try block failed; running the catch block.", "Warning: caught", "Information: done HELLO"],
            host.Log);
    }

    [Fact]
    public async Task Run_ThrowInCatchRaisesTheFailureAgain()
    {
        var host = new TestHost();
        // throw inside catch fails the run again, so "Record after" never runs.
        Assert.Equal(ExecutionStatus.Error, await host.RunAsync("try\n{\n    Fail-Op;\n}\ncatch\n{\n    throw;\n}\nRecord after;"));
        Assert.Equal(["Fail-Op"], host.Records);
    }

    [Fact]
    public async Task Run_RetriesAndTimesOut()
    {
        // With FailuresLeft at 2, Flaky fails twice and then succeeds; retry = 2 allows that third
        // attempt.
        var host = new TestHost { FailuresLeft = 2 };
        Assert.Equal(ExecutionStatus.Warning, await host.RunAsync("with retry = 2\n{\n    Flaky;\n}"));
        Assert.Equal(["Flaky", "Flaky", "Flaky"], host.Records);

        host = new TestHost();
        // timeout = 1 stops Wait after one second, the run fails, and the statement after the
        // block is skipped.
        Assert.Equal(ExecutionStatus.Error, await host.RunAsync("with timeout = 1\n{\n    Wait;\n}\nRecord after;"));
        Assert.Contains("Error: Timeout of 1 seconds expired.", host.Log);
        Assert.DoesNotContain("Record after", host.Records);
    }

    [Fact]
    public async Task Run_ScopesVariablesToBlocksAndModulesToTheirArguments()
    {
        var host = new TestHost();
        var status = await host.RunAsync("""
            module Greet<$Name>
            {
                Record $Name;
                Record $local;
            }
            set $local = x;
            {
                set $local = y;
                set $inner = z;
            }
            with async = g
            {
                Record "one $local";
            }
            await g;
            call Greet(Name: world);
            """);

        // The block's set $local = y changed the outer variable, as "Record one y" shows. Inside
        // the module only its arguments resolve, so Record $Name succeeds and Record $local fails.
        Assert.Equal(ExecutionStatus.Error, status);
        Assert.Equal(["Record one y", "Record world"], host.Records);
        Assert.Contains("Error: Could not resolve variable $local.", host.Log);

        host = new TestHost();
        // $inner exists only inside its block, so reading it afterwards fails and nothing is
        // recorded.
        Assert.Equal(ExecutionStatus.Error, await host.RunAsync("{\n    set $inner = z;\n}\nRecord $inner;"));
        Assert.Empty(host.Records);
    }

    [Fact]
    public async Task Cancel_StopsTheRun()
    {
        var host = new TestHost();
        // Builds the thread directly rather than through RunAsync, so the test keeps a handle on
        // which to call Cancel.
        var thread = new ExecuterThread(new AnonymousBlockStatement(Compiler.CompileText("Record before;\nWait;\nRecord after;").Script), host, null);

        var run = thread.ExecuteAsync();
        // Waits until the Wait action is blocked in Task.Delay, so the cancellation hits a running
        // action.
        await host.Waiting.Task.WaitAsync(TimeSpan.FromSeconds(10));
        thread.Cancel();

        Assert.Equal(ExecutionStatus.Error, await run.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(["Record before", "Wait"], host.Records);
        Assert.Equal("Error: Execution was canceled.", host.Log.Last());
    }

    private static string Write(ScopedStatementBlock script)
    {
        // A "\n" newline keeps the written text the same on every platform.
        using var sw = new StringWriter { NewLine = "\n" };
        script.Write(new ScriptWriter(sw));
        return sw.ToString();
    }

    /// <summary>
    /// Runs "Record" (records its arguments), "Fail-Op" (fails), "Flaky" (fails while
    /// FailuresLeft &gt; 0) and "Wait" (waits for cancellation); offers $Count and $ToUpper.
    /// </summary>
    private sealed class TestHost(Dictionary<RuntimeVariableName, RuntimeValue> globals = null) : IExecutionHostEnvironment
    {
        public List<string> Records { get; } = [];
        public List<string> Log { get; } = [];
        /// <summary>
        /// RunContinuationsAsynchronously keeps TrySetResult in Wait from running the test's
        /// continuation inline on the executer's thread.
        /// </summary>
        public TaskCompletionSource Waiting { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int FailuresLeft { get; set; }

        public Task<ExecutionStatus> RunAsync(string plan)
        {
            var output = Compiler.CompileText(plan);
            // A compile error fails the test here, before anything runs.
            Assert.Empty(output.Errors);
            return new ExecuterThread(new AnonymousBlockStatement(output.Script), this, null).ExecuteAsync();
        }

        public object DefaultExternalContext => "root";

        public async Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement action, IExecuterContext context)
        {
            // Positional arguments come first, then Name=value pairs, all evaluated with the run's
            // variables and joined by spaces, as in "Record web1 Greeting=Hello from web1!
            // Count=2".
            var evaluation = this.GetVariableEvaluationContext(context);
            var parts = new List<string> { action.ActionName.FullName };
            foreach (var p in action.PositionalArguments)
                parts.Add((await ProcessedString.Parse(p).EvaluateValueAsync(evaluation)).AsString());
            foreach (var a in action.Arguments)
                parts.Add(a.Key + "=" + (await ProcessedString.Parse(a.Value).EvaluateValueAsync(evaluation)).AsString());
            // Locked so that concurrent calls, such as from async blocks, do not corrupt the list.
            lock (this.Records)
                this.Records.Add(string.Join(" ", parts));

            // Switches on Name, not FullName, so a namespace prefix does not change the behaviour.
            switch (action.ActionName.Name)
            {
                case "Fail-Op":
                    context.LogScope.Log(LogLevel.Error, "Fail-Op failed.");
                    return ExecutionStatus.Error;
                case "Flaky":
                    // Post-decrement: with 2 left, calls return Error, Error, then Normal once the
                    // count reaches 0.
                    return this.FailuresLeft-- > 0 ? ExecutionStatus.Error : ExecutionStatus.Normal;
                case "Wait":
                    this.Waiting.TrySetResult();
                    // Blocks until the token is canceled; Task.Delay then throws
                    // TaskCanceledException, which is how a timeout or Cancel ends the action.
                    await Task.Delay(Timeout.Infinite, context.CancellationToken);
                    break;
            }
            return ExecutionStatus.Normal;
        }

        public Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext) => Task.FromResult<object>(contextType + ":" + contextValue);
        public Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context)
            => Task.FromResult<IRuntimeVariable>(globals != null && globals.TryGetValue(variableName, out var v) ? new Variable(variableName, v) : null);
        public Task<NamedTemplate> TryGetGlobalTemplateAsync(string templateName, IExecuterContext context) => Task.FromResult<NamedTemplate>(null);
        /// <summary>
        /// Every scope logs into the shared Log list as "Level: message".
        /// </summary>
        public ActiveNamedScope CreateLogScope(ScopeIdentifier current, ActiveNamedScope parent) => new LogScope(this, current, parent);
        public IVariableEvaluationContext GetVariableEvaluationContext(IExecuterContext context) => new Evaluation(context);

        private sealed record Variable(RuntimeVariableName Name, RuntimeValue Value) : IRuntimeVariable;

        private sealed class LogScope(TestHost host, ScopeIdentifier current, ActiveNamedScope parent) : ActiveNamedScope(current, parent)
        {
            public override void Log(LogLevel level, string message)
            {
                lock (host.Log)
                    host.Log.Add(level + ": " + message);
            }
        }

        private sealed class Evaluation(IExecuterContext context) : IVariableEvaluationContext
        {
            public RuntimeValue TryGetVariableValue(RuntimeVariableName variableName) => context.TryGetVariableValue(variableName);
            /// <summary>
            /// Count counts the items of its first argument and ToUpper upper-cases it; any other
            /// function name gives null.
            /// </summary>
            public ValueTask<RuntimeValue> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments) => new(functionName.Name switch
            {
                "Count" => new RuntimeValue(arguments[0].AsEnumerable().Count().ToString()),
                "ToUpper" => new RuntimeValue(arguments[0].AsString().ToUpperInvariant()),
                _ => null
            });
        }
    }
}
