namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "DeployableDependencies".</summary>
    public sealed partial class DeployableDependencies
    {
        public int Deployable_Id { get; set; }
        public int DependsOn_Deployable_Id { get; set; }
    }
}
