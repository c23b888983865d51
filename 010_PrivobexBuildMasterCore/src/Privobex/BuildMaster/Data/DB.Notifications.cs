/*
 * Stores, lists, marks and deletes notifications. Each static DB method forwards to the shared
 * Context.Default, and each Context method passes its arguments to one named routine.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static void Notifications_AddNotification(string subjectText, string bodyText) => Context.Default.Notifications_AddNotification(subjectText, bodyText);
    public static Task Notifications_AddNotificationAsync(string subjectText, string bodyText) => Context.Default.Notifications_AddNotificationAsync(subjectText, bodyText);
    public static Notifications Notifications_GetNotification(int notificationId) => Context.Default.Notifications_GetNotification(notificationId);
    public static List<Notifications> Notifications_GetNotifications(int? maxCount, bool unreadOnly) => Context.Default.Notifications_GetNotifications(maxCount, unreadOnly);
    public static void Notifications_SetReadIndicator(int notificationId, bool read) => Context.Default.Notifications_SetReadIndicator(notificationId, read);
    public static void Notifications_DeleteNotification(int notificationId) => Context.Default.Notifications_DeleteNotification(notificationId);

    partial class Context
    {
        /// <summary>
        /// The synchronous and asynchronous adds call the same routine with the same arguments, so
        /// they differ only in whether the caller waits on a Task.
        /// </summary>
        public void Notifications_AddNotification(string subjectText, string bodyText) => this.Call("Notifications_AddNotification", subjectText, bodyText);
        public Task Notifications_AddNotificationAsync(string subjectText, string bodyText) => this.CallAsync("Notifications_AddNotification", subjectText, bodyText);
        /// <summary>
        /// First row of the result, or the default (null for a class) when the id matches nothing.
        /// </summary>
        public Notifications Notifications_GetNotification(int notificationId) => this.Rows<Notifications>("Notifications_GetNotification", notificationId).FirstOrDefault();
        /// <summary>Newest first, at most <paramref name="maxCount"/> (all for null).</summary>
        public List<Notifications> Notifications_GetNotifications(int? maxCount, bool unreadOnly) => this.Rows<Notifications>("Notifications_GetNotifications", maxCount, unreadOnly);
        /// <summary>
        /// Takes the new value of the read flag, so the same call marks a notification either read
        /// or unread.
        /// </summary>
        public void Notifications_SetReadIndicator(int notificationId, bool read) => this.Call("Notifications_SetReadIndicator", notificationId, read);
        public void Notifications_DeleteNotification(int notificationId) => this.Call("Notifications_DeleteNotification", notificationId);
    }
}
