/*
 * Reads, adds, deletes and purges log messages through named data calls. The static DB methods
 * forward each request unchanged to the shared Context.Default. The Context methods hand their
 * arguments, in parameter order, to Rows, Call or CallAsync under a routine name. A read of a
 * single message takes the first row of the result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// Goes through the shared default context; code that holds its own Context can call the
    /// instance method instead.
    /// </summary>
    public static LogMessages_Extended LogMessages_GetMessage(int logMessageId) => Context.Default.LogMessages_GetMessage(logMessageId);
    public static List<LogMessages> LogMessages_GetCategories() => Context.Default.LogMessages_GetCategories();
    public static void LogMessages_DeleteMessages(int? logMessageId = null) => Context.Default.LogMessages_DeleteMessages(logMessageId);
    public static Task LogMessages_PurgeOldMessagesAsync(int keepCount) => Context.Default.LogMessages_PurgeOldMessagesAsync(keepCount);
    public static void LogMessages_AddMessage(string categoryName, int messageLevel, string messageText, byte[] detailsBytes, int? serverId, System.DateTime loggedDate) => Context.Default.LogMessages_AddMessage(categoryName, messageLevel, messageText, detailsBytes, serverId, loggedDate);

    partial class Context
    {
        /// <summary>Newest first; an empty category stands for messages without one, null for all.</summary>
        public List<LogMessages_Extended> LogMessages_GetMessages(int? maxCount, int? minimumLevel, string categoryName) => this.Rows<LogMessages_Extended>("LogMessages_GetMessages", maxCount, minimumLevel, categoryName);
        /// <summary>
        /// Takes the first returned row, so an unknown id gives the type's default (null for a
        /// class) rather than an error.
        /// </summary>
        public LogMessages_Extended LogMessages_GetMessage(int logMessageId) => this.Rows<LogMessages_Extended>("LogMessages_GetMessage", logMessageId).FirstOrDefault();
        /// <summary>The category names in use (only <see cref="LogMessages.Category_Name"/> is set).</summary>
        public List<LogMessages> LogMessages_GetCategories() => this.Rows<LogMessages>("LogMessages_GetCategories");
        /// <summary>One message, or all of them without an id.</summary>
        public void LogMessages_DeleteMessages(int? logMessageId = null) => this.Call("LogMessages_DeleteMessages", logMessageId);
        /// <summary>Keeps the newest <paramref name="keepCount"/> messages.</summary>
        public Task LogMessages_PurgeOldMessagesAsync(int keepCount) => this.CallAsync("LogMessages_PurgeOldMessages", keepCount);
        /// <summary>
        /// Level, detail bytes and server id go to the routine exactly as given, and a null server
        /// id is passed through as null.
        /// </summary>
        public void LogMessages_AddMessage(string categoryName, int messageLevel, string messageText, byte[] detailsBytes, int? serverId, System.DateTime loggedDate)
            => this.Call("LogMessages_AddMessage", categoryName, messageLevel, messageText, detailsBytes, serverId, loggedDate);
    }
}
