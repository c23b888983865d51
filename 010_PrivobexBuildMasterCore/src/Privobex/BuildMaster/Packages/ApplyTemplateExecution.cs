/*
 * Writes an application template package into an existing application. ApplyTemplateOverrides
 * picks which groups of raft items and which settings are written. ExecuteAsync loads the target
 * application, downloads the package, and rebuilds its content as a package that carries the
 * target's own name, description and group. It then imports that package into the target with
 * merge behaviour and records which package version was applied.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.Diagnostics;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Packages
{
    /// <summary>
    /// What applying a template writes into the application; everything by default.
    /// </summary>
    public sealed class ApplyTemplateOverrides
    {
        [Persistent, DisplayName("Pipelines")] public bool Pipelines { get; set; } = true;
        [Persistent, DisplayName("Scripts & modules")] public bool Scripts { get; set; } = true;
        [Persistent, DisplayName("Other raft items (files, templates...)")] public bool OtherItems { get; set; } = true;
        [Persistent, DisplayName("Application settings")] public bool Settings { get; set; } = true;

        /// <summary>
        /// True only when all four switches are on, which is the state a new instance starts in.
        /// </summary>
        public bool IsDefault() => this.Pipelines && this.Scripts && this.OtherItems && this.Settings;

        /// <summary>
        /// Types not listed below fall to OtherItems, so a new raft item type is governed by that
        /// switch. For example, a PowerShellScript item with Scripts off is left out, whatever
        /// OtherItems says.
        /// </summary>
        internal bool Applies(RaftItemType type) => type switch
        {
            RaftItemType.Pipeline or RaftItemType.Pipelines or RaftItemType.CommonScriptsPipeline => this.Pipelines,
            RaftItemType.Script or RaftItemType.Scripts or RaftItemType.Module or RaftItemType.OtterScript or RaftItemType.Operations
                or RaftItemType.PowerShellScript or RaftItemType.ScriptModule or RaftItemType.OtterScriptModule => this.Scripts,
            _ => this.OtherItems
        };
    }

    /// <summary>
    /// Writes an application template package (an application package) into an existing application: its raft items,
    /// and its settings, as far as the overrides allow.
    /// </summary>
    public sealed class ApplyTemplateExecution : GeneralExecution, IApplicationGeneralExecution
    {
        private IUserDirectoryUser createdByUser;
        private string createdByUserName;

        [Persistent] public int ApplicationId { get; set; }
        [Persistent] public int PackageSourceId { get; set; }
        [Persistent] public string PackageName { get; set; }
        [Persistent] public string PackageVersion { get; set; }
        /// <summary>What is applied; everything when null.</summary>
        [Persistent] public ApplyTemplateOverrides Overrides { get; set; }
        /// <summary>
        /// Setting the user also copies its Name into the persisted name, and setting null clears
        /// it. Only CreatedByUserName is persisted, so after a reload only the name survives.
        /// </summary>
        public IUserDirectoryUser CreatedByUser { get => this.createdByUser; set { this.createdByUser = value; this.createdByUserName = value?.Name; } }
        [Persistent] public string CreatedByUserName { get => this.createdByUserName; set => this.createdByUserName = value; }

        int? IApplicationGeneralExecution.ApplicationId => this.ApplicationId;

        public override async Task ExecuteAsync(IGeneralExecutionContext context)
        {
            // A null Overrides acts like all four switches on.
            var overrides = this.Overrides ?? new ApplyTemplateOverrides();
            var app = await DB.Applications_GetApplicationAsync(this.ApplicationId).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"There is no application with id {this.ApplicationId}.");
            var template = await ApplicationPackageFeed.DownloadAsync(this.PackageSourceId, this.PackageName, this.PackageVersion, context).ConfigureAwait(false);
            // the application keeps its own URL slug, not the template's
            var configurationXml = template.ConfigurationXml;
            // When the XML cannot be read as a configuration, it passes through unchanged, slug
            // included.
            if (ApplicationConfiguration.TryCreate(configurationXml) is { } configuration)
            {
                configuration.Slug = app.ApplicationConfiguration.Slug;
                configurationXml = configuration.SerializeToPersistedObjectXml();
            }
            // The name, description and group come from the target application, so the import
            // lands in it. The scheme and configuration fields are null when Settings is off.
            var applied = new ApplicationPackage
            {
                Name = app.Application_Name,
                Description = app.Application_Description,
                GroupName = app.ApplicationGroup_Name,
                ReleaseNumberScheme = overrides.Settings ? template.ReleaseNumberScheme : null,
                BuildNumberScheme = overrides.Settings ? template.BuildNumberScheme : null,
                ConfigurationXml = overrides.Settings ? configurationXml : null,
                RaftItems = template.RaftItems.Where(i => overrides.Applies(i.Type)).ToList()
            };

            // The target's name is passed as the import target, and the user's name is passed in
            // place of the user object.
            await applied.ImportAsync(app.Application_Name, null, OverwriteBehavior.Merge, false, this.CreatedByUserName, context.Log, context.CancellationToken).ConfigureAwait(false);
            // Stores the version the downloaded package reports, which need not be the text in
            // PackageVersion.
            await ApplicationPackage.RecordImportedPackageAsync(this.ApplicationId, this.PackageName, template.PackageVersion).ConfigureAwait(false);
            // The count is of the items left after the override filter, not of all items in the
            // template.
            context.Log.Log(MessageLevel.Information, $"Applied template {this.PackageName} {this.PackageVersion} to {app.Application_Name} ({applied.RaftItems.Count} raft items).");
        }
    }
}
