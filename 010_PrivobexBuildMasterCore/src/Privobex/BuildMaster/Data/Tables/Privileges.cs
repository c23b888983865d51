/*
 * Carries one row of Privileges: a principal by type code and name, a role, optional scope ids and
 * a privilege type code.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Privileges".</summary>
    public sealed partial class Privileges
    {
        public int Privilege_Id { get; set; }
        public string PrincipalType_Code { get; set; }
        public string Principal_Name { get; set; }
        public int Role_Id { get; set; }
        /// <summary>
        /// Each scope id is nullable.
        /// </summary>
        public int? ApplicationGroup_Id { get; set; }
        public int? Application_Id { get; set; }
        public int? Environment_Id { get; set; }
        public string PrivilegeType_Code { get; set; }
    }
}
