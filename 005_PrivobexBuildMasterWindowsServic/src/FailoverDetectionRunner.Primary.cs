using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

partial class FailoverDetectionRunner
{
    /// <summary>
    /// Marks this service node live, then claims the primary role: it is primary when it already was, or when
    /// no other service node is both primary and live.
    /// </summary>
    private static async Task<bool> IsPrimaryNowAsync()
    {
        var nodeId = await ClusterNodeConfiguration.GetOrUpdateServiceId(updateHeartbeat: true);
        if (nodeId == null)
            return false;

        return await DB.ClusterNodes_ClaimPrimaryAsync(nodeId.Value) ?? false;
    }
}
