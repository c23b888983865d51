/*
 * Attaches shared row interfaces to table and view row classes through partial declarations, so
 * rows of different views can be handled alike as build, execution, release or variable data.
 * Declarations that end in a semicolon add no members, so the class's own properties must already
 * match the interface. Elsewhere, explicit interface members fill the gaps: a nullable
 * Application_Id or Build_Id reads as 0 when null, and an Environment_Id the view lacks reads as
 * null. Issues_Extended finds its Pipeline_Name by calling DB.Releases_GetRelease with its
 * application id and release number and taking the first extended row's value, or null.
 */
using System.Linq;

namespace Privobex.BuildMaster.Data.Tables
{
    partial class Builds_Extended : IBuildDataExtended;
    partial class BuildArtifacts_Extended : IBuildData;
    partial class BuildPromotions_Extended : IBuildData;
    partial class BuildPromotionsScheduled_Extended : IBuildData;
    partial class BuildExecutions_Extended : IBuildExecutionData { int? IBuildExecutionData.Environment_Id => null; int IBuildData.Application_Id => this.Application_Id ?? 0; }
    partial class BuildCompletionExecutions_Extended : IBuildExecutionData { int? IBuildExecutionData.Environment_Id => null; }
    partial class PipelineStageTargetExecutions_Extended : IBuildExecutionData { int IBuildData.Application_Id => this.Application_Id ?? 0; }
    partial class ManualActionsInProgress_Extended : IBuildData { int IBuildData.Application_Id => this.Application_Id ?? 0; int IBuildData.Build_Id => this.Build_Id ?? 0; }
    partial class PipelineStageDeploymentExecutions_Extended : IBuildExecutionData { int? IBuildExecutionData.Environment_Id => null; int IBuildData.Application_Id => this.Application_Id ?? 0; }
    partial class Applications_LatestEnvironmentExecutions : IBuildExecutionData;
    partial class CIServerBuilds_Extended : IBuildDataExtended { int IBuildData.Application_Id => this.Application_Id ?? 0; int IBuildData.Build_Id => this.Build_Id ?? 0; }
    partial class Executions_Related : IBuildData { int IBuildData.Application_Id => this.Application_Id ?? 0; int IBuildData.Build_Id => this.Build_Id ?? 0; }
    partial class BuildTestResults_TestGroupResults : IBuildData
    {
        int IBuildData.Application_Id => this.Application_Id ?? 0;
        int IBuildData.Build_Id => this.Build_Id ?? 0;
        /// <summary>
        /// Looks the name up through ApplicationCache by this row's Application_Id rather than
        /// reading a column; the ?. gives null when no application comes back.
        /// </summary>
        string IBuildData.Application_Name => ApplicationCache.GetApplication(this.Application_Id)?.Application_Name;
    }

    partial class Releases_Slim : IReleaseData;
    partial class Releases_Extended : IReleaseDataMini;
    partial class Issues_Extended : IReleaseDataMini { int IReleaseDataMini.Release_Id => this.Release_Id ?? 0; string IReleaseDataMini.Pipeline_Name => DB.Releases_GetRelease(this.Application_Id, this.Release_Number)?.Releases_Extended?.FirstOrDefault()?.Pipeline_Name; }

    partial class Variables : IVariableData;
    partial class ReleaseVariables : IVariableData;
    partial class BuildVariables : IVariableData;
}
