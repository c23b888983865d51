/*
 * Sets the status of a build, an execution or a release directly by name or code, with no checks
 * in the C# code. Each static DB method forwards its arguments unchanged to the same-named method
 * on Context.Default. That method passes them in order to the stored procedure of that name
 * through Call and returns nothing.
 */
namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static void AdminEdit_UpdateBuildStatus(int buildId, string buildStatusName) => Context.Default.AdminEdit_UpdateBuildStatus(buildId, buildStatusName);
    public static void AdminEdit_UpdateExecutionStatus(int executionId, string executionStatusCode) => Context.Default.AdminEdit_UpdateExecutionStatus(executionId, executionStatusCode);
    public static void AdminEdit_UpdateReleaseStatus(int applicationId, string releaseNumber, string releaseStatusName) => Context.Default.AdminEdit_UpdateReleaseStatus(applicationId, releaseNumber, releaseStatusName);

    partial class Context
    {
        public void AdminEdit_UpdateBuildStatus(int buildId, string buildStatusName) => this.Call("AdminEdit_UpdateBuildStatus", buildId, buildStatusName);
        public void AdminEdit_UpdateExecutionStatus(int executionId, string executionStatusCode) => this.Call("AdminEdit_UpdateExecutionStatus", executionId, executionStatusCode);
        public void AdminEdit_UpdateReleaseStatus(int applicationId, string releaseNumber, string releaseStatusName) => this.Call("AdminEdit_UpdateReleaseStatus", applicationId, releaseNumber, releaseStatusName);
    }
}
