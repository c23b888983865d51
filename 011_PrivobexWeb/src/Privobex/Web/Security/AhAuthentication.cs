/*
 * Signs a user in or out of ASP.NET Core cookie authentication for the current request. Both calls
 * block on the async sign-in or sign-out and then set the request's User at once, so later code in
 * the same request sees the change. Both throw when there is no current request.
 */
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace Privobex.Web.Security
{
    /// <summary>Forms sign-in on ASP.NET Core's cookie authentication (set up by <c>AddPrivobexWeb</c>).</summary>
    public static class AhAuthentication
    {
        internal const string Scheme = CookieAuthenticationDefaults.AuthenticationScheme;

        public static string FormsCookieName { get; set; } = "AH_AUTH";

        public static void SetAuthCookie(string userName, bool persistCookie)
        {
            var context = AhHttpContext.Current ?? throw new InvalidOperationException("There is no current request.");
            // The identity carries only a name claim. It is given the scheme as its authentication
            // type, which is what makes IsAuthenticated true.
            var principal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, userName)], Scheme));
            context.NativeContext.SignInAsync(Scheme, principal, new AuthenticationProperties { IsPersistent = persistCookie }).GetAwaiter().GetResult();
            // The new cookie is only sent back by the browser on the next request, so User is set
            // here by hand.
            context.User = principal;
        }

        public static void SignOut()
        {
            var context = AhHttpContext.Current ?? throw new InvalidOperationException("There is no current request.");
            context.NativeContext.SignOutAsync(Scheme).GetAwaiter().GetResult();
            // An identity built with no authentication type reads as anonymous.
            context.User = new ClaimsPrincipal(new ClaimsIdentity());
        }
    }
}
