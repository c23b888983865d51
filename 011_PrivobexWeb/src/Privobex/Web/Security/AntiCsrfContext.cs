using System;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace Privobex.Web.Security
{
    /// <summary>
    /// Guards postbacks against cross-site requests: each browser gets a random token in a cookie, pages post it
    /// back in a hidden field, and a postback whose field doesn't match the cookie is refused.
    /// </summary>
    public static class AntiCsrfContext
    {
        internal const string CookieName = "AH_CSRF";
        internal const string FieldName = "__AhCsrf";

        public static bool EnableAntiCsrfTokenValidation { get; set; }

        public static string GetToken(AhHttpContext context)
        {
            if (context.Items[CookieName] is string issued)
                return issued;
            var token = context.Request.Cookies[CookieName];
            if (string.IsNullOrEmpty(token))
            {
                token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                context.Response.Cookies.Append(CookieName, token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict });
            }
            context.Items[CookieName] = token;
            return token;
        }

        internal static void ValidatePostBack(AhHttpContext context)
        {
            if (!EnableAntiCsrfTokenValidation)
                return;
            var cookie = context.Request.Cookies[CookieName];
            var posted = context.Request.Form[FieldName];
            if (string.IsNullOrEmpty(cookie) || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(cookie), System.Text.Encoding.ASCII.GetBytes(posted ?? string.Empty)))
                throw new HttpException(400, "The form could not be verified (anti-CSRF token missing or invalid); reload the page and try again.");
        }
    }
}
