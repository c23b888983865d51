/*
 * Is partial; its other part adds NameWithParentGroups, which hands this row to
 * ApplicationCache.GetNameWithParentGroups.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ApplicationGroups".</summary>
    public sealed partial class ApplicationGroups
    {
        public int ApplicationGroup_Id { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public string ApplicationGroup_Description { get; set; }
        /// <summary>
        /// Nullable; holds another group's id.
        /// </summary>
        public int? Parent_ApplicationGroup_Id { get; set; }
    }
}
