using Privobex.BuildMaster.Data.Tables;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal static class BuildExecutionStatus
    {
        /// <summary>
        /// The build's latest execution as one block type: in progress until it has completed ("C"), then by its status
        /// (error, warning, success); information for any other status.
        /// </summary>
        public static InfoBlockType GetConflatedExecutionStatus(this Builds_Extended build)
        {
            if (build.Latest_Execution_RunState_Code != "C")
                return InfoBlockType.InProgress;

            return build.Latest_Execution_Status_Code switch
            {
                "E" => InfoBlockType.Error,
                "W" => InfoBlockType.Warning,
                "S" => InfoBlockType.Success,
                _ => InfoBlockType.Information
            };
        }
    }
}
