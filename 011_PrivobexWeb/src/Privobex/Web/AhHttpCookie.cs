/*
 * Maps a simple cookie object onto ASP.NET Core's response cookies. Add appends the cookie with
 * its path, expiry and HttpOnly flag, or, when its value is null, deletes it at the same path. New
 * cookies default to path "/" and HttpOnly.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace Privobex.Web
{
    /// <summary>A cookie to set on the response; one without a value removes the cookie from the browser.</summary>
    public sealed class AhHttpCookie(string name, string value)
    {
        public string Name { get; } = name;
        public string Value { get; set; } = value;
        public DateTimeOffset? Expires { get; set; }
        public string Path { get; set; } = "/";
        public bool HttpOnly { get; set; } = true;
    }

    public static class AhHttpCookieExtensions
    {
        public static void Add(this IResponseCookies cookies, AhHttpCookie cookie)
        {
            // Only a null value deletes; an empty string is appended as an empty cookie. The
            // deletion uses the cookie's Path, because a browser removes only a cookie whose path
            // matches.
            if (cookie.Value == null)
                cookies.Delete(cookie.Name, new CookieOptions { Path = cookie.Path });
            else
                cookies.Append(cookie.Name, cookie.Value, new CookieOptions { Path = cookie.Path, Expires = cookie.Expires, HttpOnly = cookie.HttpOnly });
        }
    }
}
