/*
 * Carries one row of Environments as settable properties.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Environments".</summary>
    public sealed partial class Environments
    {
        public int Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public string Environment_Description { get; set; }
        /// <summary>
        /// Nullable, so a row may have no parent environment.
        /// </summary>
        public int? Parent_Environment_Id { get; set; }
        /// <summary>
        /// May be null as well.
        /// </summary>
        public int? Display_Sequence { get; set; }
    }
}
