using System;
using Privobex.BuildMaster.Extensibility;
using Privobex.ExecutionEngine;
using Privobex.Security;

namespace Privobex.BuildMaster.Util
{
    public static class Variables
    {
        /// <summary>
        /// What a variable form's name and value become in the database: the name without its sigil, the value type
        /// code (S, V or M) and the value text as UTF-8.
        /// </summary>
        public sealed class VariableInputParseResult
        {
            internal VariableInputParseResult(RuntimeVariableName name, string value)
            {
                this.Name = name;
                this.Value = PrivobexLib.UTF8Encoding.GetBytes(value ?? string.Empty);
            }

            public RuntimeVariableName Name { get; }
            public string VariableTypeCode => this.Name.Type switch
            {
                RuntimeValueType.Vector => "V",
                RuntimeValueType.Map => "M",
                _ => "S"
            };
            public byte[] Value { get; }
        }

        /// <summary>
        /// Reads a name as $name, @name or %name; a name without a sigil takes its type from the value, a vector for
        /// @(...) and a map for %(...), else a scalar.
        /// </summary>
        /// <exception cref="ArgumentException">The name is not a legal variable name.</exception>
        public static VariableInputParseResult ExtractVariableData(string name, string value)
        {
            name = name?.Trim() ?? string.Empty;
            var parsed = RuntimeVariableName.TryParse(name);
            if (parsed == null)
            {
                var trimmed = value?.TrimStart() ?? string.Empty;
                var type = trimmed.StartsWith("@(", StringComparison.Ordinal) ? RuntimeValueType.Vector
                    : trimmed.StartsWith("%(", StringComparison.Ordinal) ? RuntimeValueType.Map
                    : RuntimeValueType.Scalar;
                parsed = new RuntimeVariableName(name, type);
            }

            return new VariableInputParseResult(parsed, value);
        }

        /// <summary>
        /// Whether the current user may add, change or delete variables at the context's scope: an application's or
        /// group's variables need the right to manage that application (or group), every other scope (global,
        /// environment, server, server role) the right to manage global variables, in the context's environment.
        /// </summary>
        public static bool UserCanManage(IBuildMasterContext context)
        {
            var user = UserContext.Current;
            if (context.ApplicationId != null || context.ApplicationGroupId != null)
                return user.CanPerformTask(BuildMasterSecuredTask.Applications_ManageApplication, context.ApplicationGroupId, context.ApplicationId, context.EnvironmentId);

            return user.CanPerformTask(BuildMasterSecuredTask.Variables_ManageGlobalVariables, environmentId: context.EnvironmentId);
        }

        /// <exception cref="SecuredTaskDeniedException">The current user may not manage variables at the context's scope.</exception>
        public static void ValidateManagePermissions(IBuildMasterContext context)
        {
            if (!UserCanManage(context))
            {
                var task = context.ApplicationId != null || context.ApplicationGroupId != null ? BuildMasterSecuredTask.Applications_ManageApplication : BuildMasterSecuredTask.Variables_ManageGlobalVariables;
                throw new SecuredTaskDeniedException(task, UserContext.Current.UserInfo?.Name);
            }
        }

        /// <exception cref="SecuredTaskDeniedException">The current user may not manage variables at the variable's own scope.</exception>
        public static void ValidateManagePermissions(Data.Tables.Variables variable) => ValidateManagePermissions(
            new SimpleBuildMasterContext(variable.ApplicationGroup_Id, variable.Application_Id, variable.Deployable_Id, variable.Environment_Id, variable.Server_Id, serverRoleId: variable.ServerRole_Id)
        );
    }
}
