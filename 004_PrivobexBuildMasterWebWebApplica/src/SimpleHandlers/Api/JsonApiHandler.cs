/*
 * Serves the JSON API under paths starting with /api/json and gives the shared base handler three
 * things: its API key lookup, its request logging and the database metadata it exposes.
 * GetNativeApiData pairs the DB output and ApiKeys types with stored procedure descriptions read
 * through a private database context.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.BuildMaster.Data;
using Privobex.Licensing;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api;

[CanonicalRegexUrl]
[LicenseNotRequired]
internal sealed partial class JsonApiHandler : JsonApiHandlerBase, IPageFreeRegexHandler
{
    [GeneratedRegex("^/api/json")]
    public static partial Regex UrlRegex();

    /// <summary>
    /// An unknown key name returns false, so the base class can reject the call.
    /// </summary>
    protected override bool TryGetApiKey(string name, out IApiKeyData key)
    {
        key = DB.ApiKeys_GetApiKeyByName(name);
        return key != null;
    }
    protected override Task LogRequestAsync(LogRequestInput request) => DB.ApiKeys_LogRequestAsync(
        request.ApiKey,
        request.RequestDate.UtcDateTime,
        request.RequestUrl,
        request.RequestMethod,
        request.RequestIpAddress?.Truncate(20),
        request.ResponseStatusCode,
        request.RequestBody,
        request.ResponseBody
    );
    /// <summary>
    /// A new DbContext is built on each call to read the stored procedure list.
    /// </summary>
    protected override NativeApiData GetNativeApiData() => new(typeof(DB.Outputs), typeof(Privobex.BuildMaster.Data.Tables.ApiKeys), new DbContext().GetStoredProcInfo());

    /// <summary>
    /// The regex match is ignored, and every matching URL gets a fresh handler instance.
    /// </summary>
    static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match)
    {
        return new JsonApiHandler();
    }

    private sealed class DbContext : BuildMasterDatabaseContext
    {
        public DbContext() : base(false)
        {
        }
        public IEnumerable<StoredProcInfo> GetStoredProcInfo()
        {
            // Calls __GetStoredProcInfo with no arguments and maps the rows of its result set to
            // StoredProcInfo.
            return this.Execute("__GetStoredProcInfo", [], DatabaseCommandReturnType.ReaderSet)
                .Read<StoredProcInfo>();
        }
    }
}
