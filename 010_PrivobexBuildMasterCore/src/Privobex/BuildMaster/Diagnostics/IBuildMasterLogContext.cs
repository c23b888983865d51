using Privobex.BuildMaster.Extensibility;

namespace Privobex.BuildMaster.Diagnostics
{
    /// <summary>
    /// The scope that a message logged by the service belongs to: beside the BuildMaster context, the
    /// schedule, requirement, provider or event listener it concerns.
    /// </summary>
    public interface IBuildMasterLogContext : IBuildMasterContext
    {
        int? ScheduleId { get; }
        int? RequirementId { get; }
        int? ProviderId { get; }
        int? EventListenerId { get; }
        bool DisplayHeaderNotification { get; }
    }
}
