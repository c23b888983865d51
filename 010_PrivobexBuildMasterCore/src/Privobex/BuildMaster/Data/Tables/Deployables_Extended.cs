/*
 * Carries one view row: a deployable with its application's id and name, plus two counts.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "Deployables_Extended".</summary>
    public sealed partial class Deployables_Extended
    {
        public int Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        /// <summary>
        /// Both counts are plain int, so they cannot be null.
        /// </summary>
        public int Dependencies_Count { get; set; }
        public int Dependants_Count { get; set; }
    }
}
