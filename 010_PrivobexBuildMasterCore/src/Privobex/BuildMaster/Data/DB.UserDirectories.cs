/*
 * Lists user directories, creates or updates one and returns its id, enables or disables one, and
 * deletes one. Static members forward to Context.Default. Context members pass their arguments as
 * the positional parameters $1, $2… of the routine with the same name, so the order of the
 * arguments, not their names, decides which parameter each one fills.
 */
using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<UserDirectories> UserDirectories_GetDirectories() => Context.Default.UserDirectories_GetDirectories();
    /// <summary>
    /// A null UserDirectory_Id asks for a new directory. The id the routine returns is converted to
    /// int? by StrongDataReader.ConvertTo inside Scalar.
    /// </summary>
    public static int? UserDirectories_CreateOrUpdateDirectory(string UserDirectory_Name, string UserDirectory_Configuration, int? Order_Sequence, int? UserDirectory_Id)
        => Context.Default.UserDirectories_CreateOrUpdateDirectory(UserDirectory_Name, UserDirectory_Configuration, Order_Sequence, UserDirectory_Id);
    /// <summary>
    /// Enabled_Indicator is a YNIndicator rather than a bool. The id goes as $1 and the indicator
    /// as $2.
    /// </summary>
    public static void UserDirectories_SetEnabled(int UserDirectory_Id, YNIndicator Enabled_Indicator) => Context.Default.UserDirectories_SetEnabled(UserDirectory_Id, Enabled_Indicator);
    public static void UserDirectories_DeleteDirectory(int UserDirectory_Id) => Context.Default.UserDirectories_DeleteDirectory(UserDirectory_Id);

    partial class Context
    {
        public List<UserDirectories> UserDirectories_GetDirectories() => this.Rows<UserDirectories>("UserDirectories_GetDirectories");

        /// <summary>A new directory when none has the id (which may be given), else the directory updated; returns its id.</summary>
        public int? UserDirectories_CreateOrUpdateDirectory(string UserDirectory_Name, string UserDirectory_Configuration, int? Order_Sequence, int? UserDirectory_Id)
            => this.Scalar<int?>("UserDirectories_CreateOrUpdateDirectory", UserDirectory_Name, UserDirectory_Configuration, Order_Sequence, UserDirectory_Id);
        public void UserDirectories_SetEnabled(int UserDirectory_Id, YNIndicator Enabled_Indicator) => this.Call("UserDirectories_SetEnabled", UserDirectory_Id, Enabled_Indicator);
        public void UserDirectories_DeleteDirectory(int UserDirectory_Id) => this.Call("UserDirectories_DeleteDirectory", UserDirectory_Id);
    }
}
