/*
 * Reads and writes variables at four levels: configuration variables bound to a scope of
 * environment, server role, server, application group, application and deployable; variables of a
 * build; variables of a release; and variables a deployment execution started with. Each Context
 * member passes its arguments in order as the positional parameters $1, $2… of the routine with
 * the same name, so order, not names, binds them. Values travel as raw bytes with a separate type
 * code. Static members go through Context.Default, and many members have async twins that call the
 * same routine.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// These static wrappers do not share a connection, so nothing ties a create and a delete made
    /// here into one transaction. A new DB.Context keeps one connection for that.
    /// </summary>
    public static List<Tables.Variables> Variables_GetVariables() => Context.Default.Variables_GetVariables();
    public static Task<List<Tables.Variables>> Variables_GetVariablesAsync() => Context.Default.Variables_GetVariablesAsync();
    /// <summary>
    /// Returns null when no variable has the id, because the Context method takes the first row or
    /// the default.
    /// </summary>
    public static Tables.Variables Variables_GetVariable(int? variableId) => Context.Default.Variables_GetVariable(variableId);
    /// <summary>
    /// Each null id means the scope has no such part. Passing only Environment_Id therefore reads
    /// the variables set for that environment alone, not the global ones as well. fromApplicationId
    /// is sent as $5.
    /// </summary>
    public static List<Tables.Variables> Variables_GetVariablesForScope(int? Environment_Id = null, int? ServerRole_Id = null, int? Server_Id = null, int? ApplicationGroup_Id = null,
        int? fromApplicationId = null, int? Deployable_Id = null)
        => Context.Default.Variables_GetVariablesForScope(Environment_Id, ServerRole_Id, Server_Id, ApplicationGroup_Id, fromApplicationId, Deployable_Id);
    /// <summary>
    /// The twelve values go out as $1 to $12 in this order. Variable_Id is $11, after the two
    /// indicators, and Deployable_Id is $12. For example, a call with only a name, type code and
    /// value sends $4 to $12 as nulls, which updates the global variable of that name or creates
    /// one.
    /// </summary>
    public static int? Variables_CreateOrUpdateVariable(string Variable_Name, string ValueType_Code, byte[] Variable_Value, int? Environment_Id = null, int? ServerRole_Id = null,
        int? Server_Id = null, int? ApplicationGroup_Id = null, int? Application_Id = null, YNIndicator? Sensitive_Indicator = null, YNIndicator? EvaluateVariables_Indicator = null,
        int? Variable_Id = null, int? Deployable_Id = null)
        => Context.Default.Variables_CreateOrUpdateVariable(Variable_Name, ValueType_Code, Variable_Value, Environment_Id, ServerRole_Id, Server_Id, ApplicationGroup_Id, Application_Id,
            Sensitive_Indicator, EvaluateVariables_Indicator, Variable_Id, Deployable_Id);
    /// <summary>
    /// The async twin sends the same twelve parameters in the same order.
    /// </summary>
    public static Task<int?> Variables_CreateOrUpdateVariableAsync(string Variable_Name, string ValueType_Code, byte[] Variable_Value, int? Environment_Id = null, int? ServerRole_Id = null,
        int? Server_Id = null, int? ApplicationGroup_Id = null, int? Application_Id = null, YNIndicator? Sensitive_Indicator = null, YNIndicator? EvaluateVariables_Indicator = null,
        int? Variable_Id = null, int? Deployable_Id = null)
        => Context.Default.Variables_CreateOrUpdateVariableAsync(Variable_Name, ValueType_Code, Variable_Value, Environment_Id, ServerRole_Id, Server_Id, ApplicationGroup_Id, Application_Id,
            Sensitive_Indicator, EvaluateVariables_Indicator, Variable_Id, Deployable_Id);
    /// <summary>
    /// The id goes to the routine as $1 as given, null included.
    /// </summary>
    public static void Variables_DeleteVariable(int? variableId) => Context.Default.Variables_DeleteVariable(variableId);

    /// <summary>
    /// The build id is $1. The delete below takes the same id, with the variable name as $2.
    /// </summary>
    public static List<Tables.BuildVariables> Variables_GetBuildVariables(int? buildId) => Context.Default.Variables_GetBuildVariables(buildId);
    /// <summary>
    /// packageId, name, type code and value go as $1 to $4, then sensitiveIndicator as $5 and
    /// isFromApplication as $6. Null indicators are passed to the routine unchanged.
    /// </summary>
    public static void Variables_CreateOrUpdateBuildVariable(int? packageId, string variableName, string typeCode, byte[] variableValue, YNIndicator? sensitiveIndicator = null, YNIndicator? isFromApplication = null)
        => Context.Default.Variables_CreateOrUpdateBuildVariable(packageId, variableName, typeCode, variableValue, sensitiveIndicator, isFromApplication);
    public static void Variables_DeleteBuildVariable(int? buildId, string variableName) => Context.Default.Variables_DeleteBuildVariable(buildId, variableName);

    /// <summary>
    /// Release variables follow the same pattern as build variables: the release id is $1, and a
    /// write then sends the name, type code, value and the two indicators.
    /// </summary>
    public static List<Tables.ReleaseVariables> Variables_GetReleaseVariables(int? releaseId) => Context.Default.Variables_GetReleaseVariables(releaseId);
    public static void Variables_CreateOrUpdateReleaseVariable(int? releaseId, string variableName, string typeCode, byte[] variableValue, YNIndicator? sensitive = null, YNIndicator? substitute = null)
        => Context.Default.Variables_CreateOrUpdateReleaseVariable(releaseId, variableName, typeCode, variableValue, sensitive, substitute);
    public static void Variables_DeleteReleaseVariable(int? releaseId, string variableName) => Context.Default.Variables_DeleteReleaseVariable(releaseId, variableName);

    /// <summary>
    /// Lists the variables an execution started with. Writing them goes through
    /// Variables_CreateDeploymentVariableAsync on a Context instance.
    /// </summary>
    public static Task<List<Tables.DeploymentVariables>> Variables_GetDeploymentVariablesAsync(int? executionId) => Context.Default.Variables_GetDeploymentVariablesAsync(executionId);

    partial class Context
    {
        /// <summary>Every configuration variable, by name.</summary>
        public List<Tables.Variables> Variables_GetVariables() => this.Rows<Tables.Variables>("Variables_GetVariables");
        /// <summary>
        /// Awaits the same routine as the sync read, and both read the rows into a list.
        /// </summary>
        public Task<List<Tables.Variables>> Variables_GetVariablesAsync() => this.RowsAsync<Tables.Variables>("Variables_GetVariables");
        /// <summary>
        /// FirstOrDefault yields null when the routine returns no row, rather than throwing.
        /// </summary>
        public Tables.Variables Variables_GetVariable(int? variableId) => this.Rows<Tables.Variables>("Variables_GetVariable", variableId).FirstOrDefault();

        /// <summary>The variables of exactly this scope (a null id: no such scope); all nulls give the global variables.</summary>
        public List<Tables.Variables> Variables_GetVariablesForScope(int? Environment_Id = null, int? ServerRole_Id = null, int? Server_Id = null, int? ApplicationGroup_Id = null,
            int? fromApplicationId = null, int? Deployable_Id = null)
            => this.Rows<Tables.Variables>("Variables_GetVariablesForScope", Environment_Id, ServerRole_Id, Server_Id, ApplicationGroup_Id, fromApplicationId, Deployable_Id);
        /// <summary>
        /// The async twin of the scoped read, with the same six positional parameters.
        /// </summary>
        public Task<List<Tables.Variables>> Variables_GetVariablesForScopeAsync(int? Environment_Id = null, int? ServerRole_Id = null, int? Server_Id = null, int? ApplicationGroup_Id = null,
            int? fromApplicationId = null, int? Deployable_Id = null)
            => this.RowsAsync<Tables.Variables>("Variables_GetVariablesForScope", Environment_Id, ServerRole_Id, Server_Id, ApplicationGroup_Id, fromApplicationId, Deployable_Id);

        /// <summary>
        /// Updates the variable <paramref name="Variable_Id"/>, or else the one of that name (any
        /// case) in that scope, or else creates it; returns its id. A null sensitive or evaluate
        /// indicator keeps the stored one (N for a new variable).
        /// </summary>
        public int? Variables_CreateOrUpdateVariable(string Variable_Name, string ValueType_Code, byte[] Variable_Value, int? Environment_Id = null, int? ServerRole_Id = null,
            int? Server_Id = null, int? ApplicationGroup_Id = null, int? Application_Id = null, YNIndicator? Sensitive_Indicator = null, YNIndicator? EvaluateVariables_Indicator = null,
            int? Variable_Id = null, int? Deployable_Id = null)
            => this.Scalar<int?>("Variables_CreateOrUpdateVariable", Variable_Name, ValueType_Code, Variable_Value, Environment_Id, ServerRole_Id, Server_Id, ApplicationGroup_Id, Application_Id,
                Sensitive_Indicator, EvaluateVariables_Indicator, Variable_Id, Deployable_Id);
        /// <summary>
        /// The async twin of the create-or-update above. It calls the same routine with the same
        /// twelve parameters, so any change to their order must be made in both.
        /// </summary>
        public Task<int?> Variables_CreateOrUpdateVariableAsync(string Variable_Name, string ValueType_Code, byte[] Variable_Value, int? Environment_Id = null, int? ServerRole_Id = null,
            int? Server_Id = null, int? ApplicationGroup_Id = null, int? Application_Id = null, YNIndicator? Sensitive_Indicator = null, YNIndicator? EvaluateVariables_Indicator = null,
            int? Variable_Id = null, int? Deployable_Id = null)
            => this.ScalarAsync<int?>("Variables_CreateOrUpdateVariable", Variable_Name, ValueType_Code, Variable_Value, Environment_Id, ServerRole_Id, Server_Id, ApplicationGroup_Id, Application_Id,
                Sensitive_Indicator, EvaluateVariables_Indicator, Variable_Id, Deployable_Id);

        /// <summary>
        /// The sync and async deletes call one routine, with the id as $1.
        /// </summary>
        public void Variables_DeleteVariable(int? variableId) => this.Call("Variables_DeleteVariable", variableId);
        public Task Variables_DeleteVariableAsync(int? variableId) => this.CallAsync("Variables_DeleteVariable", variableId);

        /// <summary>
        /// Rows come back in the routine's order. A build without variables gives an empty list.
        /// </summary>
        public List<Tables.BuildVariables> Variables_GetBuildVariables(int? buildId) => this.Rows<Tables.BuildVariables>("Variables_GetBuildVariables", buildId);
        public Task<List<Tables.BuildVariables>> Variables_GetBuildVariablesAsync(int? buildId) => this.RowsAsync<Tables.BuildVariables>("Variables_GetBuildVariables", buildId);
        /// <summary>Sets the build's variable (<paramref name="isFromApplication"/> is stored as its evaluate indicator).</summary>
        public void Variables_CreateOrUpdateBuildVariable(int? packageId, string variableName, string typeCode, byte[] variableValue, YNIndicator? sensitiveIndicator = null, YNIndicator? isFromApplication = null)
            => this.Call("Variables_CreateOrUpdateBuildVariable", packageId, variableName, typeCode, variableValue, sensitiveIndicator, isFromApplication);
        /// <summary>
        /// The async twin of the build-variable write, with the same six parameters in the same
        /// order.
        /// </summary>
        public Task Variables_CreateOrUpdateBuildVariableAsync(int? packageId, string variableName, string typeCode, byte[] variableValue, YNIndicator? sensitiveIndicator = null, YNIndicator? isFromApplication = null)
            => this.CallAsync("Variables_CreateOrUpdateBuildVariable", packageId, variableName, typeCode, variableValue, sensitiveIndicator, isFromApplication);
        /// <summary>
        /// Removes the variable named by $2 from the build given as $1.
        /// </summary>
        public void Variables_DeleteBuildVariable(int? buildId, string variableName) => this.Call("Variables_DeleteBuildVariable", buildId, variableName);
        public Task Variables_DeleteBuildVariableAsync(int? buildId, string variableName) => this.CallAsync("Variables_DeleteBuildVariable", buildId, variableName);

        /// <summary>
        /// The release id goes as $1, and every returned row is read into the list.
        /// </summary>
        public List<Tables.ReleaseVariables> Variables_GetReleaseVariables(int? releaseId) => this.Rows<Tables.ReleaseVariables>("Variables_GetReleaseVariables", releaseId);
        public Task<List<Tables.ReleaseVariables>> Variables_GetReleaseVariablesAsync(int? releaseId) => this.RowsAsync<Tables.ReleaseVariables>("Variables_GetReleaseVariables", releaseId);
        /// <summary>Sets the release's variable (<paramref name="substitute"/> is stored as its evaluate indicator).</summary>
        public void Variables_CreateOrUpdateReleaseVariable(int? releaseId, string variableName, string typeCode, byte[] variableValue, YNIndicator? sensitive = null, YNIndicator? substitute = null)
            => this.Call("Variables_CreateOrUpdateReleaseVariable", releaseId, variableName, typeCode, variableValue, sensitive, substitute);
        /// <summary>
        /// The async twin of the release-variable write. substitute, sent as $6, becomes the
        /// evaluate indicator.
        /// </summary>
        public Task Variables_CreateOrUpdateReleaseVariableAsync(int? releaseId, string variableName, string typeCode, byte[] variableValue, YNIndicator? sensitive = null, YNIndicator? substitute = null)
            => this.CallAsync("Variables_CreateOrUpdateReleaseVariable", releaseId, variableName, typeCode, variableValue, sensitive, substitute);
        /// <summary>
        /// Removes the variable named by $2 from the release given as $1.
        /// </summary>
        public void Variables_DeleteReleaseVariable(int? releaseId, string variableName) => this.Call("Variables_DeleteReleaseVariable", releaseId, variableName);
        public Task Variables_DeleteReleaseVariableAsync(int? releaseId, string variableName) => this.CallAsync("Variables_DeleteReleaseVariable", releaseId, variableName);

        /// <summary>The variables the execution was started with.</summary>
        public Task<List<Tables.DeploymentVariables>> Variables_GetDeploymentVariablesAsync(int? executionId) => this.RowsAsync<Tables.DeploymentVariables>("Variables_GetDeploymentVariables", executionId);
        /// <summary>
        /// Records one variable of an execution: executionId $1, name $2, type code $3, value $4,
        /// sensitive $5 and evaluate $6.
        /// </summary>
        public Task Variables_CreateDeploymentVariableAsync(int? executionId, string variableName, string typeCode, byte[] variableValue, YNIndicator? sensitive = null, YNIndicator? evaluate = null)
            => this.CallAsync("Variables_CreateDeploymentVariable", executionId, variableName, typeCode, variableValue, sensitive, evaluate);
    }
}
