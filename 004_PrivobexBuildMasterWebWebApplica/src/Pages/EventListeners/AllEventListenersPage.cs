/*
 * Builds the event listener list page. One database context loads every listener together with its
 * application, group, stage and event link rows. Each listener's stored configuration is
 * deserialized, and a row is added to one of two tables: listeners owned by the current user, or
 * everyone else's. Listeners whose configuration fails to load appear as error rows instead. Each
 * delete link calls an Ajax method that rechecks ownership or admin rights before deleting, and
 * viewing the page requires a non-anonymous user.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Documentation;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.EventListeners
{
    /// <summary>
    /// Any logged-in user may view the page, because ValidatePrivileges only rejects null or
    /// anonymous users. Admin rights decide whether the second table is shown and whether other
    /// users' listeners can be deleted.
    /// </summary>
    [PageTitle("Event Listeners")]
    [CanonicalUrl("/event/listeners")]
    internal sealed class AllEventListenersPage : BuildMasterSimplePage, Privobex.BuildMaster.Web.Security.IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AllEventListenersPage>();

        protected override void CreateChildControls()
        {
            using (var context = new DB.Context())
            {
                // The result holds separate row sets for listeners and for their application,
                // group, stage and event links, which are matched below by EventListener_Id.
                var data = context.EventListeners_GetEventListeners(null);
                var allApplications = ApplicationCache.GetApplications(false);
                var allGroups = context.ApplicationGroups_GetApplicationGroups().ToList();

                // Each GroupJoin keeps every listener even when it has no matching rows, giving it
                // an empty collection. The later Join against the cached applications and groups
                // is an inner join, so a link whose id is missing from the cache is dropped. Event
                // codes go into a hash set, which removes duplicates. The query is lazy, so
                // deserialization happens while the foreach runs inside the using block, once per
                // listener.
                var eventListeners = data.EventListeners
                    .GroupJoin(data.EventListenerApplications, e => e.EventListener_Id, a => a.EventListener_Id, (e, applications) => new { e, applications })
                    .GroupJoin(data.EventListenerApplicationGroups, a => a.e.EventListener_Id, g => g.EventListener_Id, (a, groups) => new { a.e, a.applications, groups })
                    .GroupJoin(data.EventListenerStages, a => a.e.EventListener_Id, n => n.EventListener_Id, (a, stages) => new { a.e, a.applications, a.groups, stages })
                    .GroupJoin(data.EventListenerEvents, a => a.e.EventListener_Id, v => v.EventListener_Id, (a, events) => new { a.e, a.applications, a.groups, a.stages, events })
                    .Select(a => new { a, result = TryGetEventListener(a.e) })
                    .Select(
                        a => new
                        {
                            Id = a.a.e.EventListener_Id,
                            Data = a.a.e,
                            Instance = a.result.Item1,
                            ComponentConfig = a.result.Item1?.GetType().GetCustomAttribute<EventListenerPropertiesAttribute>(),
                            Name = a.result.Item1?.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName,
                            Applications = a.a.applications.Join(allApplications, k => k.Application_Id, a2 => a2.Application_Id, (l, a2) => a2).ToList(),
                            ApplicationGroups = a.a.groups.Join(allGroups, g => g.ApplicationGroup_Id, g2 => g2.ApplicationGroup_Id, (g, g2) => g2).ToList(),
                            Stages = a.a.stages,
                            Events = a.a.events.Select(v => v.Event_Code).ToHashSet(),
                            Error = a.result.Item2
                        }
                    );

                // The delete links name this div as their UpdateOnClose target, so both tables
                // inside it are refreshed after a deletion.
                var divTables = new Div { ID = "divTables", IsIdRequired = false };

                // There are four header columns: the description, Applications, Stages and a
                // 50-wide action column.
                var tblListeners = 
                    new StyledTable(new StyledTableHeaderRow("My Event Listeners", new Span("Applications") { Style = "font-weight: normal" }, new Span("Stages") { Style = "font-weight: normal" }, new StyledTableHeaderCell(" ") { Width = 50})) 
                    { ID = "tblListeners" };
                var tblOtherListeners = 
                    new StyledTable(new StyledTableHeaderRow("All Other Event Listeners", new Span("Applications") { Style = "font-weight: normal" }, new Span("Stages") { Style = "font-weight: normal" }, new StyledTableHeaderCell(" ") { Width = 50 }))
                    { ID = "tblAllListeners "};

                foreach (var e in eventListeners)
                {
                    // show exceptions for broken event listeners
                    if (e.Error != null)
                    {
                        // A broken listener always goes to the second table, whoever owns it. Its
                        // single cell spans all four columns.
                        tblOtherListeners.Rows.Add(
                            new StyledTableRow(
                                new StyledTableCell(new InfoBlock(e.Error) { BlockType = InfoBlockType.Error, Solid = false}) { ColumnSpan = 4}
                            )
                        );
                    }
                    else
                    {
                        // The stored owner is copied onto the deserialized instance before its
                        // custom description is requested.
                        e.Instance.OwnerUsername = e.Data.Owner_User_Name;
                        var customDescription = e.Instance.GetCustomDescription();

                        // When GetCustomDescription returns null, the text falls back to the
                        // DisplayName attribute. The "owned by" line is hidden when the owner is
                        // null or empty.
                        var tr = new StyledTableRow(
                            new Div(
                                new Div(new LiteralHtml(customDescription == null ? e.Name : customDescription.ToHtml(), false)) { Class = "hilite-container" },
                                new Div("owned by ", e.Data.Owner_User_Name ?? "")
                                {
                                    Style = "font-style:italic;font-size:11px",
                                    Visible = !string.IsNullOrEmpty(e.Data.Owner_User_Name)
                                }
                            )
                        );

                        // Groups take precedence: if any group link exists, only group names are
                        // listed and application links are not shown. Otherwise "all applications"
                        // appears only when no application survived the cache join. This also
                        // happens when every linked application is missing from the cache.
                        if (e.ApplicationGroups.Any())
                            tr.Cells.Add(new StyledTableCell(e.ApplicationGroups.Select(g => new Div(g.ApplicationGroup_Name))));
                        else
                            tr.Cells.Add(new StyledTableCell(e.Applications.Select(a => new Div(new A(a.Application_Name) { Href = ApplicationOverviewPage.BuildUrl(a.Application_Id) })), new I("all applications") { Visible = !e.Applications.Any() }));

                        // Stage names are written one after another, each followed by a space.
                        // "all stages" shows only when there are no stage rows.
                        tr.Cells.Add(new StyledTableCell(e.Stages.Select(e => new Span(e.PipelineStage_Name + " ")), new I("all stages") { Visible = !e.Stages.Any() }));
                        // The delete link asks for confirmation and then calls
                        // DeleteEventListenerAsync with this row's id.
                        tr.Cells.Add(new StyledTableCell(new ActionButtonContainer(
                                new SmallEditButton { Href = CreateOrEditEventListenerPage.BuildUrl(e.Id) },
                                new ActionHyperLink
                                {
                                    ActionHandler = ActionHandlerDirective.CreateAsync<int>(DeleteEventListenerAsync, e.Id),
                                    ConfirmationMessage = "Are you sure you want to delete this event listener? This cannot be undone.",
                                    Class = "SmallDeleteButton",
                                    UpdateOnClose = divTables
                                })
                            )
                        );

                        // This is an exact, case-sensitive string comparison against the current
                        // user's name.
                        if (e.Data.Owner_User_Name == WebUserContext.UserInfo.Name)
                            tblListeners.Rows.Add(tr);
                        else
                            tblOtherListeners.Rows.Add(tr);
                    }
                }

                // A count of one means only the header row is present, so no owned listener was
                // added.
                if (tblListeners.Rows.Count == 1) {
                    tblListeners.Rows.Add(new StyledTableRow(new StyledTableCell("You do not own any event listeners.") { ColumnSpan = 5 }));
                }

                // The create button row is added after the empty message, so it is always the last
                // row of the first table.
                tblListeners.Rows.Add(new StyledTableRow(new StyledTableCell(new ActionButtonContainer(new OpenModalButtonLink { InnerText = "Create Event Listener", Href = SelectNewEventListenerPage.BuildUrl() })) { ColumnSpan = 5 }));

                // Error rows count here too, so the empty message appears only when no other-owner
                // or broken listener exists.
                if (tblOtherListeners.Rows.Count == 1) {
                    tblOtherListeners.Rows.Add(new StyledTableRow(new StyledTableCell("There are no event listeners configured.") { ColumnSpan = 5 }));
                }
                
                // The second table, including every error row, is built anyway but shown only to
                // users allowed Admin_ConfigureBuildMaster.
                tblOtherListeners.Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);

                AhControls.Add(divTables.Controls, new BorderBox(tblListeners), new BorderBox(tblOtherListeners));

                // divTables already holds both bordered tables, and it is placed under the
                // breadcrumb in the main content.
                AhControls.Add(this.MainContent,
                    new BreadcrumbBanner { { "System Overview", BuildMasterOverviewPage.BuildUrl() }, "Event Listeners" },
                    new Privobex.Web.Controls.Layout.ContentContainer(divTables)
                );
            }
        }

        /// <summary>
        /// On success this returns the instance and a null message. If anything throws, it returns
        /// a null instance and a message containing the listener id. The caller treats a non-null
        /// Item2 as the failure case.
        /// </summary>
        private static Tuple<EventListenerBase, string> TryGetEventListener(Privobex.BuildMaster.Data.Tables.EventListeners e)
        {
            try
            {
                return Tuple.Create(Persistence.DeserializeFromPersistedObjectXml<EventListenerBase>(e.EventListener_Configuration, true), (string)null);
            }
            catch (Exception ex)
            {
                return Tuple.Create((EventListenerBase)null, $"Error loading event listener (ID={e.EventListener_Id}): {ex.Message}");
            }
        }
        [AjaxMethod, Privobex.Security.ForceManualTaskValidation]
        private static async Task DeleteEventListenerAsync(int eventListenerId)
        {
            using (var context = new DB.Context())
            {
                // An unknown id gives no row, and the method then returns without error or
                // deletion.
                var data = await context.EventListeners_GetEventListenerAsync(eventListenerId);
                var eventListener = data?.EventListeners?.FirstOrDefault();

                if (eventListener != null)
                {
                    // A user may delete their own listeners, compared case-insensitively. Anyone
                    // else's requires Admin_ConfigureBuildMaster, and ValidatePrivileges is
                    // called before the delete runs.
                    if (!string.Equals(eventListener.Owner_User_Name, WebUserContext.UserInfo.Name, StringComparison.OrdinalIgnoreCase))
                        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);

                    // This line is reached only when the listener exists and the privilege check
                    // did not throw.
                    await context.EventListeners_DeleteEventListenerAsync(eventListenerId);
                }
            }
        }

        /// <summary>
        /// This page-level check rejects a missing user or the anonymous user by throwing
        /// SecurityException. No task permission is required here.
        /// </summary>
        void Privobex.BuildMaster.Web.Security.IPrivilegesValidator.ValidatePrivileges()
        {
            var user = Privobex.BuildMaster.Web.Security.WebUserContext.UserInfo;
            if (user == null || user == Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser)
            {
                throw new SecurityException("You must be logged in to view this page.");
            }
        }
    }
}
