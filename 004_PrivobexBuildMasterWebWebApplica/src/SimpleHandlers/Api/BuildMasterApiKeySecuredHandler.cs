/*
 * Runs API-key-authenticated requests for subclasses and keeps key lookups and request logs in the
 * database. The base handler calls the sealed ProcessRequestInternalAsync, which forwards to the
 * subclass's ProcessRequestAsync and turns a denied-privilege exception into an HTTP 403.
 * HandleUserImpersonation sets the current web user for a key: either the user the key
 * impersonates or the shared API key user.
 */
using System;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.Security.UserDirectories;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using IPrincipal = System.Security.Principal.IPrincipal;
using GenericIdentity = System.Security.Principal.GenericIdentity;
using GenericPrincipal = System.Security.Principal.GenericPrincipal;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api;

internal abstract class BuildMasterApiKeySecuredHandler : ApiKeySecuredHandler
{
    /// <summary>
    /// Sealed so every subclass goes through the 403 translation, and the original exception is
    /// kept as the inner exception.
    /// </summary>
    protected sealed override async Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
    {
        try
        {
            await this.ProcessRequestAsync(context, output, apiKey);
        }
        catch (SecuredTaskDeniedException ex)
        {
            throw new HttpException(403, $"User {ex.UserName} does not have the {ex.SecuredTaskName} privilege for this scope.", ex);
        }
    }
    public static void HandleUserImpersonation(AhHttpContext context, global::Privobex.Web.Handlers.ApiKey apiKey)
    {
        // A null or empty ImpersonateUser means the request runs as the generic API key user, and
        // context.User is left unchanged.
        if (!string.IsNullOrEmpty(apiKey.ImpersonateUser))
        {
            var impersonatedUser = WebSecurity.GetUser(apiKey.ImpersonateUser);
            if (impersonatedUser == null)
                throw new HttpException(403, "The specified API key impersonates a user that was not found.");

            // The principal gets an empty role array, so no roles are carried over from the user
            // that was found.
            context.User = new GenericPrincipal(new GenericIdentity(impersonatedUser.Name), new string[0]);
            WebUserContext.SetUser(impersonatedUser);
        }
        else
        {
            WebUserContext.SetUser(UserDirectory.ApiKeyUser);
        }
    }

    protected abstract Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey);

    /// <summary>
    /// Returns false when no key with that name exists, which lets the base class reject the
    /// request.
    /// </summary>
    protected override bool TryGetApiKey(string name, out IApiKeyData key)
    {
        key = DB.ApiKeys_GetApiKeyByName(name);
        return key != null;
    }

    /// <summary>
    /// A null IP address stays null through ?., and any other address is passed through
    /// Truncate(20); the request date is stored in UTC.
    /// </summary>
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
}
