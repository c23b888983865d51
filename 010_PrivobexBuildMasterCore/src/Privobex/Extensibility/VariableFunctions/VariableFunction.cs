using System;
using System.Threading;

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
    }

    /// <summary>
    /// A function whose value is text.
    /// </summary>
    public abstract class ScalarVariableFunction : VariableFunction
    {
    }

    /// <summary>
    /// A function whose value is a list.
    /// </summary>
    public abstract class VectorVariableFunction : VariableFunction
    {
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
