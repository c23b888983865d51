/*
 * Serves JSON for browsing a server's file system through its agent, plus a nested handler that
 * lists servers. The main handler resolves the server from the form and, only when
 * Agents.EnforceServerRestrictions is set, requires one of the entries in tasks. A path of "/"
 * asks the agent for drive names. Any other path, or "/" when no drive list comes back, returns
 * the entries under that path. These are directories only unless files=true.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web.Security;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;

[CanonicalUrl("/_h/file-browser")]
internal sealed class FileBrowserHandler : SimpleAsyncHandler
{
    /// <summary>
    /// Entries checked in order by GrantedAtLeastViewAccess. The flag says whether the task is
    /// checked for the specific server or without a server scope. Every entry's task name is also
    /// listed in the 403 message.
    /// </summary>
    private static readonly (BuildMasterSecuredTask task, bool IsServerScoped)[] tasks =
    [
        (BuildMasterSecuredTask.Infrastructure_ViewInfrastructure, false),
        (BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, false),
        (BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, false),
        (BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, false),
        (BuildMasterSecuredTask.Builds_ViewBuild, true),
        (BuildMasterSecuredTask.Builds_DeployBuild, true),
        (BuildMasterSecuredTask.Pipelines_ManagePipeline, true),
        (BuildMasterSecuredTask.Executions_ManageExecution, true),
        (BuildMasterSecuredTask.Applications_ManageApplication, true),
        (BuildMasterSecuredTask.Monitors_ManageMonitors, true),
        (BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, true),
        (BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, true),
        (BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, true),
        (BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, true),
        (BuildMasterSecuredTask.Infrastructure_ViewInfrastructure, true),
        (BuildMasterSecuredTask.Infrastructure_ViewInfrastructure, true),
    ];

    protected override string ResponseContentType => "application/json";

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        // A missing path defaults to "/", and the whitespace check below also maps blank values to
        // "/". That value selects the drive listing.
        var path = AH.CoalesceString(context.Request.Form["path"], "/");
        var serverId = AH.ParseInt(context.Request.Form["serverId"]);
        // A serverId that does not parse as an integer gives 400 before any lookup.
        if (serverId == null)
        {
            throw new HttpException(400, "ServerId parameter is not a valid integer.");
        }

        var servers = await DB.Servers_GetServerAsync(serverId);
        var server = servers.Servers.FirstOrDefault();
        if (server == null)
        {
            throw new HttpException(400, $"Server (ID={serverId}) was not found.");
        }

        // The task check runs only when Agents.EnforceServerRestrictions is on; otherwise no task
        // is checked here.
        if (BuildMasterConfig.Agents.EnforceServerRestrictions && !GrantedAtLeastViewAccess(server.Server_Id))
        {
            throw new HttpException(403, "Not permitted to browse paths on server (ID=" + serverId + "). Either have an administrator disable \"Agents.EnforceServerRestrictions\", or grant at least one of the following task attributes at the system level or to an environment that contains this server: " + string.Join(", ", tasks.Select(t => t.task.ToString())));
        }

        // Only "true", in any letter case, includes files; any other value or a missing field
        // lists directories only.
        var includeFiles = string.Equals(context.Request.Form["files"], "true", StringComparison.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(path))
        {
            path = "/";
        }

        object? response = null;
        if (response == null && path == "/")
        {
            // A null result, returned when the agent offers no remote method executer, leaves
            // response null. The fallback below then lists "/" as an ordinary path. An empty drive
            // array still counts as a result and skips the fallback.
            var driveInfos = await GetServerDriveInfosAsync(serverId.Value);
            response = driveInfos?.Select(s => new
            {
                name = s,
                path = s,
                isSelectable = true
            });
        }
        // Each entry maps to its name, full path, isDirectory and an icon of "file" or "default".
        // If no file operations service is returned, response stays null and JSON null is written.
        response ??= (await GetServerFileSystemInfosAsync(serverId.Value, path, includeFiles))?
            .Where(e => includeFiles || e is SlimDirectoryInfo)
            .Select(e => new
            {
                name = e.Name,
                path = e.FullName,
                isDirectory = e is SlimDirectoryInfo,
                icon = (e is SlimFileInfo) ? "file" : "default"
            });

        JsonSerializer.CreateDefault().Serialize(context.Response.Output, response);
    }

    /// <summary>
    /// Opens an agent for the server and, if it offers remote method execution, runs
    /// SystemEntryInfo.GetDriveNames there; otherwise returns null. The agent is disposed when the
    /// method returns.
    /// </summary>
    private static async Task<string[]?> GetServerDriveInfosAsync(int serverId)
    {
        using var agent = BuildMasterAgent.Create(serverId);
        var agentInstance = agent.TryGetService<IRemoteMethodExecuter>();

        if (agentInstance == null)
        {
            return null;
        }

        return await RemoteMethodExecuter.InvokeFuncAsync<string[]>(agentInstance, SystemEntryInfo.GetDriveNames);
    }

    /// <summary>
    /// Reads the entries at path through the agent's file operations service, dropping files unless
    /// includeFiles is set.
    /// </summary>
    private static async Task<SlimFileSystemInfo[]?> GetServerFileSystemInfosAsync(int serverId, string path, bool includeFiles)
    {
        using var agent = BuildMasterAgent.Create(serverId);
        var agentInstance = agent.GetService<IFileOperationsExecuter>();

        if (agentInstance == null)
        {
            return null;
        }

        var entries = await agentInstance.GetFileSystemInfosAsync(path, MaskingContext.Default);
        return entries.Where(e => includeFiles || e is SlimDirectoryInfo).ToArray();
    }

    /// <summary>
    /// Returns true at the first task the user holds. Unscoped entries are checked without a
    /// server, and server-scoped ones are checked for serverId. Returns false only after every
    /// entry fails.
    /// </summary>
    private static bool GrantedAtLeastViewAccess(int serverId)
    {
        foreach (var (task, isServerScoped) in tasks)
        {
            if (isServerScoped)
            {
                if (WebUserContext.CanPerformTask(task, serverId: serverId)) return true;
            }
            else
            {
                if (WebUserContext.CanPerformTask(task)) return true;
            }
        }
        return false;
    }

    [CanonicalUrl("/_h/file-browser/servers")]
    public sealed class ServerListHandler : SimpleAsyncHandler
    {
        protected override string ResponseContentType => "application/json";

        protected override async Task ProcessRequestAsync(AhHttpContext context)
        {
            var servers = await DB.Servers_GetServersAsync();
            var response = servers
                .Select(s => new
                {
                    id = s.Server_Id,
                    name = s.Server_Name
                });

            JsonSerializer.CreateDefault().Serialize(context.Response.Output, response);
        }
    }
}
