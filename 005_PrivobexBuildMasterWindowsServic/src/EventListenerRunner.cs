/*
 * Runs as a timed service task that passes new BuildMaster event occurrences to the configured
 * event listeners. The task keeps the highest occurrence Id it has handled in lastOccurrenceId,
 * which InitializeAsync seeds and each RunAsync call advances. On each tick, RunAsync loads active
 * listeners with their stage, application and application group filters. It matches every new
 * occurrence against them in Id order, then rebuilds each matching listener from its stored XML.
 * Variables in the rebuilt listener's properties are expanded against a lazily loaded
 * EventListenerVariableContext before the listener is called.
 */
using System.ComponentModel;
using Privobex.Agents;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Event Listener Dispatcher")]
    [Description("Monitors BuildMaster events and notifies any configured event listeners when they have occurred.")]
    internal sealed partial class EventListenerRunner : TaskRunner
    {
        /// <summary>
        /// High-water mark. Only occurrences after this Id are queried, and it rises after every
        /// batch, whatever happens to the listeners.
        /// </summary>
        private int lastOccurrenceId;

        public static void Run() => BuildMasterServiceMessengerServer.RunTaskRunner("Event Listener Dispatcher", null);

        /// <summary>
        /// The throttle setting is read as whole seconds; a value of 30 gives a 30-second interval
        /// between runs.
        /// </summary>
        public override TimeSpan TimedInterval => new TimeSpan(0, 0, BuildMasterConfig.Service.EventListenerThrottle);

        protected override async Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Starts from the Id of the single occurrence this query returns, or 0 when there are
            // none, so older occurrences are not replayed at startup.
            var occurrences = await DB.Events_GetEventOccurrencesAsync(null, 1, null);
            this.lastOccurrenceId = occurrences.FirstOrDefault()?.EventOccurence_Id ?? 0;
        }

        protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
        {
            this.LogDebug($"Checking for event occurrences after #{this.lastOccurrenceId}...");

            // The fetch sits outside the try, so if it throws, lastOccurrenceId is left as it was
            // and the same range is queried next time.
            var eventOccurrences = await DB.Events_GetEventOccurrencesAsync(null, null, this.lastOccurrenceId);
            // The finally advances the mark even on the early returns below, so a batch with no
            // active listeners is skipped for good and is never retried.
            try
            {
                if (eventOccurrences.Count == 0)
                {
                    this.LogDebug("No event listeners need to be run.");
                    return;
                }

                var repo = await DB.EventListeners_GetEventListenersAsync(null);

                // Group joins give each active listener three sets. An empty set means that filter
                // is not applied, and stage names compare without regard to case.
                var eventListeners = (from v in repo.EventListeners
                                      where v.Active_Indicator
                                      join s in repo.EventListenerStages on v.EventListener_Id equals s.EventListener_Id into stages
                                      join a in repo.EventListenerApplications on v.EventListener_Id equals a.EventListener_Id into applications
                                      join g in repo.EventListenerApplicationGroups on v.EventListener_Id equals g.EventListener_Id into groups
                                      select new
                                      {
                                          Listener = v,
                                          Stages = stages.Select(s => s.PipelineStage_Name).ToSortedSet(StringComparer.OrdinalIgnoreCase),
                                          Applications = applications.Select(b => b.Application_Id).ToSortedSet(),
                                          ApplicationGroups = groups.Select(c => c.ApplicationGroup_Id).ToSortedSet()
                                      }).ToList();

                if (eventListeners.Count == 0)
                {
                    this.LogDebug("No event listeners need to be run.");
                    return;
                }

                // Waits for extension loading before any listener configuration is deserialized
                // below.
                await ExtensionsManager.WaitForInitializationAsync();

                // The application group chain is loaded from the database at most once per run,
                // and only if some listener filters on groups.
                var applicationGroups = GetLazyApplicationGroups();

                // Occurrences are dispatched oldest first, whatever order the query returned.
                foreach (var occurrence in from o in eventOccurrences orderby o.EventOccurence_Id select o)
                {
                    // Event details are read from the database only when a stage filter or a
                    // matched listener first needs them.
                    var details = GetLazyEventDetails(occurrence);

                    foreach (var info in eventListeners)
                    {
                        // With Applications {3}, an occurrence with no application is skipped, one
                        // in application 5 is skipped, and one in application 3 continues.
                        if (info.Applications.Count > 0 && (occurrence.Application_Id == null || !info.Applications.Contains(occurrence.Application_Id.Value)))
                            continue;

                        if (info.ApplicationGroups.Count > 0)
                        {
                            if (occurrence.ApplicationGroup_Id == null)
                                continue;

                            // Matches when any group returned by GetAncestors for the occurrence's
                            // group is in the listener's set.
                            if (!applicationGroups.Value.GetAncestors(occurrence.ApplicationGroup_Id.Value).Any(g => info.ApplicationGroups.Contains(g.ApplicationGroup_Id)))
                                continue;
                        }

                        // A stage filter can only match when the occurrence's stage name is known,
                        // either from its details or from its execution.
                        if (info.Stages.Count > 0 && (details.Value.PipelineStageName == null || !info.Stages.Contains(details.Value.PipelineStageName)))
                            continue;

                        try
                        {
                            // The listener is rebuilt for every occurrence, because
                            // EvaluateVariablesAsync overwrites its properties with expanded
                            // values that must not carry over to the next occurrence.
                            var listener = Persistence.DeserializeFromPersistedObjectXml<EventListenerBase>(info.Listener.EventListener_Configuration!, true);
                            listener.OwnerUsername = info.Listener.Owner_User_Name;

                            // The event type check is made after deserializing, so only the
                            // listener itself can say which event codes it handles; matching
                            // ignores case.
                            if (!listener.GetEventTypes().Contains(occurrence.Event_Code, StringComparer.OrdinalIgnoreCase))
                                continue;
                            
                            this.LogInformation($"Running listener (ID {info.Listener.EventListener_Id}) for event {occurrence.Event_Code} ({occurrence.Occurence_Date})");

                            await EvaluateVariablesAsync(listener, details.Value);

                            var e = BuildMasterEventFactory.CreateEventWithDetails(occurrence.Event_Code, occurrence.Application_Id, details.Value.Details, occurrence.EventOccurence_Id);

                            await listener.EventOccurredAsync(e);
                        }
                        catch (Exception ex)
                        {
                            // A failure is logged and affects only this listener and occurrence;
                            // the loop moves on to the rest.
                            this.Log(MessageLevel.Error, $"An error occurred while running event listener (ID {info.Listener.EventListener_Id}) for event {occurrence.Event_Code} ({occurrence.Occurence_Date}): {ex.Message}", ex.ToString(), "Event Listeners", new EventListenerLogContext(info.Listener.EventListener_Id, occurrence.Application_Id), ex);
                        }
                    }
                }
            }
            finally
            {
                // The maximum Id is used rather than the last item, so the mark is correct however
                // the batch was ordered.
                if (eventOccurrences != null && eventOccurrences.Count > 0)
                    this.lastOccurrenceId = eventOccurrences.Max(o => o.EventOccurence_Id);
            }
        }

        /// <summary>
        /// Replaces persistent string and string-collection properties of the listener with their
        /// evaluated values. The first failure is thrown, naming the property, and is caught and
        /// logged by RunAsync.
        /// </summary>
        private static async Task EvaluateVariablesAsync(EventListenerBase eventListener, EventListenerVariableContext details)
        {
            var variableContext = new BuildMasterVariableEvaluationContext(details, null);

            async ValueTask<string> EvaluateVariable(string s)
            {
                var value = await ProcessedString.Parse(s).EvaluateValueAsync(variableContext);
                if (value.ValueType != RuntimeValueType.Scalar)
                    throw new VariableEvaluationException("Invalid variable type; expected text.");
                return value.AsString();
            }

            foreach (var p in Persistence.GetPersistentProperties(eventListener.GetType(), false))
            {
                try
                {
                    if (Attribute.IsDefined(p, typeof(DisableVariableExpansionAttribute)))
                        continue;

                    // Null or blank strings are left unevaluated.
                    if (p.PropertyType == typeof(string))
                    {
                        var value = (string?)p.GetValue(eventListener);
                        if (string.IsNullOrWhiteSpace(value))
                            continue;

                        p.SetValue(eventListener, await EvaluateVariable(value));
                    }
                    else if (typeof(IEnumerable<string>).IsAssignableFrom(p.PropertyType))
                    {
                        // A collection is rebuilt as a string array, keeping blank items as they
                        // are and evaluating the rest. The property must accept a string[] or
                        // SetValue throws.
                        var value = (IEnumerable<string>?)p.GetValue(eventListener);
                        if (value == null)
                            continue;

                        var newValue = new List<string>();
                        foreach (var s in value)
                        {
                            if (string.IsNullOrWhiteSpace(s))
                            {
                                newValue.Add(s);
                                continue;
                            }
                            newValue.Add(await EvaluateVariable(s));
                        }

                        p.SetValue(eventListener, newValue.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    // Wrapping in InvalidOperationException adds the property name to the message
                    // logged by RunAsync.
                    throw new InvalidOperationException("Error evaluating variables in " + p.Name + ": " + ex.Message, ex);
                }
            }
        }

        private static Lazy<EventListenerVariableContext> GetLazyEventDetails(EventOccurences_Extended occurrence)
        {
            // Detail names are grouped without regard to case, and the first value wins. If
            // "Build_Number" is "5" and "build_number" is "6", the key reads as "5". No thread
            // safety is needed because the Lazy is only read inside one run's loop.
            return new Lazy<EventListenerVariableContext>(
                () => new EventListenerVariableContext(
                    DB.Events_GetEventOccurrence(occurrence.EventOccurence_Id).EventOccurenceDetails.GroupBy(d => d.Detail_Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => (object)g.First().Detail_Value, StringComparer.OrdinalIgnoreCase),
                    occurrence.Application_Id
                ),
                LazyThreadSafetyMode.None
            );
        }

        private static Lazy<ApplicationGroupChain> GetLazyApplicationGroups() => new Lazy<ApplicationGroupChain>(() => new ApplicationGroupChain(DB.Context.Default.ApplicationGroups_GetApplicationGroups()), LazyThreadSafetyMode.None);

        [Serializable]
        private sealed partial class EventListenerLogContext : SimpleBuildMasterContext, IBuildMasterLogContext
        {
            /// <summary>
            /// Only the listener Id varies; the provider, schedule and requirement Ids are always
            /// null, and no header notification is shown.
            /// </summary>
            public int? EventListenerId { get; }
            public int? ProviderId => null;
            public int? ScheduleId => null;
            public int? RequirementId => null;
            public bool DisplayHeaderNotification => false;
        }

        /// <summary>
        /// Serves values from the occurrence's detail dictionary and falls back to the pipeline
        /// stage target execution named by its Execution_Id detail. The execution is loaded on
        /// first use.
        /// </summary>
        private sealed class EventListenerVariableContext : IBuildMasterContext
        {
            private Dictionary<string, object> details;
            private Lazy<int?> applicationGroupId;
            private Lazy<PipelineStageTargetExecutions_Extended?> execution;
            private int? applicationId;

            public EventListenerVariableContext(Dictionary<string, object> details, int? occurredInApplicationId)
            {
                this.details = details;
                this.applicationId = occurredInApplicationId;
                // The group comes from the ApplicationGroup_Id detail if it is numeric; otherwise
                // it is looked up from the application's cached record. It is computed once.
                this.applicationGroupId = new Lazy<int?>(() =>
                {
                    int? apgroupId = this.GetInt("ApplicationGroup_Id");
                    if (apgroupId == null)
                    {
                        var aid = this.ApplicationId;
                        if (aid != null)
                        {
                            var app = ApplicationCache.GetApplication(aid.Value);
                            apgroupId = app?.ApplicationGroup_Id;
                        }
                    }

                    return apgroupId;
                });

                // No database call is made when there is no numeric Execution_Id detail.
                this.execution = new Lazy<PipelineStageTargetExecutions_Extended?>(() =>
                {
                    var eid = this.ExecutionId;
                    return eid == null ? null : DB.Builds_GetPipelineStageTargetExecution(eid);
                });
            }

            public int? ApplicationGroupId => this.applicationGroupId.Value;
            /// <summary>
            /// The application Id given to the constructor wins over the detail, which in turn wins
            /// over the execution's value.
            /// </summary>
            public int? ApplicationId => this.applicationId ?? this.GetInt("Application_Id") ?? this.execution?.Value?.Application_Id;
            public string? ReleaseNumber => this.GetString("Release_Number") ?? this.execution?.Value?.Release_Number;
            public string? BuildNumber => this.GetString("Build_Number") ?? this.execution?.Value?.Build_Number;
            public int? ExecutionId => this.GetInt("Execution_Id");
            public int? EnvironmentId => this.GetInt("Environment_Id") ?? this.execution?.Value?.Environment_Id;
            public string? PipelineStageName => this.GetString("PipelineStage_Name") ?? this.execution?.Value?.PipelineStage_Name;
            public int? ServerId => this.GetInt("Server_Id");
            public int? ServerRoleId => null;
            public int? PromotionId => this.GetInt("Promotion_Id") ?? this.execution?.Value?.Promotion_Id;
            public IDictionary<string, object> Details => this.details;
            public int? ProjectId => null;
            public CancellationToken CancellationToken => default;
            /// <summary>
            /// Prefers the execution's build; otherwise it looks the build up by application,
            /// release number and build number, giving null when there is no build number.
            /// </summary>
            public int? BuildId => this.execution?.Value?.Build_Id ?? (this.BuildNumber is string b ? DB.Builds_GetBuild(this.ApplicationId, this.ReleaseNumber, b)?.Build_Id : null);
            public int? ReleaseId => this.execution?.Value?.Release_Id ?? (this.ReleaseNumber is string r ? DB.Releases_GetReleaseSlim(this.ApplicationId, r)?.Release_Id : null);
            /// <summary>
            /// Only gives a pipeline when the execution has already been loaded by another
            /// property; reading this never triggers the database call itself.
            /// </summary>
            RaftItemId? IBuildMasterContext.PipelineId => this.execution?.IsValueCreated == true ? RaftItemId.TryParse(RaftItemType.Pipeline, this.execution.Value.Application_Id, this.execution.Value.Pipeline_Name) : null;
            /// <summary>
            /// Non-string detail values read as null here.
            /// </summary>
            private string? GetString(string key) => this.details.GetValueOrDefault(key) as string;
            /// <summary>
            /// Details come from the database as text, so a numeric string reads as its number
            /// (as does a boxed int); anything else reads as null.
            /// </summary>
            private int? GetInt(string key) => int.TryParse(this.details.GetValueOrDefault(key)?.ToString(), out var value) ? value : null;
        }
    }
}
