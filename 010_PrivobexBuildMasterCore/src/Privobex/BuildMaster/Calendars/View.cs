using System.Collections.Generic;
using Privobex.BuildMaster.Calendars.Filters;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>A saved view of a calendar: what it shows (its scope and item types) and in which colours.</summary>
    public sealed class View
    {
        /// <summary>The CalendarView_Id of the stored view; null for a new one.</summary>
        public int? Id { get; set; }
        [Persistent]
        public string Name { get; set; }
        [Persistent]
        public string BackgroundColor { get; set; }
        [Persistent]
        public string ForegroundColor { get; set; }
        [Persistent]
        public Scope Scope { get; set; } = new();
        [Persistent]
        public ViewItemType ItemType { get; set; }

        /// <summary>One item per type the view shows.</summary>
        public IEnumerable<ViewItem> GetViewItems()
        {
            if ((this.ItemType & ViewItemType.PastDeployments) != 0)
                yield return new PastDeploymentsViewItem();
            if ((this.ItemType & ViewItemType.ScheduledDeployments) != 0)
                yield return new ScheduledDeploymentsViewItem();
            if ((this.ItemType & ViewItemType.GateWindowDates) != 0)
                yield return new GateWindowDatesViewItem();
            if ((this.ItemType & ViewItemType.ReleaseTargetDates) != 0)
                yield return new ReleaseTargetDatesViewItem();
        }

        /// <summary>Null for a row whose configuration can't be read.</summary>
        internal static View Create(CalendarViews row)
        {
            if (!Persistence.TryDeserializeFromPersistedObjectXml<View>(row.CalendarView_Configuration, out var view, true))
                return null;
            view.Id = row.CalendarView_Id;
            view.Scope ??= new();
            return view;
        }
    }

    /// <summary>What a view covers; a null member covers all.</summary>
    public sealed class Scope
    {
        [Persistent]
        public int? ApplicationId { get; set; }
        [Persistent]
        public string PipelineName { get; set; }
        [Persistent]
        public string PipelineStageName { get; set; }
        [Persistent]
        public int? EnvironmentId { get; set; }

        internal bool Matches(int? applicationId, string pipelineName, string stageName)
            => (this.ApplicationId == null || this.ApplicationId == applicationId)
            && (string.IsNullOrEmpty(this.PipelineName) || string.Equals(this.PipelineName, pipelineName, System.StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(this.PipelineStageName) || string.Equals(this.PipelineStageName, stageName, System.StringComparison.OrdinalIgnoreCase));
    }
}
