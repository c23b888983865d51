/*
 * Models an if/else statement whose condition is a tree of ScriptPredicate nodes, and writes it
 * back as script text. The constructor adopts each block, so the block's Parent points at this
 * statement. Write prints the condition through the predicates' ToString, which formats operands
 * with ScriptWriter.FormatValue. A condition is evaluated through a function supplied by the
 * caller that turns a value's text into a RuntimeValue.
 */
using System;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine;

/// <summary>
/// <c>if condition { ... } else { ... }</c>
/// </summary>
public sealed class PredicateStatement : Statement
{
    public PredicateStatement(ScriptPredicate predicate, ScopedStatementBlock trueBlock, ScopedStatementBlock falseBlock = null)
    {
        this.Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        // A null true block becomes an empty block, so TrueBlock is never null. A null false block
        // stays null, and then no else branch is written.
        this.TrueBlock = (trueBlock ?? new ScopedStatementBlock()).Adopt(this);
        this.FalseBlock = falseBlock?.Adopt(this);
    }

    public ScriptPredicate Predicate { get; }
    public ScopedStatementBlock TrueBlock { get; }
    public ScopedStatementBlock FalseBlock { get; }

    public override void Write(ScriptWriter writer)
    {
        writer.WriteLine("if " + this.Predicate);
        writer.WriteBlock(this.TrueBlock);
        if (this.FalseBlock != null)
        {
            writer.WriteLine("else");
            writer.WriteBlock(this.FalseBlock);
        }
    }
}

/// <summary>
/// The condition of an if statement: <c>a == b</c>, <c>a != b</c>, a lone value that must be
/// true or false, <c>!</c>, <c>&amp;&amp;</c>, <c>||</c> and parentheses.
/// </summary>
public abstract class ScriptPredicate
{
    private protected ScriptPredicate()
    {
    }

    internal abstract Task<bool> EvaluateAsync(Func<string, Task<RuntimeValue>> evaluate);
    internal virtual string ToOperandString() => this.ToString();

    internal sealed class Comparison(string left, string right, bool equal) : ScriptPredicate
    {
        internal override async Task<bool> EvaluateAsync(Func<string, Task<RuntimeValue>> evaluate)
        {
            var l = await evaluate(left);
            var r = await evaluate(right);
            // Two scalars compare by text while ignoring case, so "Release" == "release" holds.
            // Any other pairing uses RuntimeValue.Equals, where values of different types, such as
            // a scalar and a vector, are never equal.
            bool same = l.ValueType == RuntimeValueType.Scalar && r.ValueType == RuntimeValueType.Scalar
                ? string.Equals(l.AsString(), r.AsString(), StringComparison.OrdinalIgnoreCase)
                : l.Equals(r);
            return same == equal;
        }
        public override string ToString() => ScriptWriter.FormatValue(left) + (equal ? " == " : " != ") + ScriptWriter.FormatValue(right);
    }
    internal sealed class Truth(string value) : ScriptPredicate
    {
        internal override async Task<bool> EvaluateAsync(Func<string, Task<RuntimeValue>> evaluate)
        {
            // bool.TryParse accepts true or false in any case. Empty text counts as false, and any
            // other text fails the run with ExecutionFailureException.
            var text = (await evaluate(value)).AsString();
            if (bool.TryParse(text, out var b))
                return b;
            if (text.Length == 0)
                return false;
            throw new ExecutionFailureException($"The condition {value} is \"{text}\", which is neither true nor false.");
        }
        public override string ToString() => ScriptWriter.FormatValue(value);
    }
    internal sealed class Not(ScriptPredicate operand) : ScriptPredicate
    {
        internal override async Task<bool> EvaluateAsync(Func<string, Task<RuntimeValue>> evaluate) => !await operand.EvaluateAsync(evaluate);
        public override string ToString() => "!" + operand.ToOperandString();
    }
    internal sealed class Group(ScriptPredicate left, ScriptPredicate right, bool and) : ScriptPredicate
    {
        internal override async Task<bool> EvaluateAsync(Func<string, Task<RuntimeValue>> evaluate)
        {
            bool l = await left.EvaluateAsync(evaluate);
            // With &&, a false left side returns false at once; with ||, a true left side returns
            // true at once. In both cases the right side is never evaluated.
            if (l != and)
                return l;
            return await right.EvaluateAsync(evaluate);
        }
        public override string ToString() => left.ToOperandString() + (and ? " && " : " || ") + right.ToOperandString();
        /// <summary>
        /// A group used as an operand of ! or of another group is put in parentheses, so a || (b
        /// &amp;&amp; c) keeps its shape when written.
        /// </summary>
        internal override string ToOperandString() => "(" + this + ")";
    }
}
