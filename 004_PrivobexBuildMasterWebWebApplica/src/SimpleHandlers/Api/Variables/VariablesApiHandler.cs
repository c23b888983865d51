/*
 * Serves a REST-style JSON API for reading, writing and deleting configuration variables at the
 * global level, at any combination of five infrastructure and application scopes, and on
 * individual releases and builds. A request first passes the API-key checks and user impersonation
 * in ProcessRequestAsync. Then the first of five path regexes that matches sends it to a
 * scope-specific Process*Async method. Most of those methods open a database context and one
 * transaction, resolve the target entity by name, check privileges, then branch on the HTTP method
 * and the optional variable name. A bulk POST or PUT replaces the whole set at its target: it
 * upserts every variable in the body and deletes the rest. GetVariableInfo, VariableInfo and
 * WriteVariables share a single JSON shape, so a collection GET can be posted back unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Privobex.PrivobexLib;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Variables
{
    [CanonicalRegexUrl]
    internal sealed partial class VariablesApiHandler : BuildMasterApiKeySecuredHandler, IPageFreeRegexHandler
    {
        /// <summary>
        /// Prefix pattern for the whole API, anchored at the start of the path; unlike the routing
        /// patterns below it is public and has no options, so it matches case-sensitively.
        /// </summary>
        [GeneratedRegex(@"^/api/variables/")]
        public static partial Regex UrlRegex();
        /// <summary>
        /// Matches "/api/variables/global" for the whole global collection, or
        /// "/api/variables/global/Name" for one variable; group 1 is left unmatched when no name
        /// follows.
        /// </summary>
        [GeneratedRegex($"/api/variables/global(/(?<1>[^/]+))?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex GlobalRegex();
        /// <summary>
        /// Only the literal endpoints "all" and "single" match, in any letter case because of
        /// IgnoreCase; any other word after "scoped/" fails here and may fall through to
        /// EntityRegex.
        /// </summary>
        [GeneratedRegex($"/api/variables/scoped/(?<1>all|single)$", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex ScopedRegex();
        /// <summary>
        /// Groups 1 and 2 take the application name and release number. The optional tail accepts a
        /// trailing slash with no name, so "/api/variables/releases/App/1.0/" still addresses the
        /// whole collection.
        /// </summary>
        [GeneratedRegex($"/api/variables/releases/(?<1>[^/]+)/(?<2>[^/]+)(/(?<3>[^/]+)?)?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex ReleasesRegex();
        /// <summary>
        /// ExplicitCapture stops the "(builds|packages)" alternation from capturing, so both words
        /// route identically and the groups hold application, release number, build number and an
        /// optional variable name.
        /// </summary>
        [GeneratedRegex($"/api/variables/(builds|packages)/(?<1>[^/]+)/(?<2>[^/]+)/(?<3>[^/]+)(/(?<4>[^/]+)?)?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex BuildsRegex();
        /// <summary>
        /// This is the most general pattern: any two-segment path such as "global/X", "scoped/all"
        /// or "releases/App/1.0" would also match it, which is why it is tried last.
        /// </summary>
        [GeneratedRegex($"/api/variables/(?<1>[^/]+)/(?<2>[^/]+)(/(?<3>[^/]+)?)?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex EntityRegex();

        /// <summary>
        /// Ignores the match and returns a new handler for each request; the handler keeps no
        /// per-request fields, and all routing happens again in ProcessRequestAsync.
        /// </summary>
        static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) { return new VariablesApiHandler(); }

        protected async override Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            // An empty key text is rejected before the key object is inspected; then a key that is
            // missing, or that lacks AllowVariablesManagementApi, is refused, both with 403.
            if (string.IsNullOrEmpty(apiKey.KeyText))
                throw new HttpException(403, "An API key is required to manage variables.");
            if (apiKey.Key == null || !apiKey.Key.AllowVariablesManagementApi)
                throw new HttpException(403, "The specified API key does not permit access to the Variables API.");

            // Impersonation runs after the key checks and before any routing, so every
            // ValidatePrivileges call in the handlers below comes after it.
            HandleUserImpersonation(context, apiKey.Key);

            var method = context.Request.HttpMethod;

            // Set once for every route, so it also applies to single-variable GETs, which write
            // the stored raw bytes instead of JSON.
            context.Response.ContentType = "application/json";

            // Patterns are tried from most to least specific; moving EntityRegex earlier would
            // make paths like "global/X" or "releases/App/1.0" parse as an entity type and name.
            var match = GlobalRegex().Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                // An unmatched optional group yields an empty Value, so "/api/variables/global"
                // produces an empty name, which ProcessGlobalAsync treats as the whole collection.
                var variableName = Uri.UnescapeDataString(match.Groups[1].Value ?? string.Empty);
                await this.ProcessGlobalAsync(method, context.Request.InputStream, output, variableName);
                return;
            }

            match = ScopedRegex().Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                var endpoint = Uri.UnescapeDataString(match.Groups[1].Value ?? string.Empty);
                // ScopedRegex admits only "all" or "single", so one of these two branches runs for
                // any path that reached this point.
                if (string.Equals(endpoint, "all", StringComparison.OrdinalIgnoreCase))
                {
                    await this.ProcessScopedAllAsync(method, context.Request.InputStream, output);
                }
                else if (string.Equals(endpoint, "single", StringComparison.OrdinalIgnoreCase))
                {
                    await this.ProcessScopedSingleAsync(method, context.Request.InputStream, output);
                }
                else
                {
                    throw new HttpException(404, "Invalid URL endpoint.");
                }

                return;
            }

            match = ReleasesRegex().Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                // Application and release number are unescaped separately, so an encoded slash
                // such as "%2F" inside a name stays in one segment during matching and becomes "/"
                // only afterwards.
                var applicationName = Uri.UnescapeDataString(match.Groups[1].Value);
                var releaseNumber = Uri.UnescapeDataString(match.Groups[2].Value);
                var variableName = Uri.UnescapeDataString(match.Groups[3].Value ?? string.Empty);
                await this.ProcessReleasesAsync(method, context.Request.InputStream, output, applicationName, releaseNumber, variableName);
                return;
            }

            match = BuildsRegex().Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                var applicationName = Uri.UnescapeDataString(match.Groups[1].Value);
                var releaseNumber = Uri.UnescapeDataString(match.Groups[2].Value);
                var buildNumber = Uri.UnescapeDataString(match.Groups[3].Value);
                // Group 4 is optional; an empty variable name makes ProcessBuildsAsync work on all
                // of the build's variables.
                var variableName = Uri.UnescapeDataString(match.Groups[4].Value ?? string.Empty);
                await this.ProcessBuildsAsync(method, context.Request.InputStream, output, applicationName, releaseNumber, buildNumber, variableName);
                return;
            }

            match = EntityRegex().Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                // The entity type is taken as written, without unescaping, and ProcessEntityAsync
                // compares it against fixed words, ignoring case.
                var entityType = match.Groups[1].Value;
                var entityName = Uri.UnescapeDataString(match.Groups[2].Value);
                var variableName = Uri.UnescapeDataString(match.Groups[3].Value ?? string.Empty);
                await this.ProcessEntityAsync(method, context.Request.InputStream, output, entityType, entityName, variableName);
                return;
            }

            // Reached only when none of the five patterns matched the path.
            throw new HttpException(404, "Invalid URL endpoint.");
        }

        /// <summary>
        /// Global scope means all five scope ids are null. Every method, including GET, requires
        /// Variables_ManageGlobalVariables.
        /// </summary>
        private async Task ProcessGlobalAsync(string httpMethod, Stream input, LoggedResponseStream output, string variableName)
        {
            // The privilege check runs before the HTTP method is examined, so it applies even to
            // requests that end in 405.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Variables_ManageGlobalVariables, null, null, null, null);

            if (httpMethod == "GET")
            {
                // All global variables are loaded and then filtered in memory with a
                // case-insensitive name comparison, so "/global/foo" finds a variable stored as
                // "Foo".
                var allVars = DB.Context.Default.Variables_GetVariablesForScope(null, null, null, null, null);
                if (string.IsNullOrEmpty(variableName))
                {
                    WriteVariables(allVars, output);
                }
                else
                {
                    var variable = allVars.FirstOrDefault(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase));
                    if (variable == null)
                        throw new HttpException(404, "Global variable not found.");
                    // The stored value bytes go out as they are, without JSON quoting, even though
                    // the content type is JSON.
                    await output.WriteAsync(variable.Variable_Value, 0, variable.Variable_Value.Length);
                }
            }
            else if (httpMethod == "POST" || httpMethod == "PUT")
            {
                // delete all variables when no variable name is supplied and body contains no values
                if (string.IsNullOrEmpty(variableName))
                {
                    // Keys compare ignoring case, so a body with both "Foo" and "foo" fails with
                    // 400 even though JSON treats them as distinct properties.
                    var varMap = new Dictionary<string, VariableInfo>(StringComparer.OrdinalIgnoreCase);
                    using (var reader = new StreamReader(input, UTF8Encoding, true, 1024, true))
                    using (var jsonReader = new JsonTextReader(reader))
                    {
                        // JObject.Load needs the body to be one JSON object whose property names
                        // are variable names and whose values are strings or value objects.
                        var jsonObj = JObject.Load(jsonReader);
                        foreach (var kvp in jsonObj.Properties())
                        {
                            var v = GetVariableInfo(kvp);
                            if (varMap.ContainsKey(v.Name))
                                throw new HttpException(400, $"Variable {v.Name} was specified more than once.");
                            varMap.Add(v.Name, v);
                        }

                        // Every name and value is validated in the loop above before this context
                        // is opened, so a bad entry ends the request before any database write.
                        using (var db = new DB.Context())
                        {
                            db.BeginTransaction();
                            foreach (var v in varMap.Values)
                                await db.Variables_CreateOrUpdateVariableAsync(
                                    v.Name,
                                    v.ValueTypeCode,
                                    v.ValueBytes,
                                    Environment_Id: null,
                                    ServerRole_Id: null,
                                    Server_Id: null,
                                    ApplicationGroup_Id: null,
                                    Application_Id: null,
                                    Sensitive_Indicator: v.Sensitive,
                                    EvaluateVariables_Indicator: v.Evaluate
                                );

                            // delete variables not included in request body
                            var allVars = await db.Variables_GetVariablesForScopeAsync(null, null, null, null, null); // only need global
                            // Worked example: stored A, B and C with body {"A":"1","D":"2"}
                            // updates A, creates D, then deletes B and C; an empty body {} removes
                            // every global variable.
                            var variablesToRemove = allVars.Where(v => !varMap.ContainsKey(v.Variable_Name)).ToList();
                            foreach (var v in variablesToRemove)
                                await db.Variables_DeleteVariableAsync(v.Variable_Id);
                            // The commit is reached only after all upserts and deletions have
                            // finished without throwing.
                            db.CommitTransaction();
                        }
                    }
                }
                else
                {
                    // With a name in the path the raw request body, decoded as UTF-8, becomes the
                    // value; it is not parsed as JSON, so Sensitive and Evaluate stay false.
                    string value;
                    using (var reader = new StreamReader(input, UTF8Encoding, true, 1024, true))
                    {
                        value = reader.ReadToEnd();
                    }
                    var v = GetVariableInfo(variableName, value);
                    // Unlike the bulk branch, this single write goes through the static DB helper
                    // without opening an explicit transaction.
                    DB.Variables_CreateOrUpdateVariable(v.Name, v.ValueTypeCode, v.ValueBytes, null, null, null, null, null, v.Sensitive, v.Evaluate);
                }
            }
            else if (httpMethod == "DELETE")
            {
                if (string.IsNullOrEmpty(variableName))
                {
                    // A DELETE without a name never clears the collection; clearing requires a
                    // POST or PUT with an empty object.
                    throw new HttpException(400, "Missing variable name.");
                }
                else
                {
                    using (var db = new DB.Context())
                    {
                        db.BeginTransaction();
                        var allVars = await db.Variables_GetVariablesForScopeAsync(null, null, null, null, null);
                        // Matching ignores case; when no variable matches, nothing is deleted and
                        // the request still ends without an error.
                        var deleteTarget = allVars.Where(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (deleteTarget != null)
                        {
                            await db.Variables_DeleteVariableAsync(deleteTarget.Variable_Id);
                        }
                        db.CommitTransaction();
                    }
                }
            }
            else
            {
                // Only GET, POST, PUT and DELETE are handled, and method names compare
                // case-sensitively.
                throw new HttpException(405, "Method not supported.");
            }
        }

        private async Task ProcessScopedAllAsync(string httpMethod, Stream input, LoggedResponseStream output)
        {
            // The scoped endpoints reuse the global-variable privilege rather than checking each
            // entity's own privilege.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Variables_ManageGlobalVariables, null, null, null, null);
            if (httpMethod == "GET")
            {
                using (var db = new DB.Context())
                {
                    var resolver = new VariableResolver(db);

                    // The final true leaves the response stream open when the writer is disposed,
                    // and disposing the writer flushes the JSON into it.
                    using (var writer = new StreamWriter(output, UTF8Encoding, 16, true))
                    using (var jsonWriter = new JsonTextWriter(writer))
                    {
                        jsonWriter.WriteStartArray();
                        foreach (var v in db.Variables_GetVariables().ToList())
                        {
                            var serverName = resolver.GetServerName(v.Server_Id);
                            var environmentName = resolver.GetEnvironmentName(v.Environment_Id);
                            var roleName = resolver.GetRoleName(v.ServerRole_Id);
                            var appName = resolver.GetApplicationName(v.Application_Id);
                            var groupName = resolver.GetApplicationGroupName(v.ApplicationGroup_Id);

                            // A row is skipped when all five resolved names are null, so each
                            // array element names at least one scope and global variables are left
                            // out.
                            if ((serverName ?? environmentName ?? roleName ?? appName ?? groupName) == null)
                                continue;

                            jsonWriter.WriteStartObject();
                            jsonWriter.WritePropertyName("name"); jsonWriter.WriteValue(v.Variable_Name);
                            // Values are decoded from their stored UTF-8 bytes, the reverse of
                            // VariableInfo.ValueBytes.
                            jsonWriter.WritePropertyName("value"); jsonWriter.WriteValue(UTF8Encoding.GetString(v.Variable_Value));
                            jsonWriter.WritePropertyName("sensitive"); jsonWriter.WriteValue((bool)v.Sensitive_Indicator);
                            jsonWriter.WritePropertyName("evaluate"); jsonWriter.WriteValue((bool)v.EvaluateVariables_Indicator);

                            jsonWriter.WritePropertyName("server"); jsonWriter.WriteValue(serverName);
                            jsonWriter.WritePropertyName("role"); jsonWriter.WriteValue(roleName);
                            jsonWriter.WritePropertyName("environment"); jsonWriter.WriteValue(environmentName);
                            jsonWriter.WritePropertyName("application"); jsonWriter.WriteValue(appName);
                            jsonWriter.WritePropertyName("applicationGroup"); jsonWriter.WriteValue(groupName);

                            jsonWriter.WriteEndObject();
                        }
                        jsonWriter.WriteEndArray();
                    }
                }
            }
            else if (httpMethod == "POST" || httpMethod == "PUT")
            {
                using (var reader = new StreamReader(input, UTF8Encoding, true, 1024, true))
                using (var jsonReader = new JsonTextReader(reader))
                {
                    ScopedVariableJsonModel[] scopedVars;
                    try
                    {
                        var serializer = new JsonSerializer();
                        // The body must be a JSON array of scoped variable objects; any
                        // deserialization failure becomes a 400 that carries the serializer's
                        // message.
                        scopedVars = serializer.Deserialize<ScopedVariableJsonModel[]>(jsonReader);
                    }
                    catch (Exception ex)
                    {
                        throw new HttpException(400, "Invalid scoped variable object: " + ex.Message);
                    }

                    using (var db = new DB.Context())
                    {
                        db.BeginTransaction();

                        var resolver = new VariableResolver(db);
                        // Duplicate detection depends on ResolvedVariable equality, the same
                        // equality used below to match stored rows to the request.
                        var inclusedVars = new HashSet<ResolvedVariable>();
                        foreach (var svModel in scopedVars)
                        {
                            var resolved = resolver.ResolveScopedVariable(svModel);
                            if (!inclusedVars.Add(resolved))
                                throw new HttpException(400, $"Variable {svModel.Name} was specified more than once for the same scope.");

                            // Each variable is written as soon as it is resolved, in body order,
                            // all inside the one transaction opened above.
                            await resolved.WriteValueAsync(db, svModel.Value, svModel.Sensitive);
                        }

                        var variablesToRemove = new List<int>();
                        foreach (var v in db.Variables_GetVariables())
                        {
                            // Rows with no scope id at all are global variables; they are skipped
                            // so a scoped bulk write never deletes them.
                            if ((v.Server_Id ?? v.ServerRole_Id ?? v.Environment_Id ?? v.Application_Id ?? v.ApplicationGroup_Id) == null)
                                continue;

                            // Worked example: if server X and environment Y each hold variable V
                            // but the body lists only V on X, then V on Y is deleted.
                            if (!inclusedVars.Contains(new ResolvedVariable(v)))
                                variablesToRemove.Add(v.Variable_Id);
                        }

                        // IDs are collected first so the deletions run only after the enumeration
                        // of Variables_GetVariables has finished.
                        foreach (var variableId in variablesToRemove)
                            await db.Variables_DeleteVariableAsync(variableId);
                        
                        db.CommitTransaction();
                    }
                }
            }
            else
            {
                throw new HttpException(405, "Method not allowed.");
            }
        }

        private async Task ProcessScopedSingleAsync(string httpMethod, Stream input, LoggedResponseStream output)
        {
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Variables_ManageGlobalVariables, null, null, null, null);
            if (httpMethod == "POST" || httpMethod == "PUT")
            {
                using (var reader = new StreamReader(input, UTF8Encoding, true, 1024, true))
                using (var jsonReader = new JsonTextReader(reader))
                {
                    var serializer = new JsonSerializer();
                    // Unlike the "all" endpoint, the body is one object rather than an array, and
                    // a deserialization error is not turned into a 400 here.
                    var scopedVar = serializer.Deserialize<ScopedVariableJsonModel>(jsonReader);

                    using (var db = new DB.Context())
                    {
                        db.BeginTransaction();

                        var resolver = new VariableResolver(db);
                        var resolved = resolver.ResolveScopedVariable(scopedVar);

                        await resolved.WriteValueAsync(db, scopedVar.Value, scopedVar.Sensitive);

                        db.CommitTransaction();
                    }
                }
            }
            else if (httpMethod == "DELETE")
            {
                using (var reader = new StreamReader(input, UTF8Encoding, true, 1024, true))
                using (var jsonReader = new JsonTextReader(reader))
                {
                    var serializer = new JsonSerializer();
                    var scopedVar = serializer.Deserialize<ScopedVariableJsonModel>(jsonReader);

                    using (var db = new DB.Context())
                    {
                        db.BeginTransaction();

                        var resolver = new VariableResolver(db);
                        var resolved = resolver.ResolveScopedVariable(scopedVar);

                        var allVars = await db.Variables_GetVariablesForScopeAsync(resolved.EnvironmentId, resolved.RoleId, resolved.ServerId, resolved.ApplicationGroupId, resolved.ApplicationId);//get only with applicable scope
                        var deleteTarget = allVars.Where(v => new ResolvedVariable(v).Equals(resolved)).FirstOrDefault();//compare scope
                        // Deleting a scoped variable that does not exist leaves the store
                        // unchanged and still commits.
                        if (deleteTarget != null)
                        {
                            await db.Variables_DeleteVariableAsync(deleteTarget.Variable_Id);
                        }

                        db.CommitTransaction();
                    }
                }
            }
            else
            {
                // This endpoint has no GET; reading scoped variables goes through the "all"
                // endpoint.
                throw new HttpException(405, "Method not allowed.");
            }
        }

        private async Task ProcessEntityAsync(string httpMethod, Stream input, LoggedResponseStream output, string entityType, string entityName, string variableName)
        {
            // Exactly one of these ids is set below, so every later query and write addresses only
            // the single named entity's scope.
            int? serverId = null, roleId = null, environmentId = null, applicationId = null, applicationGroupId = null;
            using (var db = new DB.Context())
            {
                // The transaction opens before the entity lookup and covers every branch below;
                // CommitTransaction at the end runs only when no exception was thrown, GET
                // included.
                db.BeginTransaction();

                if (string.Equals(entityType, "server", StringComparison.OrdinalIgnoreCase))
                {
                    // Names match ignoring case, and the privilege check runs before the not-found
                    // check, so it receives a null server id when no server has that name.
                    serverId = db.Servers_GetServers(true).FirstOrDefault(s => string.Equals(s.Server_Name, entityName, StringComparison.OrdinalIgnoreCase))?.Server_Id;
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, null, null, null, serverId);
                    if (!serverId.HasValue)
                        throw new HttpException(404, "The specified server was not found.");
                }
                else if (string.Equals(entityType, "role", StringComparison.OrdinalIgnoreCase))
                {
                    // For roles the privilege check gets no entity id, unlike the server and
                    // environment branches.
                    roleId = db.ServerRoles_GetServerRoles().FirstOrDefault(r => string.Equals(r.ServerRole_Name, entityName, StringComparison.OrdinalIgnoreCase))?.ServerRole_Id;
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, null, null, null, null);
                    if (!roleId.HasValue)
                        throw new HttpException(404, "The specified role was not found.");
                }
                else if (string.Equals(entityType, "environment", StringComparison.OrdinalIgnoreCase))
                {
                    environmentId = db.Environments_GetEnvironments().FirstOrDefault(e => string.Equals(e.Environment_Name, entityName, StringComparison.OrdinalIgnoreCase))?.Environment_Id;
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, null, null, environmentId, null);
                    if (!environmentId.HasValue)
                        throw new HttpException(404, "The specified environment was not found.");
                }
                else if (string.Equals(entityType, "application", StringComparison.OrdinalIgnoreCase))
                {
                    // Applications are looked up through ApplicationCache instead of this database
                    // context, the same way the release and build handlers do it.
                    applicationId = ApplicationCache.GetApplication(entityName)?.Application_Id;
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, null, applicationId, null, null);
                    if (!applicationId.HasValue)
                        throw new HttpException(404, "The specified application was not found.");
                }
                else if (string.Equals(entityType, "application-group", StringComparison.OrdinalIgnoreCase))
                {
                    applicationGroupId = db.ApplicationGroups_GetApplicationGroups().FirstOrDefault(g => string.Equals(g.ApplicationGroup_Name, entityName, StringComparison.OrdinalIgnoreCase))?.ApplicationGroup_Id;
                    // An application group is checked as the first scope argument of
                    // Applications_ManageApplication.
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, applicationGroupId, null, null, null);
                    if (!applicationGroupId.HasValue)
                        throw new HttpException(404, "The specified application group was not found.");
                }
                else
                {
                    // Accepted types are server, role, environment, application and
                    // application-group, in any letter case.
                    throw new HttpException(400, "Invalid entity type.");
                }

                // An empty variable name (no third segment, or a trailing slash) means the request
                // works on the entity's whole variable collection.
                if (string.IsNullOrEmpty(variableName))
                {
                    if (httpMethod == "GET")
                    {
                        WriteVariables(db.Variables_GetVariablesForScope(environmentId, roleId, serverId, applicationGroupId, applicationId), output);
                    }
                    else if (httpMethod == "POST" || httpMethod == "PUT")
                    {
                        var varMap = new Dictionary<string, VariableInfo>(StringComparer.OrdinalIgnoreCase);
                        using (var reader = new StreamReader(input, UTF8Encoding, true, 1024, true))
                        using (var jsonReader = new JsonTextReader(reader))
                        {
                            // Same bulk format and validation as the global endpoint; every name
                            // is checked before any upsert runs.
                            var jsonObj = JObject.Load(jsonReader);
                            foreach (var kvp in jsonObj.Properties())
                            {
                                var v = GetVariableInfo(kvp);
                                if (varMap.ContainsKey(v.Name))
                                    throw new HttpException(400, $"Variable {v.Name} was specified more than once.");
                                varMap.Add(v.Name, v);
                            }

                            foreach (var v in varMap.Values)
                                await db.Variables_CreateOrUpdateVariableAsync(
                                    v.Name,
                                    v.ValueTypeCode,
                                    v.ValueBytes,
                                    Environment_Id: environmentId,
                                    ServerRole_Id: roleId,
                                    Server_Id: serverId,
                                    ApplicationGroup_Id: applicationGroupId,
                                    Application_Id: applicationId,
                                    Sensitive_Indicator: v.Sensitive,
                                    EvaluateVariables_Indicator: v.Evaluate
                                );

                            // delete variables not included in request body
                            var allVars = await db.Variables_GetVariablesForScopeAsync(environmentId, roleId, serverId, applicationGroupId, applicationId);
                            // Variables returned for this entity's scope whose names are missing
                            // from the body are deleted, so the body becomes the complete set for
                            // that entity.
                            var variablesToRemove = allVars.Where(v => !varMap.ContainsKey(v.Variable_Name)).ToList();
                            foreach (var v in variablesToRemove)
                                await db.Variables_DeleteVariableAsync(v.Variable_Id);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }
                else
                {
                    // The lookup runs before the method is checked; POST and PUT ignore its
                    // result, and GET and DELETE use it.
                    var variable = db.Variables_GetVariablesForScope(environmentId, roleId, serverId, applicationGroupId, applicationId).FirstOrDefault(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase));
                    if (httpMethod == "GET")
                    {
                        if (variable == null)
                            throw new HttpException(404, "Variable not found.");
                        // Raw stored bytes, written with the synchronous Write, unlike the global
                        // handler's WriteAsync.
                        output.Write(variable.Variable_Value, 0, variable.Variable_Value.Length);
                    }
                    else if (httpMethod == "POST" || httpMethod == "PUT")
                    {
                        string value;
                        using (var reader = new StreamReader(input, UTF8Encoding, true, 1024, true))
                        {
                            value = reader.ReadToEnd();
                        }
                        // As in the global single write, the unparsed request body is the value,
                        // and its first character decides the type code.
                        var v = GetVariableInfo(variableName, value);
                        await db.Variables_CreateOrUpdateVariableAsync(
                            v.Name,
                            v.ValueTypeCode,
                            v.ValueBytes,
                            Environment_Id: environmentId,
                            ServerRole_Id: roleId,
                            Server_Id: serverId,
                            ApplicationGroup_Id: applicationGroupId,
                            Application_Id: applicationId,
                            Sensitive_Indicator: v.Sensitive,
                            EvaluateVariables_Indicator: v.Evaluate
                        );
                    }
                    else if (httpMethod == "DELETE")
                    {
                        // A missing variable is not an error for DELETE; the transaction simply
                        // commits with no change.
                        if (variable != null)
                        {
                            await db.Variables_DeleteVariableAsync(variable.Variable_Id);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }

                // Commit runs for every successful branch, including read-only GETs.
                db.CommitTransaction();
            }
        }

        /// <summary>
        /// Release-level variables belong to one release, identified by an application name and a
        /// release number, instead of to the five scope ids; deletes are keyed by release id and
        /// variable name.
        /// </summary>
        private async Task ProcessReleasesAsync(string httpMethod, Stream input, LoggedResponseStream output, string applicationName, string releaseNumber, string variableName)
        {
            using (var db = new DB.Context())
            {
                db.BeginTransaction();

                // The application is resolved from ApplicationCache, and the privilege check runs
                // with its id, null when the name is unknown, before the 404 check.
                var applicationId = ApplicationCache.GetApplication(applicationName)?.Application_Id;
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, null, applicationId, null, null);
                if (!applicationId.HasValue)
                    throw new HttpException(404, "The specified application was not found.");

                // The release number is matched within the resolved application only, so the same
                // number in another application is never touched.
                var release = db.Releases_GetReleaseSlim(applicationId.Value, releaseNumber);
                if (release == null)
                    throw new HttpException(404, "The specified release was not found.");

                if (string.IsNullOrEmpty(variableName))
                {
                    if (httpMethod == "GET")
                    {
                        WriteVariables(db.Variables_GetReleaseVariables(release.Release_Id), output);
                    }
                    else if (httpMethod == "POST" || httpMethod == "PUT")
                    {
                        var varMap = new Dictionary<string, VariableInfo>(StringComparer.OrdinalIgnoreCase);
                        using (var reader = new StreamReader(input, UTF8Encoding, true, 1024, true))
                        using (var jsonReader = new JsonTextReader(reader))
                        {
                            var jsonObj = JObject.Load(jsonReader);
                            foreach (var kvp in jsonObj.Properties())
                            {
                                var v = GetVariableInfo(kvp);
                                if (varMap.ContainsKey(v.Name))
                                    throw new HttpException(400, $"Variable {v.Name} was specified more than once.");
                                varMap.Add(v.Name, v);
                            }

                            foreach (var v in varMap.Values)
                                await db.Variables_CreateOrUpdateReleaseVariableAsync(release.Release_Id, v.Name, v.ValueTypeCode, v.ValueBytes, v.Sensitive, v.Evaluate);

                            // delete variables not included in request body
                            var allVars = await db.Variables_GetReleaseVariablesAsync(release.Release_Id);
                            // Same replace-all rule as the other bulk writes: release variables
                            // whose names are absent from the body are removed.
                            var variablesToRemove = allVars.Where(v => !varMap.ContainsKey(v.Variable_Name)).ToList();
                            foreach (var v in variablesToRemove)
                                await db.Variables_DeleteReleaseVariableAsync(v.Release_Id, v.Variable_Name);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }
                else
                {
                    // Names compare ignoring case; POST and PUT do not use this lookup, and GET
                    // and DELETE do.
                    var variable = db.Variables_GetReleaseVariables(release.Release_Id).FirstOrDefault(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase));
                    if (httpMethod == "GET")
                    {
                        if (variable == null)
                            throw new HttpException(404, "Variable not found.");
                        output.Write(variable.Variable_Value, 0, variable.Variable_Value.Length);
                    }
                    else if (httpMethod == "POST" || httpMethod == "PUT")
                    {
                        using (var reader = new StreamReader(input, UTF8Encoding, true, 1024, true))
                        {
                            var value = reader.ReadToEnd();
                            var v = GetVariableInfo(variableName, value);
                            await db.Variables_CreateOrUpdateReleaseVariableAsync(release.Release_Id, v.Name, v.ValueTypeCode, v.ValueBytes, v.Sensitive, v.Evaluate);
                        }
                    }
                    else if (httpMethod == "DELETE")
                    {
                        if (variable != null)
                        {
                            await db.Variables_DeleteReleaseVariableAsync(release.Release_Id, variable.Variable_Name);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }

                db.CommitTransaction();
            }
        }

        /// <summary>
        /// Same structure as ProcessReleasesAsync but one level deeper: a build is found from
        /// application id, release number and build number, and its variables are keyed by build
        /// id.
        /// </summary>
        private async Task ProcessBuildsAsync(string httpMethod, Stream input, LoggedResponseStream output, string applicationName, string releaseNumber, string buildNumber, string variableName)
        {
            using (var db = new DB.Context())
            {
                db.BeginTransaction();

                var applicationId = ApplicationCache.GetApplication(applicationName)?.Application_Id;
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, null, applicationId, null, null);
                if (!applicationId.HasValue)
                    throw new HttpException(404, "The specified application was not found.");

                // Builds_GetBuild needs the resolved application id, so a wrong application name
                // fails with 404 before the build is looked up.
                var build = db.Builds_GetBuild(applicationId.Value, releaseNumber, buildNumber);
                if (build == null)
                    throw new HttpException(404, "The specified build was not found.");

                if (string.IsNullOrEmpty(variableName))
                {
                    if (httpMethod == "GET")
                    {
                        WriteVariables(db.Variables_GetBuildVariables(build.Build_Id), output);
                    }
                    else if (httpMethod == "POST" || httpMethod == "PUT")
                    {
                        var varMap = new Dictionary<string, VariableInfo>(StringComparer.OrdinalIgnoreCase);
                        using (var reader = new StreamReader(input, UTF8Encoding, true, 1024, true))
                        using (var jsonReader = new JsonTextReader(reader))
                        {
                            var jsonObj = JObject.Load(jsonReader);
                            foreach (var kvp in jsonObj.Properties())
                            {
                                var v = GetVariableInfo(kvp);
                                if (varMap.ContainsKey(v.Name))
                                    throw new HttpException(400, $"Variable {v.Name} was specified more than once.");
                                varMap.Add(v.Name, v);
                            }

                            foreach (var v in varMap.Values)
                                await db.Variables_CreateOrUpdateBuildVariableAsync(build.Build_Id, v.Name, v.ValueTypeCode, v.ValueBytes, v.Sensitive, v.Evaluate);

                            // delete variables not included in request body
                            var allVars = await db.Variables_GetBuildVariablesAsync(build.Build_Id);
                            // Build variables missing from the body are deleted by build id and
                            // name, within the same transaction as the upserts.
                            var variablesToRemove = allVars.Where(v => !varMap.ContainsKey(v.Variable_Name)).ToList();
                            foreach (var v in variablesToRemove)
                                await db.Variables_DeleteBuildVariableAsync(v.Build_Id, v.Variable_Name);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }
                else
                {
                    var variable = db.Variables_GetBuildVariables(build.Build_Id).FirstOrDefault(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase));
                    if (httpMethod == "GET")
                    {
                        if (variable == null)
                            throw new HttpException(404, "Variable not found.");
                        output.Write(variable.Variable_Value, 0, variable.Variable_Value.Length);
                    }
                    else if (httpMethod == "POST" || httpMethod == "PUT")
                    {
                        using (var reader = new StreamReader(input, UTF8Encoding, true, 1024, true))
                        {
                            var value = reader.ReadToEnd();
                            var v = GetVariableInfo(variableName, value);
                            await db.Variables_CreateOrUpdateBuildVariableAsync(build.Build_Id, v.Name, v.ValueTypeCode, v.ValueBytes, v.Sensitive, v.Evaluate);
                        }
                    }
                    else if (httpMethod == "DELETE")
                    {
                        if (variable != null)
                        {
                            await db.Variables_DeleteBuildVariableAsync(build.Build_Id, variable.Variable_Name);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }

                db.CommitTransaction();
            }
        }

        /// <summary>
        /// Property.Value is typed JToken, so this calls the JToken overload below, not the string
        /// one.
        /// </summary>
        private static VariableInfo GetVariableInfo(JProperty property) => GetVariableInfo(property.Name, property.Value);
        /// <summary>
        /// Used for raw-body single writes: only the name is validated, and Sensitive and Evaluate
        /// keep their default false.
        /// </summary>
        private static VariableInfo GetVariableInfo(string name, string value)
        {
            if (!RuntimeVariableName.IsLegalVariableName(name))
                throw new HttpException(400, name + " is not a legal variable name.");

            return new VariableInfo
            {
                Name = name,
                Value = value
            };
        }
        /// <summary>
        /// Accepts either a plain JSON string or an object with value, sensitive and evaluate keys;
        /// any other token type, including numbers, arrays and null, is rejected with 400.
        /// </summary>
        private static VariableInfo GetVariableInfo(string name, JToken token)
        {
            if (!RuntimeVariableName.IsLegalVariableName(name))
                throw new HttpException(400, name + " is not a legal variable name.");

            if (token.Type == JTokenType.String)
            {
                return new VariableInfo
                {
                    Name = name,
                    Value = (string)token
                };
            }
            else if (token.Type == JTokenType.Object)
            {
                var obj = (JObject)token;
                string[] allowedProperties = ["value", "sensitive", "evaluate"];
                // Except compares ordinally and case-sensitively, so a key such as "Value" counts
                // as not allowed.
                bool hasUnallowedProperty = obj.Properties().Select(p => p.Name).Except(allowedProperties).Any();
                if (hasUnallowedProperty)
                    throw new HttpException(400, $"Invalid variable {name}: only \"value\" and \"sensitive\" are legal properties of a variable object.");

                // Converting the JProperty returns null both when "value" is absent and when it is
                // JSON null, and both cases give the missing-value 400.
                var valueStr = (string)obj.Property("value");
                if (valueStr == null)
                    throw new HttpException(400, $"Invalid variable {name}: missing \"value\" property.");
                
                var sensitiveProp = obj.Property("sensitive");
                // Only a JSON boolean passes; a quoted "true" or a number is rejected.
                if (sensitiveProp != null && sensitiveProp.Value?.Type != JTokenType.Boolean)
                    throw new HttpException(400, $"Invalid variable {name}: when \"sensitive\" is included; its value must be either true or false.");

                var evalProp = obj.Property("evaluate");
                if (evalProp != null && evalProp.Value?.Type != JTokenType.Boolean)
                    throw new HttpException(400, $"Invalid variable {name}: when \"evaluate\" is included; its value must be either true or false.");

                // Example: {"value":"x","sensitive":true} gives Sensitive true and Evaluate false,
                // because an absent flag counts as false.
                return new VariableInfo
                {
                    Name = name,
                    Value = valueStr,
                    Sensitive = sensitiveProp != null && (bool)sensitiveProp,
                    Evaluate = evalProp != null && (bool)evalProp
                };
            }
            else
            {
                // A number such as 5 is refused here rather than turned into text, so numeric
                // values must be sent as strings.
                throw new HttpException(400, $"Invalid variable {name}: property value must be either a string or a variable object.");
            }
        }

        /// <summary>
        /// Carries one parsed variable from request validation to the database calls; the bytes and
        /// the type code are computed from Value each time they are read.
        /// </summary>
        private class VariableInfo
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public bool Sensitive { get; set; }
            public bool Evaluate { get; set; }

            /// <summary>
            /// A null Value is stored as zero bytes rather than failing.
            /// </summary>
            public byte[] ValueBytes => UTF8Encoding.GetBytes(this.Value ?? string.Empty);

            public string ValueTypeCode => this.Value switch
            {
                null => "S",
                _ when this.Value.StartsWith("@") => "V",
                _ when this.Value.StartsWith("%") => "M",
                _ => "S",
            };
        }

        // writes as a map {name: value} or an object with value, sensitive and evaluate properties
        private static void WriteVariables(IEnumerable<IVariableData> variables, Stream output)
        {
            // The final true keeps the response stream open after this writer is disposed, which
            // flushes the JSON.
            using (var writer = new StreamWriter(output, UTF8Encoding, 16, true))
            using (var jsonWriter = new JsonTextWriter(writer))
            {
                jsonWriter.WriteStartObject();
                foreach (var v in variables)
                {
                    // Stored names become the keys as they are, so the output has the same shape
                    // GetVariableInfo reads and can be posted back.
                    jsonWriter.WritePropertyName(v.Variable_Name);
                    // Only sensitive or evaluated variables are written as objects. Other variables
                    // are written as a plain string.
                    if ((bool)v.Sensitive_Indicator || (bool)v.EvaluateVariables_Indicator)
                    {
                        jsonWriter.WriteStartObject();
                        // Example: a sensitive variable B holding "x" is written as
                        // "B":{"value":"x","sensitive":true,"evaluate":false}.
                        jsonWriter.WritePropertyName("value"); jsonWriter.WriteValue(UTF8Encoding.GetString(v.Variable_Value));
                        jsonWriter.WritePropertyName("sensitive"); jsonWriter.WriteValue((bool)v.Sensitive_Indicator);
                        jsonWriter.WritePropertyName("evaluate"); jsonWriter.WriteValue((bool)v.EvaluateVariables_Indicator);
                        jsonWriter.WriteEndObject();
                    }
                    else
                    {
                        // Example: a plain variable A holding "1" is written as "A":"1".
                        jsonWriter.WriteValue(UTF8Encoding.GetString(v.Variable_Value));
                    }
                }
                // An empty variable sequence produces "{}", which as a bulk POST body would delete
                // every variable at the target.
                jsonWriter.WriteEndObject();
            }
        }
    }
}
