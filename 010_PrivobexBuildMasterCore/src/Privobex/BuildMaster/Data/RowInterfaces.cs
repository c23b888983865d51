using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    // What the web application's links, pickers and tables read from the several row classes that describe
    // the same kind of thing (a build, an execution of a build, a release, a variable).

    public interface IBuildData
    {
        int Application_Id { get; }
        string Application_Name { get; }
        int Build_Id { get; }
        string Build_Number { get; }
        string Release_Number { get; }
    }

    public interface IBuildDataExtended : IBuildData
    {
        string Release_Name { get; }
        string BuildStatus_Name { get; }
        DateTime? CreatedOn_Date { get; }
        string Latest_Execution_Status_Code { get; }
    }

    public interface IBuildExecutionData : IBuildData
    {
        int Execution_Id { get; }
        /// <summary>null for an execution that ran in no environment.</summary>
        int? Environment_Id { get; }
        DateTime ExecutionStart_Date { get; }
        DateTime? ExecutionEnded_Date { get; }
        string ExecutionRunState_Code { get; }
        string ExecutionStatus_Code { get; }
    }

    public interface IReleaseDataMini
    {
        int Application_Id { get; }
        int Release_Id { get; }
        string Release_Number { get; }
        string Release_Name { get; }
        string Pipeline_Name { get; }
    }

    public interface IReleaseData : IReleaseDataMini
    {
        string ReleaseStatus_Name { get; }
    }

    public interface IVariableData
    {
        string Variable_Name { get; }
        byte[] Variable_Value { get; }
        string ValueType_Code { get; }
        YNIndicator Sensitive_Indicator { get; }
        YNIndicator EvaluateVariables_Indicator { get; }
    }
}
