namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the routine "Pipelines_GetPipelinesUsedByApplications": a pipeline that an application's releases or builds use.</summary>
    public sealed partial class Pipelines_GetPipelinesUsedByApplications
    {
        public int? Application_Id { get; set; }
        public string Pipeline_Name { get; set; }
    }
}
