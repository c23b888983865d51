/*
 * Carries one view row: the Environments columns plus the parent's name and a server count.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "Environments_Extended".</summary>
    public sealed partial class Environments_Extended
    {
        public int Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public string Environment_Description { get; set; }
        public int? Parent_Environment_Id { get; set; }
        /// <summary>
        /// A string beside the nullable parent id, so it may be null.
        /// </summary>
        public string Parent_Environment_Name { get; set; }
        public int? Display_Sequence { get; set; }
        /// <summary>
        /// Plain int, so never null.
        /// </summary>
        public int Servers_Count { get; set; }
    }
}
