/*
 * Serves an HTTP API under /api/infrastructure that lists, creates, updates or deletes servers,
 * environments and roles. The path after the prefix is split into entry-type, action-type and an
 * optional entry-name. After the API-key and privilege checks, one database transaction loads the
 * full infrastructure snapshot. List output is built from that snapshot, and the Entry subclasses
 * use it to turn names into ids. Create, update and delete go through Entry.Get, which picks a
 * subclass by entry-type and deserializes the JSON body into its model; errors thrown inside the
 * action become 422 responses, and the commit is reached only when nothing throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Infrastructure;

[CanonicalRegexUrl]
internal sealed partial class InfrastructureApiHandler : BuildMasterApiKeySecuredHandler, IPageFreeRegexHandler
{
    /// <summary>
    /// The pattern is anchored only at the start, so any path beginning with this prefix is routed
    /// here and the remaining segments are validated by ProcessRequestAsync.
    /// </summary>
    [GeneratedRegex("^/api/infrastructure")]
    public static partial Regex UrlRegex();

    /// <summary>
    /// The regex match is not used; each request gets a fresh handler with no per-request state
    /// carried over.
    /// </summary>
    static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new InfrastructureApiHandler();

    protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
    {
        // Two separate 403 cases: no key text was sent at all, or key text was sent but did not
        // resolve to a stored key.
        if (string.IsNullOrEmpty(apiKey.KeyText))
            throw new HttpException(403, "An API key is required to view or update infrastructure.");
        else if (apiKey.Key == null)
            throw new HttpException(403, "The specified API key was not found in the system.");

        // Example: "/api/infrastructure/servers/update/web%2001" leaves
        // "/servers/update/web%2001", which is trimmed and split into ["servers", "update", "web
        // 01"]. Unescaping runs on each segment after the split.
        var parts = context.Request.Url.AbsolutePath
            .Substring("/api/infrastructure".Length)
            .Trim('/')
            .Split('/')
            .Select(Uri.UnescapeDataString)
            .ToArray();

        // Two segments means no entry-name and three means one is present; more than three is
        // rejected.
        if (parts.Length == 0)
            throw new HttpException(400, "Missing \"entry-type\" in URL.");
        else if (parts.Length == 1)
            throw new HttpException(400, "Missing \"action-type\" in URL.");
        else if (parts.Length > 3)
            throw new HttpException(400, "Unexpected arguments following \"entry-name\" in URL.");

        var entryType = parts[0];
        var actionType = parts[1];
        var entryName = parts.Length > 2 ? parts[2] : null;

        // The type and action are compared case-insensitively everywhere, so "LIST" is treated the
        // same as "list" here.
        if (string.Equals(actionType, "list", StringComparison.OrdinalIgnoreCase) && entryName != null)
            throw new HttpException(400, "The \"entry-name\" argument is not valid for a list action.");

        // The privilege check runs after HandleUserImpersonation, so it applies to whatever user
        // context that call sets up for this API key.
        HandleUserImpersonation(context, apiKey.Key);
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure);

        using (var db = new DB.Context())
        {
            // All reads and writes for the request share this transaction, and CommitTransaction
            // at the end of the block is reached only if no exception escaped.
            db.BeginTransaction();

            // The snapshot is loaded once, before any change. Every name lookup in the Entry
            // classes (duplicates, parents, environment and role ids) reads this in-memory model
            // rather than querying the database again.
            var inf = await db.Infrastructure_GetInfrastructureAsync();
            var ai = new AllInfrastructureJsonModel(inf);

            if (string.Equals(actionType, "list", StringComparison.OrdinalIgnoreCase))
            {
                StandardApiHandler.EnsureMethod(context, "GET", "POST");

                // Listing needs this key flag in addition to the ManageInfrastructure privilege
                // checked above.
                if (!((ApiKey)apiKey.Key).CanViewInfrastructure)
                    throw new HttpException(403, "The specified API key does not permit viewing infrastructure.");

                // "all" returns the whole model, and the other three return a single collection.
                // An unrecognised type maps to null so the check below can reject it.
                object result = entryType.ToLowerInvariant() switch
                {
                    "servers" => ai.Servers,
                    "environments" => ai.Environments,
                    "roles" => ai.Roles,
                    "all" => ai,
                    _ => null
                };

                if (result == null)
                    throw new HttpException(400, "Invalid \"entry-type\" in URL.");

                context.Response.ContentType = "application/json";

                // leaveOpen is true so disposing the writer flushes the JSON without closing the
                // logged output stream.
                using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true))
                    new JsonSerializer().Serialize(writer, result);
            }
            else if (string.Equals(actionType, "create", StringComparison.OrdinalIgnoreCase))
            {
                StandardApiHandler.EnsureMethod(context, "POST", "PUT");

                if (!((ApiKey)apiKey.Key).CanUpdateInfrastructure)
                    throw new HttpException(403, "The specified API key does not permit creating or updating infrastructure.");

                // The body is read as UTF-8 JSON and deserialized into the entry's model inside
                // Entry.Get.
                var reader = new JsonTextReader(new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding));
                // Entry.Get runs outside the try block, so an invalid entry-type keeps its 400
                // status instead of being turned into a 422.
                var entry = Entry.Get(entryType, entryName, ai, reader, db);

                try
                {
                    await entry.CreateAsync();
                }
                catch (Exception ex)
                {
                    // Every failure inside the action, including HttpExceptions it throws itself,
                    // is reported as 422 with the original message.
                    throw new HttpException(422, ex.Message);
                }

                // Create answers 201 with no body; update and delete answer 200.
                context.Response.StatusCode = 201;
            }
            else if (string.Equals(actionType, "update", StringComparison.OrdinalIgnoreCase))
            {
                StandardApiHandler.EnsureMethod(context, "POST", "PUT");

                if (!((ApiKey)apiKey.Key).CanUpdateInfrastructure)
                    throw new HttpException(403, "The specified API key does not permit creating or updating infrastructure.");

                var reader = new JsonTextReader(new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding));
                var entry = Entry.Get(entryType, entryName, ai, reader, db);

                try
                {
                    await entry.UpdateAsync();
                }
                catch (Exception ex)
                {
                    throw new HttpException(422, ex.Message);
                }

                context.Response.StatusCode = 200;
            }
            else if (string.Equals(actionType, "delete", StringComparison.OrdinalIgnoreCase))
            {
                StandardApiHandler.EnsureMethod(context, "POST", "DELETE");

                if (!((ApiKey)apiKey.Key).CanUpdateInfrastructure)
                    throw new HttpException(403, "The specified API key does not permit deleting infrastructure.");

                // Delete reads no body and needs a name to find the entry in the snapshot.
                if (string.IsNullOrEmpty(entryName))
                    throw new HttpException(400, "Missing entry-name.");

                // With a null reader, Entry.Get fills Data with a default instance of the model
                // type.
                var entry = Entry.Get(entryType, entryName, ai, null, db);

                try
                {
                    // DeleteAsync does nothing when the name is not in the snapshot, so deleting
                    // an unknown entry still returns 200.
                    await entry.DeleteAsync();
                }
                catch (Exception ex)
                {
                    throw new HttpException(422, ex.Message);
                }

                context.Response.StatusCode = 200;
            }
            else
            {
                throw new HttpException(400, "Invalid action-type.");
            }

            db.CommitTransaction();
        }
    }

    /// <summary>
    /// The private constructor means only the nested Environment, Role and Server classes can
    /// derive from Entry. Their state is filled in only by Get, so instances must come from Get
    /// before any action is called.
    /// </summary>
    private abstract class Entry
    {
        private DB.Context db;

        private Entry()
        {
        }

        public AllInfrastructureJsonModel Infrastructure { get; private set; }
        public string Name { get; private set; }
        public object Data { get; private set; }

        /// <summary>
        /// Tells Get which JSON model to deserialize the body into and which type to instantiate
        /// when there is no body.
        /// </summary>
        public abstract Type DataType { get; }

        /// <summary>
        /// Example: entryType "Roles" is lowercased to "roles" and yields a Role whose Data is a
        /// RoleJsonModel read from the body. Any other type throws 400.
        /// </summary>
        public static Entry Get(string entryType, string entryName, AllInfrastructureJsonModel allInfrastructure, JsonTextReader reader, DB.Context db)
        {
            Entry entry = entryType.ToLowerInvariant() switch
            {
                "servers" => new Server(),
                "environments" => new Environment(),
                "roles" => new Role(),
                _ => null
            };

            if (entry == null)
                throw new HttpException(400, "Invalid entry-type.");

            entry.db = db;
            entry.Name = entryName;
            entry.Infrastructure = allInfrastructure;

            if (reader != null)
                entry.Data = new JsonSerializer().Deserialize(reader, entry.DataType);

            // Deserializing an empty body gives null, so this fallback ensures the actions can
            // always cast and read Data.
            entry.Data ??= Activator.CreateInstance(entry.DataType);

            return entry;
        }

        public abstract Task CreateAsync();
        public abstract Task UpdateAsync();
        public abstract Task DeleteAsync();

        public sealed class Environment : Entry
        {
            public override Type DataType => typeof(EnvironmentJsonModel);

            public override async Task CreateAsync()
            {
                // The duplicate check is case-insensitive against the snapshot, so "Prod" collides
                // with an existing "prod".
                if (this.Infrastructure.Environments.Any(e => string.Equals(e.Name, this.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new HttpException(422, "Environment " + this.Name + " already exists.");

                var data = (EnvironmentJsonModel)this.Data;

                EnvironmentJsonModel parentEnv = null;
                if (!string.IsNullOrEmpty(data.ParentEnvironmentName))
                {
                    parentEnv = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, data.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase))
                        ?? throw new HttpException(422, "Parent environment " + data.ParentEnvironmentName + " does not exist.");
                }

                // A null id argument makes the call create a new environment. The id it returns is
                // stored in data.Id before SetVariablesAsync, which uses it to attach the
                // variables to this environment.
                data.Id = (await this.db.Environments_CreateOrUpdateEnvironmentAsync(
                    this.Name,
                    null,
                    parentEnv?.Id,
                    null,
                    null
                ).ConfigureAwait(false)).Value;

                await SetVariablesAsync().ConfigureAwait(false);
            }

            public override async Task UpdateAsync()
            {
                var existing = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                    throw new HttpException(422, "Environment " + this.Name + " does not exist.");

                var data = (EnvironmentJsonModel)this.Data;
                // Copying the existing id into the model lets SetVariablesAsync scope variables to
                // the environment being updated.
                data.Id = existing.Id;

                EnvironmentJsonModel parentEnv = null;
                if (!string.IsNullOrEmpty(data.ParentEnvironmentName))
                {
                    // Naming itself as parent is rejected before the parent lookup.
                    if (string.Equals(this.Name, data.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase))
                        throw new HttpException(422, "Environment cannot be its own parent.");

                    parentEnv = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, data.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase))
                        ?? throw new HttpException(422, "Parent environment " + data.ParentEnvironmentName + " does not exist.");
                }

                // ParentEnvironmentSet separates an omitted parent from an explicit one. If the
                // parent was sent, its resolved id is used, and an empty name clears the parent
                // (null). If it was omitted, the current parent is looked up again by name in the
                // snapshot so it is kept.
                var parentEnvId = data.ParentEnvironmentSet
                    ? parentEnv?.Id
                    : this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, existing.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase))?.Id;

                // Passing existing.Id makes this an update of that environment rather than a new
                // one.
                await this.db.Environments_CreateOrUpdateEnvironmentAsync(
                    this.Name,
                    null,
                    parentEnvId,
                    null,
                    existing.Id
                ).ConfigureAwait(false);

                await SetVariablesAsync().ConfigureAwait(false);
            }
            public override async Task DeleteAsync()
            {
                var existing = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    await this.db.Environments_DeleteEnvironmentAsync(existing.Id).ConfigureAwait(false);
                }
            }

            /// <summary>
            /// Each variable in the body is created or updated, with the environment id in the
            /// environment position of the call. Values are stored as UTF-8 bytes. Variables not in
            /// the body are not touched here.
            /// </summary>
            private async Task SetVariablesAsync()
            {
                var data = (EnvironmentJsonModel)this.Data;
                if (data.Variables != null)
                {
                    foreach (var variable in data.Variables)
                    {
                        await this.db.Variables_CreateOrUpdateVariableAsync(
                            variable.Key,
                            variable.Value.TypeCode,
                            PrivobexLib.UTF8Encoding.GetBytes(variable.Value.Value),
                            data.Id,
                            null,
                            null,
                            null,
                            null,
                            (Privobex.Data.YNIndicator)variable.Value.Sensitive,
                            (Privobex.Data.YNIndicator)false,
                            null
                        ).ConfigureAwait(false);
                    }
                }
            }
        }
        public sealed class Role : Entry
        {
            public override Type DataType => typeof(RoleJsonModel);

            public override async Task CreateAsync()
            {
                // The same case-insensitive duplicate rule as environments, checked against the
                // snapshot's roles.
                if (this.Infrastructure.Roles.Any(r => string.Equals(r.Name, this.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new HttpException(422, "Role " + this.Name + " already exists.");

                var data = (RoleJsonModel)this.Data;

                // A null id creates the role. The returned id is kept in data.Id for the variable
                // calls that follow.
                data.Id = (await this.db.ServerRoles_CreateOrUpdateServerRoleAsync(this.Name, null, null).ConfigureAwait(false)).Value;

                await SetVariablesAsync().ConfigureAwait(false);
                await SetServersAsync().ConfigureAwait(false);
            }
            public override async Task UpdateAsync()
            {
                // The role is found by the URL name; an unknown name fails with 422, which the
                // caller passes through unchanged.
                var existing = this.Infrastructure.Roles.FirstOrDefault(r => string.Equals(r.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                    throw new HttpException(422, "Role " + this.Name + " does not exist.");

                var data = (RoleJsonModel)this.Data;
                data.Id = existing.Id;

                // The role's name is passed as well as its id; existing.Id selects which row is
                // updated.
                await this.db.ServerRoles_CreateOrUpdateServerRoleAsync(this.Name, null, existing.Id).ConfigureAwait(false);

                await SetVariablesAsync().ConfigureAwait(false);
                await SetServersAsync().ConfigureAwait(false);
            }
            public override async Task DeleteAsync()
            {
                var existing = this.Infrastructure.Roles.FirstOrDefault(r => string.Equals(r.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    await this.db.ServerRoles_DeleteServerRoleAsync(existing.Id).ConfigureAwait(false);
                }
            }

            private Task SetServersAsync()
            {
                return Task.CompletedTask;
            }
            /// <summary>
            /// The same upsert loop as for environments, but the role id goes in the role position
            /// of the call.
            /// </summary>
            private async Task SetVariablesAsync()
            {
                var data = (RoleJsonModel)this.Data;
                if (data.Variables != null)
                {
                    foreach (var variable in data.Variables)
                    {
                        await this.db.Variables_CreateOrUpdateVariableAsync(
                            variable.Key,
                            variable.Value.TypeCode,
                            PrivobexLib.UTF8Encoding.GetBytes(variable.Value.Value),
                            null,
                            data.Id,
                            null,
                            null,
                            null,
                            (Privobex.Data.YNIndicator)variable.Value.Sensitive,
                            (Privobex.Data.YNIndicator)false,
                            null
                        ).ConfigureAwait(false);
                    }
                }
            }
        }
        public sealed class Server : Entry
        {
            public override Type DataType => typeof(ServerJsonModel);

            public override async Task CreateAsync()
            {
                // The duplicate check uses the URL name, even though a name in the body can be
                // used when saving below.
                if (this.Infrastructure.Servers.Any(s => string.Equals(s.Name, this.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new HttpException(422, "Server " + this.Name + " already exists.");

                var data = (ServerJsonModel)this.Data;

                // A Name in the body takes precedence over the URL name. On update, this renames
                // the server that the URL name identified. A missing Active value is passed as
                // null rather than as false.
                data.Id = (await this.db.Servers_CreateOrUpdateServerAsync(
                    data?.Name ?? this.Name,
                    data.GetAgentXml(),
                    data.Active is bool active ? (Privobex.Data.YNIndicator)active : (Privobex.Data.YNIndicator?)null,
                    null,
                    GetEnvironmentsCsv(),
                    GetRolesCsv(),
                    null,
                    null
                ).ConfigureAwait(false)).Value;

                await SetVariablesAsync().ConfigureAwait(false);

                // After the server is saved, the "Server Checker" executer is started through the
                // service messenger.
                BuildMasterServiceMessenger.RunExecuter("Server Checker");
            }
            public override async Task UpdateAsync()
            {
                var existing = this.Infrastructure.Servers.FirstOrDefault(s => string.Equals(s.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                    throw new HttpException(422, "Server " + this.Name + " does not exist.");

                var data = (ServerJsonModel)this.Data;
                data.Id = existing.Id;

                // Called before GetAgentXml, so whatever it takes from the existing server is
                // reflected in the agent XML that is saved.
                data.SetDefaultAgentConfig(existing);

                // Environment and role lists are resolved from names to ids here. An unknown name
                // throws 422 before the save completes.
                await this.db.Servers_CreateOrUpdateServerAsync(
                    data?.Name ?? this.Name,
                    data.GetAgentXml(),
                    data.Active is bool active ? (Privobex.Data.YNIndicator)active : (Privobex.Data.YNIndicator?)null,
                    null,
                    GetEnvironmentsCsv(),
                    GetRolesCsv(),
                    null,
                    existing.Id
                ).ConfigureAwait(false);

                await SetVariablesAsync().ConfigureAwait(false);

                BuildMasterServiceMessenger.RunExecuter("Server Checker");
            }
            public override async Task DeleteAsync()
            {
                var existing = this.Infrastructure.Servers.FirstOrDefault(s => string.Equals(s.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    await this.db.Servers_DeleteServerAsync(existing.Id).ConfigureAwait(false);
                }
            }

            /// <summary>
            /// The same upsert loop, with the server id in the server position of the variable
            /// call.
            /// </summary>
            private async Task SetVariablesAsync()
            {
                var data = (ServerJsonModel)this.Data;
                if (data.Variables != null)
                {
                    foreach (var variable in data.Variables)
                    {
                        await this.db.Variables_CreateOrUpdateVariableAsync(
                            variable.Key,
                            variable.Value.TypeCode,
                            PrivobexLib.UTF8Encoding.GetBytes(variable.Value.Value),
                            null,
                            null,
                            data.Id,
                            null,
                            null,
                            (Privobex.Data.YNIndicator)variable.Value.Sensitive,
                            (Privobex.Data.YNIndicator)false,
                            null
                        ).ConfigureAwait(false);
                    }
                }
            }
            /// <summary>
            /// Example: Environments ["Prod", "test"] resolving to ids 3 and 7 gives "3,7". A
            /// missing list gives null, while an empty array gives "", so the two reach the
            /// database call as different values. Any unknown name fails the request with 422.
            /// </summary>
            private string GetEnvironmentsCsv()
            {
                var data = (ServerJsonModel)this.Data;
                if (data.Environments == null)
                    return null;

                var ids = new List<int>(data.Environments.Length);
                foreach (var name in data.Environments)
                {
                    var env = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new HttpException(422, "Unknown environment: " + name);
                    ids.Add(env.Id);
                }

                return string.Join(",", ids);
            }
            /// <summary>
            /// Works the same as GetEnvironmentsCsv but resolves names against the snapshot's
            /// roles. It returns null when Roles is absent.
            /// </summary>
            private string GetRolesCsv()
            {
                var data = (ServerJsonModel)this.Data;
                if (data.Roles == null)
                    return null;

                var ids = new List<int>(data.Roles.Length);
                foreach (var name in data.Roles)
                {
                    var env = this.Infrastructure.Roles.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new HttpException(422, "Unknown role: " + name);
                    ids.Add(env.Id);
                }

                return string.Join(",", ids);
            }
        }
    }
}
