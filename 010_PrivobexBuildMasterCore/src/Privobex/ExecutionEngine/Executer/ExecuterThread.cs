/*
 * Runs a plan by walking its statement tree, picking each statement's handling by its type and
 * combining results with Max, so a block reports the worst status among its statements. Each step
 * runs with a Frame that bundles the strand, the variable scope, the external context, the log
 * scope, the cancellation token and any caught failure; With copies a frame with some of these
 * replaced. A failure is logged where it happens and then travels as StatementFailedException
 * until a try statement, a retry loop or ExecuteAsync catches it. Asynchronous blocks run on
 * background strands attached to the strand that started them, and an await statement or the end
 * of the run collects their results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer.Templates;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// Runs a plan's statement tree through a host. The run ends with the worst status of what it ran;
/// a failure that no try/catch handles stops it with that failure's status.
/// </summary>
public sealed class ExecuterThread
{
    /// <summary>
    /// Returned by the host for a context that the block does not apply to; the block is skipped.
    /// </summary>
    public static readonly object SkipToken = new();

    private readonly AnonymousBlockStatement root;
    private readonly IExecutionHostEnvironment host;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Host variables read by ReadHostVariablesAsync, keyed by external context and name so that
    /// each context keeps its own copy. Frame.TryGetVariableValue falls back to this only after
    /// every scope has been searched.
    /// </summary>
    private readonly ConcurrentDictionary<(object context, RuntimeVariableName name), RuntimeValue> globals = new();
    /// <summary>
    /// Local exclusive locks, one per name (case-insensitive). Each is created on first use, kept
    /// for the rest of the run, and admits one holder at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The strand the plan itself runs on. GetDetailedStatus starts from it, and RunBlockAsync
    /// reports percent complete only for it.
    /// </summary>
    private readonly Strand mainStrand = new(null);

    public ExecuterThread(AnonymousBlockStatement root, IExecutionHostEnvironment host, ActiveNamedScope rootLogScope)
    {
        this.root = root ?? throw new ArgumentNullException(nameof(root));
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        // When no root log scope is passed in, the host creates one for the root identifier with
        // no parent.
        this.RootLogScope = rootLogScope ?? host.CreateLogScope(ScopeIdentifier.Root, null);
    }

    public ActiveNamedScope RootLogScope { get; }

    /// <summary>
    /// Cancels the token that every frame starts from. Statements check it between steps, and
    /// ExecuteAsync then reports the run as an error.
    /// </summary>
    public void Cancel() => this.cancellation.Cancel();

    public async Task<ExecutionStatus> ExecuteAsync()
    {
        // This reference keeps the root scope open for the whole run; the finally block releases
        // it, which ends the scope.
        this.RootLogScope.AddReference();
        // The first frame gets the host's default context and a top scope with no parent and no
        // block, so no module can be found at this level.
        var frame = new Frame(this, this.mainStrand, new VariableScope(null, null), this.host.DefaultExternalContext, this.RootLogScope, this.cancellation.Token, null);
        try
        {
            var status = await this.RunStatementAsync(this.root, frame);
            // Background blocks the plan left unawaited are awaited here. If one of them failed,
            // this throws, and the first catch below returns that status.
            return Max(status, await this.AwaitBackgroundAsync(frame, null, true));
        }
        catch (StatementFailedException ex) when (!this.cancellation.IsCancellationRequested)
        {
            // Even after a failure, background blocks are awaited without raising, so the run
            // returns only after they have ended.
            await this.AwaitBackgroundAsync(frame, null, false);
            return ex.Status;
        }
        catch (Exception ex) when ((ex is OperationCanceledException or StatementFailedException) && this.cancellation.IsCancellationRequested)
        {
            // Once the run is canceled, both failures and cancellation exceptions count as
            // cancellation: one message is logged at the root and the run ends with Error.
            await this.AwaitBackgroundAsync(frame, null, false);
            this.RootLogScope.Log(LogLevel.Error, "Execution was canceled.");
            return ExecutionStatus.Error;
        }
        finally
        {
            this.RootLogScope.Release();
        }
    }

    /// <summary>
    /// Returns a snapshot of the main strand with its unfinished background strands nested inside
    /// it, for progress display.
    /// </summary>
    public ExecuterThreadStatus GetDetailedStatus() => this.mainStrand.GetStatus();

    private async Task<ExecutionStatus> RunBlockAsync(ScopedStatementBlock block, Frame frame, VariableScope scope = null)
    {
        // Each block gets a new scope whose parent is the frame's scope, unless the caller passes
        // an already filled scope (a loop item or module parameters).
        var inner = frame.With(scope: scope ?? new VariableScope(frame.Scope, block));
        // Only the plan's top block running on the main strand reports progress.
        bool isPlan = frame.Strand == this.mainStrand && block == this.root.Body;
        var status = ExecutionStatus.Normal;
        for (int i = 0; i < block.Statements.Count; i++)
        {
            // Cancellation is checked before each statement, so a canceled run stops between
            // statements.
            frame.CancellationToken.ThrowIfCancellationRequested();
            if (isPlan)
                frame.Strand.PercentComplete = i * 100 / block.Statements.Count;
            // A failure throws out of the loop, so later statements do not run; otherwise the
            // worst status so far is kept.
            status = Max(status, await this.RunStatementAsync(block.Statements[i], inner));
        }

        if (isPlan)
            frame.Strand.PercentComplete = 100;
        return status;
    }

    private async Task<ExecutionStatus> RunStatementAsync(Statement statement, Frame frame)
    {
        // Records what the strand is running for status reports and clears any progress callback
        // left by the previous operation.
        frame.Strand.CurrentStatement = statement;
        frame.Strand.Progress = null;
        try
        {
            switch (statement)
            {
                case ActionStatement action:
                    {
                        // the host evaluates the arguments; an invalid one is left for it to report
                        foreach (var value in action.PositionalArguments.Concat(action.Arguments.Values))
                        {
                            // Arguments that parse have their unset variables read from the host
                            // first, so that when the host evaluates them it can find those values
                            // through this frame.
                            if (TryParse(value) is { } processed)
                                await this.ReadHostVariablesAsync(processed, frame);
                        }
                        var result = await this.host.ExecuteActionAsync(action, frame);
                        // A null result counts as Fault. Error or anything worse fails the
                        // statement, and lesser statuses are returned as they are.
                        var status = result?.Status ?? ExecutionStatus.Fault;
                        if (status >= ExecutionStatus.Error)
                            throw new StatementFailedException(status, false);
                        return status;
                    }
                case LogStatement log:
                    frame.LogScope.Log(log.Level, (await this.EvaluateAsync(log.Text, frame)).AsString());
                    // An error or warning log raises the block's status to match but does not fail
                    // it.
                    return log.Level switch
                    {
                        LogLevel.Error => ExecutionStatus.Error,
                        LogLevel.Warning => ExecutionStatus.Warning,
                        _ => ExecutionStatus.Normal
                    };
                case AssignVariableStatement assign:
                    {
                        var value = await this.EvaluateAsync(assign.VariableValue, frame);
                        // The value's type must match the variable's type. The value updates the
                        // nearest scope that already holds the variable, or else is defined in the
                        // innermost scope.
                        frame.SetVariableValue(assign.VariableName, CheckType(assign.VariableName, value));
                        return ExecutionStatus.Normal;
                    }
                case AnonymousBlockStatement block:
                    {
                        if (string.IsNullOrWhiteSpace(block.Description))
                            return await this.RunBlockAsync(block.Body, frame);

                        // The log scope takes its name from the first line of the description,
                        // trimmed; for example, "Deploy\nsteps" gives "Deploy".
                        var title = block.Description.Replace("\r\n", "\n").Split('\n')[0].Trim();
                        return await this.RunInLogScopeAsync(title, frame, f => this.RunBlockAsync(block.Body, f));
                    }
                case PredicateStatement predicate:
                    {
                        // The predicate receives a callback that evaluates each of its operands in
                        // this frame.
                        if (await predicate.Predicate.EvaluateAsync(s => this.EvaluateAsync(s, frame).AsTask()))
                            return await this.RunBlockAsync(predicate.TrueBlock, frame);
                        return predicate.FalseBlock != null ? await this.RunBlockAsync(predicate.FalseBlock, frame) : ExecutionStatus.Normal;
                    }
                case IterationBlockStatement iteration:
                    {
                        var status = ExecutionStatus.Normal;
                        foreach (var item in AsVector(await this.EvaluateAsync(iteration.Source, frame), iteration.Source))
                        {
                            // Each item gets a fresh scope, so variables first created in one pass
                            // do not carry over into the next; variables defined outside the loop
                            // are still updated in place.
                            var scope = new VariableScope(frame.Scope, iteration.Body);
                            scope.Set(iteration.IteratorVariable, CheckType(iteration.IteratorVariable, item));
                            status = Max(status, await this.RunBlockAsync(iteration.Body, frame, scope));
                        }
                        return status;
                    }
                case ContextIterationStatement iteration:
                    {
                        var status = ExecutionStatus.Normal;
                        foreach (var item in AsVector(await this.EvaluateAsync(iteration.Source, frame), iteration.Source))
                            status = Max(status, await this.RunInContextAsync(iteration.ContextType, item.AsString(), iteration.Body, frame));
                        return status;
                    }
                case SetContextStatement context:
                    return await this.RunInContextAsync(context.ContextType, (await this.EvaluateAsync(context.ContextValue, frame)).AsString(), context.Body, frame);
                case ExecutionDirectiveStatement directive:
                    if (directive.Directive.Asynchronous)
                    {
                        // The block starts on its own strand and this statement returns Normal at
                        // once; the block's status counts only when it is awaited.
                        this.StartBackground(directive, frame);
                        return ExecutionStatus.Normal;
                    }
                    return await this.RunDirectiveAsync(directive, frame);
                case TryStatement tryStatement:
                    // Only failures that were already logged are caught, and none once the frame's
                    // token is canceled. The catch block's frame carries the failure so that a
                    // throw inside it can raise it again.
                    try
                    {
                        return await this.RunBlockAsync(tryStatement.Body, frame);
                    }
                    catch (StatementFailedException ex) when (!frame.CancellationToken.IsCancellationRequested)
                    {
                        frame.LogScope.Log(LogLevel.Debug, "The try block failed; running the catch block.");
                        return await this.RunBlockAsync(tryStatement.CatchBlock, frame.With(caught: ex));
                    }
                case ThrowStatement:
                    // Raises the caught failure again with its original status and fatal flag.
                    if (frame.Caught != null)
                        throw new StatementFailedException(frame.Caught.Status, frame.Caught.Fatal);
                    frame.LogScope.Log(LogLevel.Error, "Execution failed: throw outside a catch block.");
                    throw new StatementFailedException(ExecutionStatus.Error, false);
                case FailStatement:
                    frame.LogScope.Log(LogLevel.Error, "Execution failed: the plan reached a fail statement.");
                    throw new StatementFailedException(ExecutionStatus.Error, false);
                case AwaitStatement awaitStatement:
                    // Waits for the background blocks started on this strand and fails if any of
                    // them failed.
                    return await this.AwaitBackgroundAsync(frame, awaitStatement.Token, true);
                case CallTemplateStatement call:
                    return await this.CallTemplateAsync(call, frame);
                default:
                    // Marked fatal, so a retrying directive does not run it again.
                    throw new ExecutionFailureException(true, "Statements of type " + statement.GetType().Name + " cannot be run.");
            }
        }
        catch (ExecutionFailureException ex)
        {
            // Failures from evaluation or checks are logged here, once, and turned into
            // StatementFailedException, which enclosing statements pass along without logging
            // again; the fatal flag is kept.
            if (!string.IsNullOrEmpty(ex.Message))
                frame.LogScope.Log(LogLevel.Error, ex.Message);
            throw new StatementFailedException(ExecutionStatus.Error, ex.Fatal);
        }
        catch (VariableEvaluationException ex)
        {
            frame.LogScope.Log(LogLevel.Error, ex.Message);
            throw new StatementFailedException(ExecutionStatus.Error, false);
        }
        catch (Exception ex) when (ex is not StatementFailedException && !(ex is OperationCanceledException && frame.CancellationToken.IsCancellationRequested))
        {
            frame.LogScope.Log(LogLevel.Error, "Unhandled exception: " + ex);
            throw new StatementFailedException(ExecutionStatus.Error, false);
        }
        finally
        {
            // Progress is cleared on every exit, including on failure.
            frame.Strand.Progress = null;
        }
    }

    private async Task<ExecutionStatus> RunInContextAsync(string contextType, string contextValue, ScopedStatementBlock body, Frame frame)
    {
        var context = await this.host.GetExternalContextAsync(contextType, contextValue, frame);
        // The host returns SkipToken when the body does not apply to this context; the skipped
        // body counts as Normal.
        if (context == SkipToken)
        {
            frame.LogScope.Log(LogLevel.Debug, $"Skipping the block for {contextType} {contextValue}.");
            return ExecutionStatus.Normal;
        }

        // With treats null as "keep", so a null context from the host leaves the frame's current
        // context in place.
        return await this.RunBlockAsync(body, frame.With(externalContext: context));
    }

    private async Task<ExecutionStatus> RunInLogScopeAsync(string name, Frame frame, Func<Frame, Task<ExecutionStatus>> run)
    {
        // The new scope's identifier extends the current one with this name, and the current scope
        // becomes its parent, so the parent stays open while the child holds a reference.
        var scope = this.host.CreateLogScope(frame.LogScope.Current.Push(name), frame.LogScope);
        scope.AddReference();
        try
        {
            return await run(frame.With(logScope: scope));
        }
        finally
        {
            scope.Release();
        }
    }

    private async Task<ExecutionStatus> RunDirectiveAsync(ExecutionDirectiveStatement statement, Frame frame)
    {
        var directive = statement.Directive;
        // A host that also sets contexts per block may switch the context for the directive's
        // body; a null answer keeps the current context.
        if (this.host is IExtendedContextSetter setter)
        {
            var context = await setter.GetExternalContextAsync(statement.Body, frame);
            if (context != null)
                frame = frame.With(externalContext: context);
        }

        // An exclusive directive without a token locks on the empty name.
        var lockName = directive.Exclusive ? directive.ExclusiveToken ?? string.Empty : null;
        // A name starting with '!' uses the host's global locks when the host provides them.
        // Otherwise the '!' is trimmed and a local lock is used, so "!deploy" locks "deploy"
        // either globally or locally.
        var globalLocks = lockName?.StartsWith('!') == true ? this.host as IGlobalLockProvider : null;
        SemaphoreSlim localLock = null;
        if (globalLocks != null)
        {
            await globalLocks.AcquireLockAsync(lockName[1..], frame.CancellationToken);
        }
        else if (lockName != null)
        {
            localLock = this.locks.GetOrAdd(lockName.TrimStart('!'), _ => new SemaphoreSlim(1, 1));
            // Waiting for the lock can be canceled through the frame's token.
            await localLock.WaitAsync(frame.CancellationToken);
        }

        try
        {
            // Attempts count from 1. With RetryCount 2, a failing body runs up to 3 times before
            // its failure propagates.
            for (int attempt = 1; ; attempt++)
            {
                // Each attempt gets its own timeout source linked to the frame's token, so outer
                // cancellation also stops it. Without a timeout, the frame's own token is used.
                using var timeout = directive.Timeout != null ? CancellationTokenSource.CreateLinkedTokenSource(frame.CancellationToken) : null;
                // When there is no timeout source, the null-conditional call skips evaluating
                // Timeout.Value.
                timeout?.CancelAfter(TimeSpan.FromSeconds(directive.Timeout.Value));
                try
                {
                    var status = await this.RunBlockAsync(statement.Body, timeout != null ? frame.With(cancellationToken: timeout.Token) : frame);
                    // A success that needed a retry is reported as at least Warning.
                    return attempt > 1 ? Max(status, ExecutionStatus.Warning) : status;
                }
                catch (Exception ex) when ((ex is OperationCanceledException or StatementFailedException) && timeout?.IsCancellationRequested == true && !frame.CancellationToken.IsCancellationRequested)
                {
                    // A timeout can surface as a cancellation or as a failed body; it is told
                    // apart from outer cancellation by checking both tokens. It is logged, and it
                    // fails the directive once the retries are used up.
                    frame.LogScope.Log(LogLevel.Error, $"Timeout of {directive.Timeout} seconds expired.");
                    if (attempt > directive.RetryCount)
                        throw new StatementFailedException(ExecutionStatus.Error, false);
                }
                catch (StatementFailedException ex) when (!ex.Fatal && attempt <= directive.RetryCount && !frame.CancellationToken.IsCancellationRequested)
                {
                }

                // Reached after a timeout or a swallowed non-fatal failure; fatal failures and
                // failures on the last attempt propagate instead. With RetryCount 2 this logs "(1
                // of 2)" and then "(2 of 2)".
                frame.LogScope.Log(LogLevel.Warning, $"The block failed; retrying ({attempt} of {directive.RetryCount})...");
            }
        }
        finally
        {
            // The locks are released however the attempts end.
            if (globalLocks != null)
                globalLocks.ReleaseLock(lockName[1..]);
            localLock?.Release();
        }
    }

    private void StartBackground(ExecutionDirectiveStatement statement, Frame frame)
    {
        // The strand carries the directive's async token, so an await with that token finds it.
        var strand = new Strand(statement.Directive.AsyncToken);
        // The background frame gets its own scope under the current one, so variables it creates
        // stay with it, while variables defined outside can still be updated from it.
        var background = frame.With(strand: strand, scope: new VariableScope(frame.Scope, null));
        // Task.Run starts the block at once. Failures are turned into the result pair (status and
        // whether it failed) rather than being thrown.
        strand.Task = Task.Run(async () =>
        {
            try
            {
                var status = await this.RunDirectiveAsync(statement, background);
                // The strand's own nested background blocks are awaited before it reports, and a
                // failure among them fails it.
                return (Max(status, await this.AwaitBackgroundAsync(background, null, true)), false);
            }
            catch (StatementFailedException ex)
            {
                await this.AwaitBackgroundAsync(background, null, false);
                return (ex.Status, true);
            }
            catch (Exception ex)
            {
                // An ExecutionFailureException with an empty message and a cancellation exception
                // are not logged; any other exception is logged in full.
                if (ex is ExecutionFailureException ? ex.Message.Length > 0 : ex is not OperationCanceledException)
                    background.LogScope.Log(LogLevel.Error, ex is ExecutionFailureException ? ex.Message : "Unhandled exception: " + ex);
                await this.AwaitBackgroundAsync(background, null, false);
                return (ExecutionStatus.Error, true);
            }
        });

        // The strand is registered on the strand that started it; ExecuteAsync, an await statement
        // or the parent's background task later collects it. The list is locked because status
        // reports read it from other threads.
        lock (frame.Strand.Background)
            frame.Strand.Background.Add(strand);
    }

    /// <summary>
    /// Waits for the asynchronous blocks of the frame's strand (those with the token, or all);
    /// when one of them failed and <paramref name="raise"/> is set, fails with its status.
    /// </summary>
    private async Task<ExecutionStatus> AwaitBackgroundAsync(Frame frame, string token, bool raise)
    {
        List<Strand> waiting;
        lock (frame.Strand.Background)
        {
            // Takes a snapshot under the lock. Token matching ignores case, and a null token takes
            // every strand.
            waiting = frame.Strand.Background.Where(s => token == null || string.Equals(s.Token, token, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var status = ExecutionStatus.Normal;
        bool failed = false;
        foreach (var strand in waiting)
        {
            // Strands are awaited in the order they were started. Each is removed only after it
            // finishes, so a later await does not wait for it again.
            var (s, f) = await strand.Task;
            status = Max(status, s);
            failed |= f;
            lock (frame.Strand.Background)
                frame.Strand.Background.Remove(strand);
        }

        // Every matching strand is waited for before raising, and the raised status is the worst
        // among them.
        if (failed && raise)
            throw new StatementFailedException(status, false);
        return status;
    }

    private async Task<ExecutionStatus> CallTemplateAsync(CallTemplateStatement call, Frame frame)
    {
        // An unqualified name is looked up first among the modules of enclosing blocks, innermost
        // first.
        var template = call.TemplateName.Namespace == null ? frame.Scope.FindTemplate(call.TemplateName.Name) : null;
        // A namespaced name goes to a host that understands namespaces; any other name not yet
        // found is asked of the host by its full name.
        if (template == null && call.TemplateName.Namespace != null && this.host is IHasNamespacedTemplates namespaced)
            template = await namespaced.TryGetGlobalTemplateAsync(call.TemplateName, frame);
        else if (template == null)
            template = await this.host.TryGetGlobalTemplateAsync(call.TemplateName.FullName, frame);
        if (template == null)
            throw new ExecutionFailureException(true, $"Module {call.TemplateName} not found.");

        // Every argument must name an existing parameter, and every parameter needs an argument.
        // Both failures are fatal, so retries do not repeat them.
        var unknown = call.Arguments.Keys.FirstOrDefault(k => !template.Parameters.ContainsKey(k));
        if (unknown != null)
            throw new ExecutionFailureException(true, $"Module {template.Name} has no parameter {unknown}.");

        // a module sees its parameters and the host's variables, not the caller's
        var scope = new VariableScope(null, template.Body);
        foreach (var parameter in template.Parameters.Values)
        {
            if (!call.Arguments.TryGetValue(parameter.Name, out var argument))
                throw new ExecutionFailureException(true, $"Missing argument {parameter.Name} in the call of module {template.Name}.");
            // Arguments are evaluated in the caller's frame and type-checked against their
            // parameters.
            scope.Set(parameter, CheckType(parameter, await this.EvaluateAsync(argument, frame)));
        }

        // The module body runs with the parameter scope, in its own log scope named after the
        // module.
        return await this.RunInLogScopeAsync(template.Name, frame, f => this.RunBlockAsync(template.Body, f, scope));
    }

    /// <summary>
    /// Evaluates a value in the frame. Variables that no block has set are first read from the
    /// host, and kept for the rest of the run in the frame's context (each server's pass reads its own).
    /// </summary>
    private async ValueTask<RuntimeValue> EvaluateAsync(string source, Frame frame)
    {
        // A value that cannot be parsed fails fatally.
        var processed = TryParse(source) ?? throw new ExecutionFailureException(true, $"\"{source}\" is not a valid value.");
        await this.ReadHostVariablesAsync(processed, frame);
        // Evaluation looks in the frame first and then in the host's context.
        return await processed.EvaluateValueAsync(new FrameEvaluationContext(frame, this.host.GetVariableEvaluationContext(frame)));
    }
    private async Task ReadHostVariablesAsync(ProcessedString processed, Frame frame)
    {
        // The host is asked only for variables not found in any scope or among already-read
        // globals. A null answer is not stored, so the host is asked again the next time.
        foreach (var name in processed.VariableReferences.Distinct())
        {
            if (frame.TryGetVariableValue(name) == null)
            {
                var global = await this.host.TryGetGlobalVariableAsync(name, frame);
                if (global?.Value != null)
                    this.globals[(frame.ExternalContext, name)] = global.Value;
            }
        }
    }

    /// <summary>
    /// Parse errors (FormatException or ArgumentException) give null; other exceptions propagate.
    /// </summary>
    private static ProcessedString TryParse(string value)
    {
        try
        {
            return ProcessedString.Parse(value);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return null;
        }
    }
    /// <summary>
    /// Requires an exact type match; the error message names the value's type in lower case.
    /// </summary>
    private static RuntimeValue CheckType(RuntimeVariableName name, RuntimeValue value)
    {
        if (value.ValueType != name.Type)
            throw new ExecutionFailureException($"Cannot assign a {value.ValueType.ToString().ToLowerInvariant()} value to {name}.");
        return value;
    }
    private static IEnumerable<RuntimeValue> AsVector(RuntimeValue value, string source)
    {
        if (value.ValueType != RuntimeValueType.Vector)
            throw new ExecutionFailureException($"Cannot iterate over {source}: it is not a vector.");
        return value.AsEnumerable();
    }
    /// <summary>
    /// A higher ExecutionStatus is worse, so this keeps the worse of the two.
    /// </summary>
    private static ExecutionStatus Max(ExecutionStatus a, ExecutionStatus b) => a > b ? a : b;

    /// <summary>
    /// A line of execution: the main one, or an asynchronous block.
    /// </summary>
    private sealed class Strand(string token)
    {
        public string Token { get; } = token;
        /// <summary>
        /// Strands started from this one that have not been awaited yet; locked on itself whenever
        /// it is read or changed.
        /// </summary>
        public List<Strand> Background { get; } = [];
        /// <summary>
        /// Set right after construction in StartBackground; it stays null on the main strand.
        /// </summary>
        public Task<(ExecutionStatus status, bool failed)> Task { get; set; }
        /// <summary>
        /// Volatile because GetStatus reads these fields from another thread while the strand
        /// writes them.
        /// </summary>
        public volatile Statement CurrentStatement;
        public volatile Func<OperationProgress> Progress;
        public int? PercentComplete { get; set; }

        public ExecuterThreadStatus GetStatus()
        {
            OperationProgress progress = null;
            // A progress callback that throws gives no progress instead of breaking the status
            // report.
            try
            {
                progress = this.Progress?.Invoke();
            }
            catch
            {
            }

            List<Strand> background;
            lock (this.Background)
                background = this.Background.Where(s => s.Task?.IsCompleted != true).ToList();

            return new ExecuterThreadStatus(this.CurrentStatement, this.PercentComplete, progress, this.Token, background.Select(s => s.GetStatus()).ToList());
        }
    }

    /// <summary>
    /// One level of variables linked to its parent; its block, when there is one, supplies the
    /// modules visible from this level.
    /// </summary>
    private sealed class VariableScope(VariableScope parent, ScopedStatementBlock block)
    {
        private readonly Dictionary<RuntimeVariableName, RuntimeValue> variables = [];

        public VariableScope Parent { get; } = parent;

        public bool TryGet(RuntimeVariableName name, out RuntimeValue value)
        {
            // Locked because background strands share parent scopes with the strand that started
            // them.
            lock (this.variables)
                return this.variables.TryGetValue(name, out value);
        }
        public void Set(RuntimeVariableName name, RuntimeValue value)
        {
            lock (this.variables)
                this.variables[name] = value;
        }
        /// <summary>
        /// Changes a variable only if it is already defined at this level; SetVariableValue uses
        /// this while walking upward.
        /// </summary>
        public bool TryUpdate(RuntimeVariableName name, RuntimeValue value)
        {
            lock (this.variables)
            {
                if (!this.variables.ContainsKey(name))
                    return false;
                this.variables[name] = value;
                return true;
            }
        }
        public NamedTemplate FindTemplate(string name)
        {
            for (var s = this; s != null; s = s.Parent)
            {
                // Scopes without a block, such as the top scope and background scopes, hold no
                // modules and are skipped.
                if (s.block?.Templates.TryGetValue(name, out var template) == true)
                    return template;
            }
            return null;
        }

        private readonly ScopedStatementBlock block = block;
    }

    /// <summary>
    /// Everything a statement runs with, passed to the host as its IExecuterContext; With returns a
    /// changed copy.
    /// </summary>
    private sealed class Frame(ExecuterThread thread, Strand strand, VariableScope scope, object externalContext, ActiveNamedScope logScope, CancellationToken cancellationToken, StatementFailedException caught) : IExecuterContext
    {
        public Strand Strand { get; } = strand;
        public VariableScope Scope { get; } = scope;
        public StatementFailedException Caught { get; } = caught;
        public object ExternalContext { get; } = externalContext;
        public ActiveNamedScope LogScope { get; } = logScope;
        public CancellationToken CancellationToken { get; } = cancellationToken;

        public Frame With(Strand strand = null, VariableScope scope = null, object externalContext = null, ActiveNamedScope logScope = null, CancellationToken? cancellationToken = null, StatementFailedException caught = null)
        {
            // A null argument keeps the current value of that field.
            return new(thread, strand ?? this.Strand, scope ?? this.Scope, externalContext ?? this.ExternalContext, logScope ?? this.LogScope, cancellationToken ?? this.CancellationToken, caught ?? this.Caught);
        }

        public RuntimeValue TryGetVariableValue(RuntimeVariableName variableName)
        {
            for (var s = this.Scope; s != null; s = s.Parent)
            {
                if (s.TryGet(variableName, out var value))
                    return value;
            }

            // After all scopes, only host values read under this same context are visible.
            return thread.globals.TryGetValue((this.ExternalContext, variableName), out var global) ? global : null;
        }
        public void SetVariableValue(RuntimeVariableName variableName, RuntimeValue value)
        {
            for (var s = this.Scope; s != null; s = s.Parent)
            {
                if (s.TryUpdate(variableName, value))
                    return;
            }

            // A variable that no enclosing scope defines is created at the innermost level.
            this.Scope.Set(variableName, value);
        }
        /// <summary>
        /// Lets the host report the progress of a running operation; RunStatementAsync clears the
        /// callback around each statement.
        /// </summary>
        public void SetReportProgressDelegate(Func<OperationProgress> getProgress) => this.Strand.Progress = getProgress;
    }

    /// <summary>
    /// The frame's variables first, then what the host's context resolves, including functions.
    /// </summary>
    private sealed class FrameEvaluationContext(Frame frame, IVariableEvaluationContext hostContext) : IVariableEvaluationContext
    {
        /// <summary>
        /// Frame values take precedence over the host's context. Functions are resolved only by the
        /// host, and a missing host context gives null.
        /// </summary>
        public RuntimeValue TryGetVariableValue(RuntimeVariableName variableName) => frame.TryGetVariableValue(variableName) ?? hostContext?.TryGetVariableValue(variableName);
        public ValueTask<RuntimeValue> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments) => hostContext?.TryEvaluateFunctionAsync(functionName, arguments) ?? new ValueTask<RuntimeValue>((RuntimeValue)null);
    }

    /// <summary>
    /// A statement failed and its failure is already logged.
    /// </summary>
    private sealed class StatementFailedException(ExecutionStatus status, bool fatal) : Exception
    {
        public ExecutionStatus Status { get; } = status;
        /// <summary>
        /// Directives do not retry a fatal failure, though a try statement still catches it.
        /// </summary>
        public bool Fatal { get; } = fatal;
    }
}
