using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;

namespace Privobex.Extensibility.VariableFunctions
{
    /// <summary>
    /// Where a variable function is evaluated.
    /// </summary>
    public interface IVariableFunctionContext
    {
        int? ProjectId { get; }
        int? EnvironmentId { get; }
        int? ServerId { get; }
        int? ServerRoleId { get; }
        int? ExecutionId { get; }
        CancellationToken CancellationToken { get; }
    }

    /// <summary>
    /// A function OtterScript calls by name ($Name(args)); its arguments are the properties marked with
    /// <see cref="VariableFunctionParameterAttribute"/>.
    /// </summary>
    public abstract class VariableFunction
    {
        /// <summary>The function's value in <paramref name="context"/>; its parameter properties hold the arguments.</summary>
        public abstract ValueTask<RuntimeValue> EvaluateAsync(IVariableFunctionContext context);
    }

    /// <summary>
    /// A function whose value is text.
    /// </summary>
    public abstract class ScalarVariableFunction : VariableFunction
    {
        public override ValueTask<RuntimeValue> EvaluateAsync(IVariableFunctionContext context) => new(new RuntimeValue(this.EvaluateScalar(context)?.ToString()));

        /// <summary>The value, written as text (null as the empty text).</summary>
        protected abstract object EvaluateScalar(IVariableFunctionContext context);
    }

    /// <summary>
    /// A function whose value is a list.
    /// </summary>
    public abstract class VectorVariableFunction : VariableFunction
    {
        public override ValueTask<RuntimeValue> EvaluateAsync(IVariableFunctionContext context)
            => new(new RuntimeValue((this.EvaluateVector(context) ?? Array.Empty<object>()).Cast<object>().Select(i => i as RuntimeValue ?? new RuntimeValue(i?.ToString()))));

        /// <summary>The items, each a <see cref="RuntimeValue"/> or written as text.</summary>
        protected abstract IEnumerable EvaluateVector(IVariableFunctionContext context);
    }

    /// <summary>
    /// The property receives the function's argument at <see cref="Index"/> (from 0).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class VariableFunctionParameterAttribute(int index) : Attribute
    {
        public int Index { get; } = index;
        public bool Optional { get; set; }
    }

    /// <summary>
    /// The function takes any number of further arguments, given to the property named.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class VariadicVariableFunctionAttribute(string variadicPropertyName) : Attribute
    {
        public string VariadicPropertyName { get; } = variadicPropertyName;
    }

    /// <summary>
    /// The kind of value an extension's configuration variable takes.
    /// </summary>
    public enum ExpectedValueDataType
    {
        Text = 1,
        Integer,
        Whole
    }
}
