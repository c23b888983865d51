namespace Privobex.Security
{
    /// <summary>A task together with the application, application group and environment it is asked for; null scopes mean none.</summary>
    public readonly struct ScopedTask
    {
        public ScopedTask(BuildMasterSecuredTask task, int? applicationId = null, int? applicationGroupId = null, int? environmentId = null)
        {
            this.Task = task;
            this.ApplicationId = applicationId;
            this.ApplicationGroupId = applicationGroupId;
            this.EnvironmentId = environmentId;
        }

        public ScopedTask(BuildMasterSecuredTask task, BuildMaster.ApplicationId applicationId) : this(task, (int?)applicationId)
        {
        }

        public BuildMasterSecuredTask Task { get; }
        public int? ApplicationId { get; }
        public int? ApplicationGroupId { get; }
        public int? EnvironmentId { get; }
    }
}
