/*
 * Carries a role's id, name and description with Y/N indicators for application and environment
 * scoping, the same indicators that Tasks rows carry.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "Roles_Extended".</summary>
    public sealed partial class Roles_Extended
    {
        public int Role_Id { get; set; }
        public string Role_Name { get; set; }
        public string Role_Description { get; set; }
        public YNIndicator Application_Scopeable_Indicator { get; set; }
        public YNIndicator Environment_Scopeable_Indicator { get; set; }
    }
}
