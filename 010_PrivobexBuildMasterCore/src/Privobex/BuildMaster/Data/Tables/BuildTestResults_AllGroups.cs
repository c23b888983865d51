namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "BuildTestResults_AllGroups".</summary>
    public sealed partial class BuildTestResults_AllGroups
    {
        public int? Application_Id { get; set; }
        public string Group_Name { get; set; }
    }
}
