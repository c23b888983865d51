namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the routine "Issues_GetIssueTypes": an issue type in use.</summary>
    public sealed partial class Issues_GetIssueTypes
    {
        public string Type_Text { get; set; }
    }
}
