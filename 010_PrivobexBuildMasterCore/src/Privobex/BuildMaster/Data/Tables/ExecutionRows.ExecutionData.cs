/*
 * Lets five generated execution rows be read through IExecutionData by explicit interface members.
 * Each class returns a fixed mode code and maps, widens or nulls members its view lacks or types
 * differently. Interface members not written here are implemented by the class's own same-named
 * public properties, as the language requires, so a caller holding an IExecutionData reads every
 * kind of row the same way.
 */
using Privobex.BuildMaster.Execution;

namespace Privobex.BuildMaster.Data.Tables
{
    // The execution rows that the service runs plans for, as the executer reads them: the mode code is
    // the one whose execution reads that view, and what a view does not carry is null.

    partial class PipelineStageTargetExecutions_Extended : IExecutionData
    {
        string IExecutionData.ExecutionMode_Code => "B";
        /// <summary>
        /// The view's Build_Id and Promotion_Id are plain int, so these explicit members widen them
        /// to int? for the interface.
        /// </summary>
        int? IExecutionData.Build_Id => this.Build_Id;
        int? IExecutionData.Promotion_Id => this.Promotion_Id;
    }

    partial class BuildExecutions_Extended : IExecutionData
    {
        string IExecutionData.ExecutionMode_Code => "H";
        /// <summary>
        /// Returns null for members this row does not carry, so callers must expect null here.
        /// </summary>
        int? IExecutionData.ApplicationGroup_Id => null;
        int? IExecutionData.Build_Id => this.Build_Id;
        int? IExecutionData.Environment_Id => null;
        int? IExecutionData.Promotion_Id => null;
        string IExecutionData.Pipeline_Name => null;
        string IExecutionData.PipelineStage_Name => null;
    }

    partial class PipelineStageDeploymentExecutions_Extended : IExecutionData
    {
        string IExecutionData.ExecutionMode_Code => "S";
        int? IExecutionData.ApplicationGroup_Id => null;
        /// <summary>
        /// Plain int columns in the view, widened to int? here; that view has no Environment_Id or
        /// ApplicationGroup_Id, hence the nulls.
        /// </summary>
        int? IExecutionData.Build_Id => this.Build_Id;
        int? IExecutionData.Environment_Id => null;
        int? IExecutionData.Promotion_Id => this.Promotion_Id;
    }

    partial class BuildCompletionExecutions_Extended : IExecutionData
    {
        string IExecutionData.ExecutionMode_Code => "P";
        int? IExecutionData.ApplicationGroup_Id => null;
        int? IExecutionData.Application_Id => this.Application_Id;
        int? IExecutionData.Build_Id => this.Build_Id;
        int? IExecutionData.Environment_Id => null;
        int? IExecutionData.Promotion_Id => null;
        string IExecutionData.PipelineStage_Name => null;
    }

    partial class BuildTriggerExecutions_Extended : IExecutionData
    {
        /// <summary>
        /// Only this class returns null for Release_Id, Release_Number and Build_Id.
        /// </summary>
        string IExecutionData.ExecutionMode_Code => "T";
        int? IExecutionData.Release_Id => null;
        string IExecutionData.Release_Number => null;
        int? IExecutionData.Build_Id => null;
        int? IExecutionData.Environment_Id => null;
        int? IExecutionData.Promotion_Id => null;
        string IExecutionData.Pipeline_Name => null;
        string IExecutionData.PipelineStage_Name => null;
    }
}
