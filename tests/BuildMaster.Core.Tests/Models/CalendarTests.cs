/*
 * Checks calendar visibility and calendar views. Calendars are created with a scope code and an
 * owner, and a UserContext built from TestUser decides which calendars are visible and which are
 * manageable. Views are stored as persisted XML under a calendar and reloaded through
 * Calendar.Create, which is then asked for the entries each view yields inside a month range.
 * TestUser is an in-memory directory user that BuildModelTests also imports.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Calendars.Filters;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Core.Tests.Models;

[Collection("Database")]
public sealed class CalendarTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        ApplicationCache.Invalidate();
        UserContext.InvalidateCache();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public void UsersSeeGlobalTeamAndOwnCalendarsAndManageOnlyTheirOwn()
    {
        DB.Calendars_CreateOrUpdateCalendar("Everyone", "G", null, null);
        DB.Calendars_CreateOrUpdateCalendar("Ops", "T", "ops", null);
        DB.Calendars_CreateOrUpdateCalendar("Mine", "P", "alice", null);
        DB.Calendars_CreateOrUpdateCalendar("Bob's", "P", "bob", null);
        // This user belongs to group ops, so it sees the ops team calendar but not another user's
        // personal calendar.
        var alice = new UserContext(new TestUser("alice", "ops"));

        // Visible calendars are expected sorted by name rather than in creation order.
        Assert.Equal(["Everyone", "Mine", "Ops"], Calendar.EnumerateUserCalendars(alice).Select(c => c.Data.Calendar_Name));
        // Only the user's own personal calendar is manageable.
        var mine = Assert.Single(Calendar.EnumerateCalendarsManageableByUser(alice));
        Assert.Equal(CalendarType.Personal, mine.Type);
        Assert.NotNull(mine.Data.ModifiedOn_Date);
        // A null id yields null rather than throwing.
        Assert.Null(Calendar.Create(null));
        Assert.Equal("T", Calendar.ConvertType(CalendarType.Shared));
    }

    [Fact]
    public void ViewsKeepTheirOrderAndScopeAndShowTheReleaseTargetDatesTheyCover()
    {
        DB.Calendars_CreateOrUpdateCalendar("Everyone", "G", null, null);
        var id = DB.Calendars_GetCalendars().Single().Calendar_Id;
        var first = new View { Name = "Rel", ItemType = ViewItemType.ReleaseTargetDates, Scope = { PipelineName = "Rel" } };
        DB.CalendarViews_CreateOrUpdateCalendarView(id, first.SerializeToPersistedObjectXml(), null);
        DB.CalendarViews_CreateOrUpdateCalendarView(id, new View { Name = "Other", Scope = { PipelineName = "Other" }, ItemType = ViewItemType.ReleaseTargetDates }.SerializeToPersistedObjectXml(), null);

        // Views keep their insertion order, not name order.
        var views = Calendar.Create(id).Views;
        Assert.Equal(["Rel", "Other"], views.Select(v => v.Name));
        views[0].Name = "Renamed";
        // Passing the view's id updates it in place, so its position is unchanged.
        DB.CalendarViews_CreateOrUpdateCalendarView(id, views[0].SerializeToPersistedObjectXml(), views[0].Id);
        Assert.Equal(["Renamed", "Other"], Calendar.Create(id).Views.Select(v => v.Name));

        // The wait is synchronous because this fact is not async.
        this.db.ExecuteAsync(
            """
            INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'App');
            INSERT INTO "Releases" ("Release_Id", "Application_Id", "Release_Number", "Release_Sequence", "Pipeline_Name") VALUES (1, 1, '1.0', 1, 'Rel');
            INSERT INTO "ReleaseTargetDates" ("Release_Id", "Target_Name", "Start_Date", "End_Date") VALUES (1, 'Go live', '2026-01-30 10:00', '2026-02-02 10:00');
            """).GetAwaiter().GetResult();
        // The target date range starts in the month before this one and ends in it, so it must
        // still appear in this month.
        var month = DateRange.FromMonth(2026, 2);
        views = Calendar.Create(id).Views;
        var entry = Assert.Single(views.SelectMany(v => v.GetViewItems().SelectMany(i => i.GetEntries(v, month))));
        Assert.Equal("Renamed", entry.View.Name);
        // Coverage is checked by day: the range's final day counts and the day after does not.
        Assert.True(entry.DateRange.OccursOnDate(new DateTimeOffset(2026, 2, 2, 0, 0, 0, TimeSpan.Zero)));
        Assert.False(entry.DateRange.OccursOnDate(new DateTimeOffset(2026, 2, 3, 0, 0, 0, TimeSpan.Zero)));

        // Deleting by view id leaves one view.
        DB.Calendars_DeleteCalendarView(views[1].Id);
        Assert.Single(Calendar.Create(id).Views);
    }

    /// <summary>
    /// In-memory directory user whose group checks ignore case and whose equality compares names
    /// only.
    /// </summary>
    internal sealed class TestUser(string name, params string[] groups) : IUserDirectoryUser
    {
        public string Name => name;
        public string DisplayName => name;
        public string EmailAddress => null;
        public bool IsMemberOfGroup(string groupName) => groups.Contains(groupName, StringComparer.OrdinalIgnoreCase);
        public bool Equals(IUserDirectoryUser other) => other?.Name == name;
    }
}
