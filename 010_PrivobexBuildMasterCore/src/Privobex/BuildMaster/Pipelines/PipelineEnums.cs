namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>How a stage runs its targets, or a target runs across its servers.</summary>
    public enum TargetExecutionMode
    {
        Sequential,
        Parallel
    }

    /// <summary>Which servers a stage target runs on.</summary>
    public enum DefaultTargetServerContext
    {
        NotSet,
        SpecificServersByName,
        AllActiveServersInEnvironment,
        AllActiveServersWithRole,
        ServerPool,
        DoNotModify
    }

    /// <summary>What unit test results a build needs to enter a stage.</summary>
    public enum UnitTestRequirements
    {
        Ignore,
        Pass,
        NoneMustFail
    }
}
