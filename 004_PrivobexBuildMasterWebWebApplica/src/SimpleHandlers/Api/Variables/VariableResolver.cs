/*
 * Maps scope ids to names, and scope names to ids, for servers, roles, environments, applications
 * and application groups. Each table is built on first use and reused for the resolver's lifetime.
 * Applications come from ApplicationCache; the other kinds come from the given database context.
 * Name lookups return null for missing or unknown ids, while ResolveScopedVariable refuses unknown
 * names with a 400.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Variables;

/// <summary>
/// Turns the scope names of the variables API into ids and back, reading each kind of scope once through the
/// handler's database context.
/// </summary>
internal sealed class VariableResolver
{
    /// <summary>
    /// Each Lazy builds its id-to-name dictionary on first access, so scopes that are never asked
    /// about are never read.
    /// </summary>
    private readonly Lazy<Dictionary<int, string>> servers;
    private readonly Lazy<Dictionary<int, string>> roles;
    private readonly Lazy<Dictionary<int, string>> environments;
    private readonly Lazy<Dictionary<int, string>> applications;
    private readonly Lazy<Dictionary<int, string>> applicationGroups;

    public VariableResolver(DB.Context db)
    {
        this.servers = new(() => db.Servers_GetServers(true).ToDictionary(s => s.Server_Id, s => s.Server_Name));
        this.roles = new(() => db.ServerRoles_GetServerRoles().ToDictionary(r => r.ServerRole_Id, r => r.ServerRole_Name));
        this.environments = new(() => db.Environments_GetEnvironments().ToDictionary(e => e.Environment_Id, e => e.Environment_Name));
        this.applications = new(() => ApplicationCache.GetApplications(true).ToDictionary(a => a.Application_Id, a => a.Application_Name));
        this.applicationGroups = new(() => db.ApplicationGroups_GetApplicationGroups().ToDictionary(g => g.ApplicationGroup_Id, g => g.ApplicationGroup_Name));
    }

    public string GetServerName(int? id) => Name(this.servers, id);
    public string GetRoleName(int? id) => Name(this.roles, id);
    public string GetEnvironmentName(int? id) => Name(this.environments, id);
    public string GetApplicationName(int? id) => Name(this.applications, id);
    public string GetApplicationGroupName(int? id) => Name(this.applicationGroups, id);

    /// <summary>
    /// The variable with its scope names turned into ids; a name that matches nothing is refused with a 400.
    /// </summary>
    public ResolvedVariable ResolveScopedVariable(ScopedVariableJsonModel model)
    {
        // A null model and an empty name both get the same 400.
        if (model == null || string.IsNullOrEmpty(model.Name))
            throw new HttpException(400, "A variable name is required.");

        return new ResolvedVariable(
            model.Name,
            Id(this.servers, model.Server, "server"),
            Id(this.roles, model.ServerRole, "role"),
            Id(this.environments, model.Environment, "environment"),
            Id(this.applications, model.Application, "application"),
            Id(this.applicationGroups, model.ApplicationGroup, "application group")
        );
    }

    /// <summary>
    /// A null id and an id absent from the table both give null.
    /// </summary>
    private static string Name(Lazy<Dictionary<int, string>> names, int? id) => id is int i ? names.Value.GetValueOrDefault(i) : null;

    private static int? Id(Lazy<Dictionary<int, string>> names, string name, string kind)
    {
        // An empty or null name means the variable has no scope of this kind.
        if (string.IsNullOrEmpty(name))
            return null;

        // A linear scan that compares names without regard to case; the first match wins. For
        // example, "prod" finds a scope named "Prod".
        foreach (var (id, n) in names.Value)
        {
            if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                return id;
        }

        throw new HttpException(400, $"The {kind} \"{name}\" was not found.");
    }
}
