using System;
using Privobex.BuildMaster.Rafts;

namespace Privobex.BuildMaster.Data.Tables
{
    partial class Applications_Extended
    {
        private global::Privobex.BuildMaster.Applications.ApplicationConfiguration configuration;

        /// <summary>The settings parsed from <see cref="ApplicationConfiguration_Xml"/>; new defaults when none are stored.</summary>
        public global::Privobex.BuildMaster.Applications.ApplicationConfiguration ApplicationConfiguration
        {
            get => this.configuration ??= global::Privobex.BuildMaster.Applications.ApplicationConfiguration.TryCreate(this.ApplicationConfiguration_Xml) ?? new();
            set => this.configuration = value;
        }

        /// <summary>The application's raft; the default raft when it has none.</summary>
        public RaftId RaftId => this.Raft_Id is int id ? new RaftId(id, this.Raft_Name) : RaftId.DefaultRaftId;

        /// <summary>An application that the Git and CI creation flows made and that was never completed (see CreateDraftApplication).</summary>
        public bool IsDraft => !this.Active_Indicator && this.Application_Name?.StartsWith("draft-ah", StringComparison.Ordinal) == true;
    }

    partial class ApplicationGroups
    {
        public string NameWithParentGroups => ApplicationCache.GetNameWithParentGroups(this);
    }
}
