/*
 * Reads and writes single configuration values by key, and reads the current date and time, each
 * through one named call made on Context.Default. A key with no row gives null from
 * FirstOrDefault.
 */
using System;
using System.Linq;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Tables.Configuration Configuration_GetValue(string Key_Name) => Context.Default.Configuration_GetValue(Key_Name);
    public static void Configuration_SetValue(string Key_Name, string Value_Text) => Context.Default.Configuration_SetValue(Key_Name, Value_Text);
    public static DateTime? BuildMaster_GetCurrentDateTime() => Context.Default.BuildMaster_GetCurrentDateTime();

    partial class Context
    {
        public Tables.Configuration Configuration_GetValue(string Key_Name) => this.Rows<Tables.Configuration>("Configuration_GetValue", Key_Name).FirstOrDefault();
        public void Configuration_SetValue(string Key_Name, string Value_Text) => this.Call("Configuration_SetValue", Key_Name, Value_Text);
        /// <summary>
        /// The time comes back through Scalar from the data source, not from this machine's clock,
        /// and as DateTime?, so null has to be handled.
        /// </summary>
        public DateTime? BuildMaster_GetCurrentDateTime() => this.Scalar<DateTime?>("BuildMaster_GetCurrentDateTime");
    }
}
