using System.Net;
using Microsoft.Extensions.Caching.Memory;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    /// <summary>An error that the error page shows: its HTTP status, a title and the exception behind it.</summary>
    internal sealed class WebError
    {
        public WebError(HttpStatusCode statusCode, string title, System.Exception exception)
        {
            this.StatusCode = statusCode;
            this.Title = title;
            this.Exception = exception;
        }

        public HttpStatusCode StatusCode { get; }
        public string Title { get; }
        public System.Exception Exception { get; }
    }

    /// <summary>Keeps errors for a while under a random key, so that the error page can show one after a redirect.</summary>
    internal static class WebErrorCache
    {
        private static readonly MemoryCache cache = new(new MemoryCacheOptions());

        public static string Add(WebError error)
        {
            var key = System.Guid.NewGuid().ToString("N");
            cache.Set(key, error, System.TimeSpan.FromMinutes(30));
            return key;
        }

        /// <summary>Null once the error has expired or for an unknown key.</summary>
        public static WebError Get(string key) => cache.Get<WebError>(key);
    }
}
