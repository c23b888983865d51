/*
 * Execution mode letters with their display names. GetValues returns the letters in the order
 * listed, from B through R. GetName matches case-insensitively, so "h" gives "Ad Hoc". An unknown
 * letter comes back unchanged, so "Z" gives "Z".
 */
namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// ExecutionMode_Code: what kind of work an execution runs (the letters that the service's
    /// ActiveExecution.CreateAsync picks its builder by).
    /// </summary>
    public static class ExecutionMode
    {
        /// <summary>
        /// The display name for this code is "Deployment", not the constant's name.
        /// </summary>
        public const string PipelineStageTarget = "B";
        public const string PipelineStage = "S";
        public const string BuildCompletion = "P";
        public const string AdHoc = "H";
        public const string ChangeScript = "D";
        public const string Manual = "M";
        public const string BuildTrigger = "T";
        public const string EventListener = "E";
        public const string RetentionPolicy = "R";

        private static readonly DomainValues values = new(
            (PipelineStageTarget, "Deployment"),
            (PipelineStage, "Pipeline Stage"),
            (BuildCompletion, "Build Completion"),
            (AdHoc, "Ad Hoc"),
            (ChangeScript, "Change Script"),
            (Manual, "Manual"),
            (BuildTrigger, "Build Trigger"),
            (EventListener, "Event Listener"),
            (RetentionPolicy, "Retention Policy")
        );

        public static string[] GetValues() => values.GetValues();
        public static string GetName(string value) => values.GetName(value);
    }
}
