// Stands in for the extension's OtterScript event listener: on each of its events it queues an event-listener execution of its
// script, which the service's execution dispatcher runs in the context of the event (its application, release, build and stage).
using System.ComponentModel;
using Privobex;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Serialization;

namespace ExtensionStandIn.PrivobexCore.EventListeners;

[DisplayName("Run OtterScript")]
[Description("Runs an OtterScript when a deployment starts or ends.")]
public sealed class ScriptEventListener : EventListenerBase
{
    [Persistent]
    [DisplayName("Events")]
    [Description("One event code a line: DeploymentStarted, DeploymentEnded.")]
    public string[] EventCodes { get; set; } = ["DeploymentEnded"];

    [Persistent]
    [DisableVariableExpansion]
    [DisplayName("OtterScript")]
    [Description("The script to run; its variables are those of the event's release, build and stage.")]
    public string[] Script { get; set; }

    public override IEnumerable<string> GetEventTypes() => this.EventCodes ?? [];

    public override async Task EventOccurredAsync(BuildMasterEvent e)
    {
        var text = string.Join("\n", this.Script ?? []);
        await DB.Executions_CreateEventListenerExecutionAsync(null, e.EventOccurrenceId, PrivobexLib.UTF8Encoding.GetBytes(text), e.ApplicationId, (YNIndicator)BuildMasterConfig.Service.HighAvailabilityMode);
    }

    public override RichDescription GetCustomDescription() => new("Run OtterScript on ", new Hilite(string.Join(", ", this.GetEventTypes())));
}
