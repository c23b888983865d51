/*
 * Writes a plain-text diagnostic report of integrated authentication for the current request. It
 * prints the configuration flag, the logon user values and the identity state, then lists the
 * active user directories. For each directory it tries to parse the original logon user and to
 * look up the current identity's name, echoing any messages the directory logs.
 * ProcessRequestAsync wraps the report so that failures become a plain-text error response with a
 * status code.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.Security.UserDirectories;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Debug;

[CanonicalUrl("/debug/integrated-auth")]
internal sealed class IntegratedAuthHandler : IHttpAsyncHandler
{
    /// <summary>
    /// Always true, so unexpected exceptions are always logged.
    /// </summary>
    private bool LogExceptions => true;

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        try
        {
            await this.ProcessRequestInternalAsync(context);
        }
        catch (HttpException ex)
        {
            // An HttpException keeps its own status code and message.
            WriteError(context, ex.HttpCode, ex.Message);

        }
        catch (Exception ex) when (ex is not System.Threading.ThreadAbortException)
        {
            // ThreadAbortException is excluded by the filter, so it propagates. Any other
            // exception returns its full text, stack trace included, with status 500.
            var message = ex.ToString();

            WriteError(context, 500, message);

            if (this.LogExceptions)
            {
                Logger.Log(MessageLevel.Error, $"Unhandled exception processing {context.Request.RawUrl}", "Web", ex.ToString(), ex);
            }
        }
    }

    private async Task ProcessRequestInternalAsync(AhHttpContext context)
    {
        context.Response.ContentType = "text/plain";
        WriteLine($"IntegratedAuthEnabled:\t{BuildMasterConfig.Web.IntegratedAuthenticationEnabled}");
        WriteLine($"ORIGINAL_LOGON_USER:\t\t{context.Items["ORIGINAL_LOGON_USER"]}");
        WriteLine("LOGON_USER:\t\t" + context.Request.ServerVariables["LOGON_USER"]);
        WriteLine("HttpContext.User.Identity.Name:\t" + (context.User?.Identity?.Name ?? "(null)"));
        WriteLine("HttpContext.User.Identity.IsAuthenticated:\t" + (context.User?.Identity?.IsAuthenticated.ToString() ?? "(null)"));
        WriteLine("WebUserContext.UserInfo.Name:\t" + (WebUserContext.UserInfo?.Name ?? "(null)"));

        // The outer catch ends the report at the first error from parsing or from any directory
        // and writes the exception after a blank line; output already written stays in the
        // response.
        try
        {
            // The inner try lets a failure while listing directories be reported without stopping
            // the rest of the report.
            try
            {
                WriteLine("---------");
                WriteLine("Enabled User Directories:");
                foreach(var ud in WebSecurity.ActiveUserDirectories)
                {
                    WriteLine($"{ud.GetDescription()}: ({ud.GetType()?.ToString()})");
                }
            }
            catch (Exception ex)
            {
                WriteLine("Error getting enabled user directories: " + ex.ToString());
            }
            WriteLine("---------");

            // The domain and id come from the ORIGINAL_LOGON_USER item; a null result stops the
            // report before any directory is queried.
            var domainId = DomainId.Parse(context.Items["ORIGINAL_LOGON_USER"] as string);
            if (domainId == null)
            {
                WriteLine("DomainId was parsed as null, cannot search for user.");
                return;
            }

            WriteLine("Domain:\t\t" + domainId.Domain);
            WriteLine("Id:\t\t" + domainId.Id);

            foreach (var ud in WebSecurity.ActiveUserDirectories)
            {
                List<string> messages = new();
                WriteLine("---------");
                WriteLine($"User Directory: {ud.GetDescription()} ({ud.GetType()?.ToString()})");
                // Messages the directory logs during the two calls below go into this directory's
                // own list and are printed after those calls.
                ud.MessageLogged += (s,e) =>
                {
                    messages.Add(e.Message);
                };
                // Parsing uses the original logon user item, while the lookup below uses the
                // current identity's name, so the two results can differ.
                IUserDirectoryUser user = await ud.TryParseLogonUserAsync(context.Items["ORIGINAL_LOGON_USER"] as string);
                if (user == null)
                {
                    WriteLine("Could not parse ORIGINAL_LOGON_USER.");
                }
                else
                {
                    WriteLine("LOGON_USER parsed as: " + user.Name);
                }
                IUserDirectoryUser searchedUser = await ud.TryGetUserAsync(context.User?.Identity?.Name);
                if (searchedUser == null)
                {
                    WriteLine("Username not found.");
                }
                else
                {
                    WriteLine("Username:\t\t" + searchedUser.Name);
                }
                WriteLine("Additional messages:");
                foreach(var message in messages)
                {
                    WriteLine(" - " + message);
                }
            }
        }
        catch(Exception ex)
        {
            WriteLine();
            WriteLine("Exception occurred: " + ex.ToString());
        }

        // A null line writes just the CRLF, which gives a blank line.
        void WriteLine(string line = null)
        {
            context.Response.Write(line + "\r\n");
        }
    }

    /// <summary>
    /// Clears any partial output before writing the error; failures while doing so are swallowed,
    /// so writing the error never throws.
    /// </summary>
    private static void WriteError(AhHttpContext context, int statusCode, string message)
    {
        try
        {
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(message);
        }
        catch
        {
            // ignored
        }
    }
}
