using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Variables
{
    /// <summary>
    /// A variable as OtterScript sees it, with where it was defined. Configuration variables cascade: the most
    /// specific definition for a context wins (build, release, deployment, server, role, environment, application,
    /// application group, then global).
    /// </summary>
    public sealed class BuildMasterVariable : IRuntimeVariable
    {
        public BuildMasterVariable(RuntimeVariableName name, RuntimeValue value, BuildMasterVariableScope scope, bool isSensitive)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.Value = value;
            this.UnprocessedValue = value?.ToString();
            this.Scope = scope;
            this.Sensitive = isSensitive;
        }
        public BuildMasterVariable(string name, string value, BuildMasterVariableScope scope, bool sensitive)
            : this(new RuntimeVariableName(name, RuntimeValueType.Scalar), value, scope, sensitive, false)
        {
        }

        /// <summary>A configuration variable; its scope is every column it is bound to.</summary>
        public BuildMasterVariable(Data.Tables.Variables row)
            : this(new RuntimeVariableName(row.Variable_Name, TypeOf(row.ValueType_Code)), Decode(row.Variable_Value), ScopeOf(row), row.Sensitive_Indicator, row.EvaluateVariables_Indicator)
        {
            this.Id = row.Variable_Id;
            this.ApplicationId = row.Application_Id;
            this.ApplicationGroupId = row.ApplicationGroup_Id;
            this.EnvironmentId = row.Environment_Id;
            this.ServerRoleId = row.ServerRole_Id;
            this.ServerId = row.Server_Id;
        }
        public BuildMasterVariable(ReleaseVariables row)
            : this(new RuntimeVariableName(row.Variable_Name, TypeOf(row.ValueType_Code)), Decode(row.Variable_Value), BuildMasterVariableScope.Instance, row.Sensitive_Indicator, row.EvaluateVariables_Indicator)
        {
        }
        public BuildMasterVariable(BuildVariables row)
            : this(new RuntimeVariableName(row.Variable_Name, TypeOf(row.ValueType_Code)), Decode(row.Variable_Value), BuildMasterVariableScope.Instance, row.Sensitive_Indicator, row.EvaluateVariables_Indicator)
        {
        }
        /// <summary>A variable given to one execution when it was queued.</summary>
        public BuildMasterVariable(DeploymentVariables row)
            : this(new RuntimeVariableName(row.Variable_Name, TypeOf(row.ValueType_Code)), Decode(row.Variable_Value), BuildMasterVariableScope.DeploymentMerge, row.Sensitive_Indicator, row.EvaluateVariables_Indicator)
        {
        }

        private BuildMasterVariable(RuntimeVariableName name, string value, BuildMasterVariableScope scope, bool sensitive, bool evaluate)
        {
            this.Name = name;
            this.UnprocessedValue = value;
            this.Value = ToRuntimeValue(name.Type, value);
            this.Scope = scope;
            this.Sensitive = sensitive;
            this.EvaluateVariables = evaluate;
        }

        public int? Id { get; }
        public RuntimeVariableName Name { get; }
        public RuntimeValue Value { get; private set; }
        /// <summary>The value as stored, before it is read as a list or map.</summary>
        public string UnprocessedValue { get; }
        public BuildMasterVariableScope Scope { get; }
        public bool Sensitive { get; }
        /// <summary>Whether variables in the value are replaced when it is used.</summary>
        public bool EvaluateVariables { get; }
        public int? ApplicationId { get; }
        public int? ApplicationGroupId { get; }
        public int? EnvironmentId { get; }
        public int? ServerRoleId { get; }
        public int? ServerId { get; }
        /// <summary>Bound to more than one of application, group, environment, role and server.</summary>
        public bool HasMultipleScopes => CountScopes(this.Scope) > 1;

        /// <summary>
        /// The configuration variables (and the release's and build's) that a context sees, the most specific first;
        /// a name may appear more than once when a more specific definition hides another.
        /// </summary>
        public static IEnumerable<BuildMasterVariable> GetVariablesAccessibleFromScope(IBuildMasterContext context, string variableName = null)
        {
            var variables = new List<BuildMasterVariable>();
            if (context.BuildId is int buildId)
                variables.AddRange(DB.Variables_GetBuildVariables(buildId).Select(v => new BuildMasterVariable(v)));
            if (context.ReleaseId is int releaseId)
                variables.AddRange(DB.Variables_GetReleaseVariables(releaseId).Select(v => new BuildMasterVariable(v)));

            var groups = AncestorGroups(context);
            variables.AddRange(
                DB.Variables_GetVariables()
                    .Where(v => v.Deployable_Id == null
                        && Matches(v.Application_Id, context.ApplicationId)
                        && (v.ApplicationGroup_Id == null || groups.Contains(v.ApplicationGroup_Id.Value))
                        && Matches(v.Environment_Id, context.EnvironmentId)
                        && Matches(v.ServerRole_Id, context.ServerRoleId)
                        && Matches(v.Server_Id, context.ServerId))
                    .Select(v => new BuildMasterVariable(v))
                    .OrderByDescending(v => Precedence(v, groups)));

            return variableName == null ? variables : variables.Where(v => string.Equals(v.Name.Name, variableName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The variable that a name means in a context: a deployment variable first, then the most specific of
        /// <see cref="GetVariablesAccessibleFromScope"/>; null when there is none.
        /// </summary>
        /// <param name="includeSensitive">False leaves out sensitive variables.</param>
        /// <param name="evaluate">Whether a value marked for evaluation has its variables replaced (in the same context).</param>
        public static BuildMasterVariable GetCascadedVariable(string variableName, IBuildMasterContext context, bool? includeSensitive, IEnumerable<BuildMasterVariable> deploymentVariables, bool evaluate)
        {
            var found = deploymentVariables?.FirstOrDefault(v => string.Equals(v.Name.Name, variableName, StringComparison.OrdinalIgnoreCase))
                ?? GetVariablesAccessibleFromScope(context, variableName).FirstOrDefault(v => includeSensitive != false || !v.Sensitive);
            if (found == null || !evaluate || !found.EvaluateVariables || found.Name.Type != RuntimeValueType.Scalar)
                return found;

            var evaluated = TryEvaluate(found.UnprocessedValue, name => name.Equals(found.Name) ? null : GetCascadedVariable(name.Name, context, includeSensitive, deploymentVariables, evaluate)?.Value);
            return new BuildMasterVariable(found.Name, evaluated ?? found.Value, found.Scope, found.Sensitive);
        }

        RuntimeVariableName IRuntimeVariable.Name => this.Name;
        RuntimeValue IRuntimeVariable.Value => this.Value;

        /// <summary>Replaces the value with what <paramref name="expand"/> makes of it (its variables evaluated).</summary>
        public async Task ExpandValueAsync(Func<RuntimeValue, ValueTask<RuntimeValue>> expand) => this.Value = await expand(this.Value).ConfigureAwait(false);

        public override string ToString() => this.Name + " = " + (this.Sensitive ? "(hidden)" : this.UnprocessedValue);

        private static bool Matches(int? column, int? context) => column == null || column == context;

        private static HashSet<int> AncestorGroups(IBuildMasterContext context)
        {
            var groups = new HashSet<int>();
            int? id = context.ApplicationGroupId ?? (context.ApplicationId is int appId ? ApplicationCache.GetApplication(appId)?.ApplicationGroup_Id : null);
            while (id is int groupId && groups.Add(groupId))
                id = ApplicationCache.GetGroup(groupId)?.Parent_ApplicationGroup_Id;
            return groups;
        }

        /// <summary>Server over role over environment over application over group (nearer groups first) over global.</summary>
        private static int Precedence(BuildMasterVariable v, HashSet<int> groups)
        {
            int score = 0;
            if (v.ServerId != null) score += 1 << 20;
            if (v.ServerRoleId != null) score += 1 << 19;
            if (v.EnvironmentId != null) score += 1 << 18;
            if (v.ApplicationId != null) score += 1 << 17;
            if (v.ApplicationGroupId is int group)
                score += (1 << 16) - groups.TakeWhile(g => g != group).Count();
            return score;
        }

        private static BuildMasterVariableScope ScopeOf(Data.Tables.Variables row)
        {
            var scope = BuildMasterVariableScope.Global;
            if (row.Application_Id != null) scope |= BuildMasterVariableScope.Application;
            if (row.ApplicationGroup_Id != null) scope |= BuildMasterVariableScope.ApplicationGroup;
            if (row.Environment_Id != null) scope |= BuildMasterVariableScope.Environment;
            if (row.ServerRole_Id != null) scope |= BuildMasterVariableScope.ServerRole;
            if (row.Server_Id != null) scope |= BuildMasterVariableScope.Server;
            return scope;
        }

        private static int CountScopes(BuildMasterVariableScope scope) =>
            new[] { BuildMasterVariableScope.Application, BuildMasterVariableScope.ApplicationGroup, BuildMasterVariableScope.Environment, BuildMasterVariableScope.ServerRole, BuildMasterVariableScope.Server }
                .Count(s => scope.HasFlag(s));

        /// <summary>The stored type code: S scalar, V vector (list), M map.</summary>
        private static RuntimeValueType TypeOf(string code) => code switch
        {
            "V" => RuntimeValueType.Vector,
            "M" => RuntimeValueType.Map,
            _ => RuntimeValueType.Scalar
        };

        private static RuntimeValue ToRuntimeValue(RuntimeValueType type, string value)
        {
            if (type == RuntimeValueType.Scalar || string.IsNullOrEmpty(value))
                return new RuntimeValue(value ?? string.Empty);
            return TryEvaluate(value, _ => null) ?? new RuntimeValue(value);
        }

        /// <summary>The value with its variables replaced; null when a variable or function can't be resolved here.</summary>
        private static RuntimeValue TryEvaluate(string value, Func<RuntimeVariableName, RuntimeValue> lookup)
        {
            try
            {
                return ProcessedString.Parse(value).EvaluateValueAsync(new LookupContext(lookup)).AsTask().GetAwaiter().GetResult();
            }
            catch (VariableEvaluationException)
            {
                return null;
            }
        }

        private sealed class LookupContext(Func<RuntimeVariableName, RuntimeValue> lookup) : IVariableEvaluationContext
        {
            public RuntimeValue TryGetVariableValue(RuntimeVariableName variableName) => lookup(variableName);
            public System.Threading.Tasks.ValueTask<RuntimeValue> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments) => new((RuntimeValue)null);
        }

        private static string Decode(byte[] value) => value == null ? null : PrivobexLib.UTF8Encoding.GetString(value);
    }
}
