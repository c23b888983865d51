/*
 * Every two minutes, unless shutdown preparation is enabled, fetches promotions scheduled for the
 * current UTC time and handles each in turn. For each one it checks that the build can be
 * promoted, promotes it, and looks up the target stage. It then creates a deployment execution,
 * using variables parsed from the promotion's XML. A rejected promotion or a failed execution is
 * logged and the loop moves on to the next one. When at least one execution was created, it
 * triggers the execution dispatcher so those executions start without waiting for that runner's
 * own timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Scheduled Promotion Dispatcher")]
    [Description("Promotes builds that have been scheduled.")]
    internal sealed class ScheduledPromotionRunner : TaskRunner
    {
        public override TimeSpan TimedInterval => TimeSpan.FromMinutes(2);

        /// <summary>
        /// The name passed here is the same string as this class's DisplayName.
        /// </summary>
        public static void Run()
        {
            BuildMasterServiceMessengerServer.RunTaskRunner("Scheduled Promotion Dispatcher");
        }

        protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
        {
            if (BuildMasterConfig.Service.ShutdownPreparationEnabled)
            {
                LogSink.LogInformation(this, "Skipping task because Shutdown Preparation mode is currently enabled.");
                return;
            }

            // Set only after DeployBuildAsync succeeds, so a run in which every promotion is
            // rejected or fails does not trigger the dispatcher.
            var anyExecutionsCreated = false;

            LogSink.LogDebug(this, "Checking for scheduled promotions...");
            var promotions = await DB.Promotions_GetScheduledAsync(scheduledDate: DateTime.UtcNow);
            if (promotions.Count == 0)
            {
                LogSink.LogDebug(this, "No scheduled promotions found.");
                return;
            }

            foreach (var promotion in promotions)
            {
                // For example, application App, release 1.2, build 5 and stage Test give
                // "App:1.2:5:Test".
                var promotionDesc = $"{promotion.Application_Name}:{promotion.Release_Number}:{promotion.Build_Number}:{promotion.PipelineStage_Name}";
                LogSink.LogDebug(this, $"Validating scheduled promotion to {promotionDesc}...");
                var build = new BuildModel(promotion.Build_Id, null!);

                // The result is tested as a boolean and also carries FailureReason for the log
                // line when it is false.
                var canPromote = await build.CanPromoteAsync(promotion.PipelineStage_Name);
                if (!canPromote)
                {
                    LogSink.LogDebug(this, $"Cannot promote to {promotionDesc}: {canPromote.FailureReason}");
                    continue;
                }

                var promotionId = await build.PromoteBuildAsync(promotion.PipelineStage_Name, promotion.Comments_Text, false);
                LogSink.LogDebug(this, $"Promoted {promotionDesc} (Promotion ID={promotionId}); initiating execution...");

                // The null-conditional chain gives null when the build has no pipeline, no stages,
                // or no stage with that name; each case is logged and skipped.
                var stage = build.Pipeline?.Stages?.TryGetStage(promotion.PipelineStage_Name);
                if (stage == null)
                {
                    LogSink.LogError(this, $"Pipeline stage {promotion.PipelineStage_Name} is not valid.");
                    continue;
                }

                // Only variable parsing and deployment are inside this try; exceptions from the
                // earlier calls leave RunAsync and end this pass.
                try
                {
                    Dictionary<string, string>? variables = null;
                    if (!string.IsNullOrWhiteSpace(promotion.Variables_Xml))
                    {
                        // Each Variable element anywhere under the root becomes one entry, e.g.
                        // <Vars><Variable Name="A" Value="1"/></Vars> gives {A: "1"}. A repeated
                        // Name or a missing Name attribute makes ToDictionary throw, and the catch
                        // below logs it.
                        variables = XElement.Parse(promotion.Variables_Xml)
                            .Descendants("Variable")
                            .ToDictionary(e => (string)e.Attribute("Name")!, e => (string)e.Attribute("Value")!);
                    }

                    var executionId = await build.DeployBuildAsync(promotionId, variables);
                    LogSink.LogDebug(this, $"Created execution (ID={executionId}) for promotion (ID={promotionDesc}).");
                    anyExecutionsCreated = true;
                }
                catch (Exception ex)
                {
                    LogSink.LogError(this, $"Could not create execution for promotion (ID={promotionDesc}): {ex.Message}");
                }
            }

            // Runs once after the loop, not once per execution.
            if (anyExecutionsCreated)
            {
                //Start executions immediately
                ExecutionDispatcherRunner.Run();
            }
        }
    }
}
