using System;
using Privobex.Diagnostics;

namespace Privobex.Web.PageFree
{
    public static class PageLogging
    {
        /// <summary>Logs the error to the server's log under the page's name.</summary>
        public static void LogError(this SimplePageBase page, Exception ex) => Logger.Log(MessageLevel.Error, ex.Message, page.GetType().Name, ex.ToString(), ex);
        /// <summary>Logs the error message (and its details) to the server's log under the page's name.</summary>
        public static void LogError(this SimplePageBase page, string message, string details) => Logger.Log(MessageLevel.Error, message, page.GetType().Name, details, null);
    }
}
