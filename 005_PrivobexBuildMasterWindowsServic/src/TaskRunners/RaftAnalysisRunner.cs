/*
 * Every four hours, walks the global items and then those of each cached application, reads every
 * module and script item, derives a short description for each, and records the whole set in the
 * database in one call. DiscoverAllItemsAsync fills a HashSet through the local AnalyzeAsync, and
 * duplicates are decided by DiscoveredRaftItem's equality, so an item seen twice keeps the
 * description from its first sighting. Parse failures become description text or warnings rather
 * than stopping the pass; an exception while listing items ends discovery early, and whatever was
 * gathered so far is still recorded.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.TableTypes;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication.TaskRunners;

[DisplayName("Raft Analyzer")]
[Description("Performs routine maintenance on rafts and updates cached metadata about raft items.")]
internal sealed class RaftAnalysisRunner : TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromHours(4);

    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        if (BuildMasterConfig.Service.ShutdownPreparationEnabled)
        {
            this.LogInformation("Skipping task because Shutdown Preparation mode is currently enabled.");
            return;
        }

        this.LogDebug("Discovering raft items...");
        var items = await DiscoverAllItemsAsync();
        this.LogDebug($"Discovered {items.Count} items.");

        this.LogDebug("Recording discovered items in database...");
        // Each item becomes one table-type row through GetRecord.
        await DB.Rafts_RecordDiscoveredItemsAsync(
            items.Select(i => i.GetRecord())
        );
        this.LogDebug("Items recorded.");
    }

    private async Task<HashSet<DiscoveredRaftItem>> DiscoverAllItemsAsync()
    {
        var items = new HashSet<DiscoveredRaftItem>();
        // The application list is read once, before any analysis starts.
        var allApplications = ApplicationCache.GetApplications();

        // Called with no argument for the global pass, so the lookups are made with a null id.
        async Task AnalyzeAsync(int? applicationId = null)
        {
            var modules = await RaftItems.GetItemsAsync((ApplicationId)applicationId, RaftItemType.Module);
            var webServices = await RaftItems.GetItemsAsync((ApplicationId)applicationId, RaftItemType.Script);
            foreach (var module in modules)
            {
                string description = null;

                // Declared outside the try so finally can dispose it even when Compile or OpenRead
                // throws.
                Stream stream = null;
                try
                {
                    stream = module.Item.OpenRead();
                    var output = Privobex.ExecutionEngine.Parser.Compiler.Compile(stream);
                    // Only the first compiler error is kept; with no errors the description is the
                    // rest of the first header starting with "Description ", so "Description
                    // Deploys site" gives "Deploys site", and no such header gives null.
                    if (output.Errors.Any())
                    {
                        description = "Error: " + output.Errors.First().Message;
                    }
                    else
                    {
                        description = output.AdditionalHeaders.FirstOrDefault(s => s.StartsWith("Description "))?.Substring("Description ".Length);
                    }
                }
                catch (Exception ex)
                {
                    description = "Error reading: " + ex.Message;
                }
                finally
                {
                    stream?.Dispose();
                }

                items.Add(new DiscoveredRaftItem(module.RaftItemId.RaftId.Id, module.ApplicationId, module.RaftItemId.ItemType, module.ItemName, null, description));
            }

            foreach (var webService in webServices)
            {
                Privobex.Extensibility.ScriptLanguages.ScriptInfo info = null;
                // Failures here only log a warning; the script is still added, with a null summary
                // if GetScriptInfo threw, or with its summary even when LoadError is set.
                try
                {
                    info = Scripting.GetScriptInfo(webService);
                    if (info.LoadError != null)
                    {
                        this.LogWarning($"Error while parsing script {webService.RaftItemId}: {info.LoadError.Message}.");
                    }
                }
                catch (Exception ex)
                {
                    this.LogWarning($"Error parsing script {webService.RaftItemId}: {ex.Message}.");
                }
                items.Add(new DiscoveredRaftItem(webService.RaftItemId.RaftId.Id, webService.ApplicationId, webService.RaftItemId.ItemType, webService.ItemName, null, info?.Summary));
            }
        }

        // An exception for one application stops the loop for all remaining ones, but the set
        // returned keeps everything added before it.
        try
        {
            this.LogDebug("Analyzing global scripts...");
            await AnalyzeAsync();

            foreach (var application in allApplications)
            {
                this.LogDebug("Analyzing scripts for application  " + application.Application_Name + "...");
                await AnalyzeAsync(applicationId: application.Application_Id);
            }
        }
        catch (Exception ex)
        {
            this.LogError($"Error reading scripts.", ex);
        }

        return items;
    }

    /// <summary>
    /// Equality uses raft id, application id, item type and case-insensitive name; display name and
    /// description play no part in it.
    /// </summary>
    private sealed class DiscoveredRaftItem(int raftId, int? applicationId, RaftItemType itemType, string name, string displayName, string description) : IEquatable<DiscoveredRaftItem>
    {
        public int RaftId { get; } = raftId;
        public int? ApplicationId { get; } = applicationId;
        public RaftItemType ItemType { get; } = itemType;
        public string Name { get; } = name;
        public string DisplayName { get; } = displayName?.Trim().NullIf(string.Empty);
        public string Description { get; } = description?.Trim().NullIf(string.Empty);

        public bool Equals(DiscoveredRaftItem other)
        {
            return other is not null && this.RaftId == other.RaftId && this.ApplicationId == other.ApplicationId && this.ItemType == other.ItemType && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }
        public override bool Equals(object obj) => this.Equals(obj as DiscoveredRaftItem);
        /// <summary>
        /// ApplicationId is left out of the hash, which stays consistent with Equals because every
        /// field read here is also compared there. RaftId 1 and ItemType 2 give 1048576 | 536870912
        /// | 2048 = 537921536, XORed with the case-insensitive name hash.
        /// </summary>
        public override int GetHashCode() => ((this.RaftId << 20) | ((int)this.ItemType << 28) | ((int)this.ItemType << 10)) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);

        /// <summary>
        /// A null ApplicationId is written as 0 via GetValueOrDefault.
        /// </summary>
        public DiscoveredRaftItemEntry GetRecord()
        {
            return new DiscoveredRaftItemEntry
            {
                Raft_Id = this.RaftId,
                Application_Id = this.ApplicationId.GetValueOrDefault(),
                RaftItemType_Code = (int)this.ItemType,
                RaftItem_Name = this.Name,
                DisplayName_Text = this.DisplayName,
                Description_Text = this.Description
            };
        }
    }
}
