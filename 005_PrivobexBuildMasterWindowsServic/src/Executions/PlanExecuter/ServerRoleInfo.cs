/*
 * Holds a server role's id and name and copies its server ids into a SortedSet, so duplicate ids
 * collapse and enumeration runs in ascending order.
 */
using System.Collections.Generic;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;

internal sealed class ServerRoleInfo
{
    public ServerRoleInfo(int serverRoleId, string name, IEnumerable<int> serverIds)
    {
        this.ServerRoleId = serverRoleId;
        this.Name = name;
        this.ServerIds = new SortedSet<int>(serverIds);
    }
    public string Name { get; }
    public int ServerRoleId { get; }
    public SortedSet<int> ServerIds { get; }
}
