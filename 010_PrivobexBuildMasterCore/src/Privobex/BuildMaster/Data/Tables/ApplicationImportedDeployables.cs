namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ApplicationImportedDeployables".</summary>
    public sealed partial class ApplicationImportedDeployables
    {
        public int Application_Id { get; set; }
        public int Deployable_Id { get; set; }
    }
}
