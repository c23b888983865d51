namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "RoleTasks".</summary>
    public sealed partial class RoleTasks
    {
        public int Role_Id { get; set; }
        public int Task_Id { get; set; }
    }
}
