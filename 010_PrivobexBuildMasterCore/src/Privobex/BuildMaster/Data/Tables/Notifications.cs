/*
 * Carries one row of Notifications: a subject, body text, creation date and a Read_Indicator.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Notifications".</summary>
    public sealed partial class Notifications
    {
        public int Notification_Id { get; set; }
        public string Subject_Text { get; set; }
        public string Body_Text { get; set; }
        public DateTime Created_Date { get; set; }
        /// <summary>
        /// A YNIndicator, not a bool.
        /// </summary>
        public YNIndicator Read_Indicator { get; set; }
    }
}
