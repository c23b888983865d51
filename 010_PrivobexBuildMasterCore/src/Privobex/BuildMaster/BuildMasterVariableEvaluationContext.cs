/*
 * Resolves variable names and variable-function calls for the execution engine in a BuildMaster
 * context. A variable is looked up in three places in turn: the values handed to the constructor,
 * the running script's executer context, and the cascaded configuration variables. A function call
 * works differently. The extension's function type is created by reflection, the arguments are
 * copied into its properties marked as parameters, any extra arguments are packed into a variadic
 * property, and the function is evaluated against the BuildMaster context. Failed conversions and
 * failed evaluations surface as VariableEvaluationException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// Evaluates variables in a BuildMaster context: the variables given here first, then (in a running
    /// script) the script's own variables, then the configuration variables that cascade to the context; a name
    /// that none of these has is a variable function of the loaded extensions or the program's own.
    /// </summary>
    public class BuildMasterVariableEvaluationContext : IVariableEvaluationContext
    {
        private readonly IBuildMasterContext context;
        private readonly IReadOnlyList<BuildMasterVariable> additionalVariables;
        private readonly IExecuterContext executerContext;

        public BuildMasterVariableEvaluationContext(IBuildMasterContext context, IEnumerable<BuildMasterVariable> additionalVariables = null)
        {
            this.context = context;
            // The values are copied to a list so that lookups can enumerate them repeatedly. A
            // null argument gives an empty list.
            this.additionalVariables = additionalVariables?.ToList() ?? [];
        }
        /// <summary>In a running script: <paramref name="context"/> is the operation's context, which is also a BuildMaster context.</summary>
        public BuildMasterVariableEvaluationContext(IOperationExecutionContext context, IExecuterContext executerContext)
            : this((IBuildMasterContext)context)
        {
            // Only this constructor sets the executer context. With the other constructor it stays
            // null, and the script lookup step yields nothing.
            this.executerContext = executerContext;
        }

        /// <summary>
        /// Returns null when none of the three sources has the name. The first source that has it
        /// wins.
        /// </summary>
        public virtual RuntimeValue TryGetVariableValue(RuntimeVariableName variableName)
        {
            // The first match is used, so a later entry with the same name is never seen.
            var additional = this.additionalVariables.FirstOrDefault(v => v.Name.Equals(variableName));
            if (additional != null)
                return additional.Value;

            var scriptValue = this.executerContext?.TryGetVariableValue(variableName);
            if (scriptValue != null)
                return scriptValue;

            // The cascaded lookup goes by name alone. The kind check on the next line rejects a
            // variable that has the right name but a different kind, so that lookup falls through
            // to null.
            var variable = BuildMasterVariable.GetCascadedVariable(variableName.Name, this.context, true, null, true);
            return variable != null && variable.Name.Type == variableName.Type ? variable.Value : null;
        }

        /// <summary>
        /// The loaded variable function of that name and kind, evaluated in this context with the arguments in its
        /// parameter properties (by their indexes; any further ones go to its variadic property); null when no
        /// function has the name, so the caller reports it as unknown.
        /// </summary>
        public virtual async ValueTask<RuntimeValue> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments)
        {
            var type = ExtensionsManager.TryGetVariableFunction(functionName.Name, functionName.Type);
            if (type == null)
                return null;

            // Needs a public parameterless constructor; Activator throws otherwise.
            var function = (VariableFunction)Activator.CreateInstance(type);
            var parameters = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => (property: p, attribute: p.GetCustomAttribute<VariableFunctionParameterAttribute>()))
                .Where(p => p.attribute != null)
                .ToList();
            // Arguments are matched to properties by the attribute's index, not by property order.
            // An optional parameter with no argument keeps its default value.
            foreach (var (property, attribute) in parameters)
            {
                if (attribute.Index < arguments.Count)
                    SetArgument(function, property, arguments[attribute.Index], functionName);
                else if (!attribute.Optional)
                    throw new VariableEvaluationException($"Missing argument {ScriptAliasAttribute.GetPreferredScriptAlias(property)?.Alias ?? property.Name} of function {functionName}.");
            }

            // The first argument past the highest declared index starts the extras. For example,
            // with parameters at indexes 0 and 1 and four arguments, arguments 2 and 3 are extras.
            // With no parameters, every argument is an extra.
            var further = arguments.Skip(parameters.Count == 0 ? 0 : parameters.Max(p => p.attribute.Index) + 1).ToList();
            if (further.Count > 0)
            {
                var variadicName = type.GetCustomAttribute<VariadicVariableFunctionAttribute>()?.VariadicPropertyName;
                var variadic = variadicName == null ? null : type.GetProperty(variadicName);
                // For example, a function with two parameters and no variadic property, called
                // with three arguments, reports "takes 2 argument(s), not 3".
                if (variadic == null)
                    throw new VariableEvaluationException($"Function {functionName} takes {parameters.Count} argument(s), not {arguments.Count}.");
                // All the extras are passed as one list value.
                SetArgument(function, variadic, new RuntimeValue(further), functionName);
            }

            try
            {
                return await function.EvaluateAsync(this.context).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not VariableEvaluationException and not OperationCanceledException)
            {
                // Only the message is kept. VariableEvaluationException and cancellation propagate
                // unchanged.
                throw new VariableEvaluationException($"Function {functionName} failed: {ex.Message}");
            }
        }

        private static void SetArgument(VariableFunction function, PropertyInfo property, RuntimeValue value, RuntimeVariableName functionName)
        {
            var type = property.PropertyType;
            var underlying = Nullable.GetUnderlyingType(type);
            try
            {
                object argument;
                // The checks are ordered, and a property takes the first type it can hold. An
                // object property therefore receives the raw RuntimeValue, and an
                // IEnumerable<string> property receives a string array. For a nullable property,
                // an empty string gives null: an int? given "" becomes null, while an int given ""
                // reaches the converter and fails. The converter parses with the invariant
                // culture, so "1.5" reads the same on any machine.
                if (type == typeof(string))
                    argument = value.AsString();
                else if (type.IsAssignableFrom(typeof(RuntimeValue)))
                    argument = value;
                else if (type.IsAssignableFrom(typeof(string[])))
                    argument = value.AsEnumerable().Select(v => v.AsString()).ToArray();
                else if (type.IsAssignableFrom(typeof(RuntimeValue[])))
                    argument = value.AsEnumerable().ToArray();
                else if (underlying != null && string.IsNullOrEmpty(value.AsString()))
                    argument = null;
                else
                    argument = TypeDescriptor.GetConverter(underlying ?? type).ConvertFromInvariantString(value.AsString());

                // SetValue throws ArgumentException on a type mismatch, which the filter below
                // catches.
                property.SetValue(function, argument);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException or InvalidCastException)
            {
                // Only these exception types become an invalid-value error; any others propagate
                // as they are.
                throw new VariableEvaluationException($"Invalid value for argument {ScriptAliasAttribute.GetPreferredScriptAlias(property)?.Alias ?? property.Name} of function {functionName}: {value}");
            }
        }
    }
}
