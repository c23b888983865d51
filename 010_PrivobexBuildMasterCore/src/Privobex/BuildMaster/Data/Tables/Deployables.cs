namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Deployables".</summary>
    public sealed partial class Deployables
    {
        public int Deployable_Id { get; set; }
        public int Application_Id { get; set; }
        public string Deployable_Name { get; set; }
    }
}
