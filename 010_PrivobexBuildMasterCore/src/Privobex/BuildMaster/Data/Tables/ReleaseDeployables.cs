/*
 * Links a release to a deployable by their ids, with an inclusion type code and a referenced
 * release number.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ReleaseDeployables".</summary>
    public sealed partial class ReleaseDeployables
    {
        public int Release_Id { get; set; }
        public int Deployable_Id { get; set; }
        public string InclusionType_Code { get; set; }
        public string Referenced_Release_Number { get; set; }
    }
}
