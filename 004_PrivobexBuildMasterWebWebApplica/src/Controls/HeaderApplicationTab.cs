/*
 * Renders the header's application search box as a hidden input plus a script that starts a
 * client-side navigation widget with JSON settings. The settings carry the URL of the
 * GetApplications AJAX method, the user's favorite applications, and the current application's
 * name, id and icon. GetApplications filters applications by search term and view permission, then
 * ApplicationNavigationTree arranges them under their application groups as nested menu items.
 * When no user context is available, nothing is rendered and the AJAX method returns null.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Diagnostics;
using static Privobex.PrivobexLib.Util;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public sealed class HeaderApplicationTab : SimplePageControl
    {
        /// <summary>
        /// Null means no current application: the placeholder falls back to generic text and no
        /// selected value or icon is sent.
        /// </summary>
        private ApplicationId? ApplicationId { get; }
        public HeaderApplicationTab(ApplicationId? applicationId)
        {
            ApplicationId = applicationId;
        }

        /// <summary>
        /// A null or empty search term matches every application; otherwise the term is matched
        /// case-insensitively against the application name or its group name.
        /// </summary>
        [AjaxMethod]
        private static async Task<object?> GetApplications(string? searchTerm)
        {
            if (!WebUserContext.IsAvailable)
                return null;

            var applicationGroups = await DB.ApplicationGroups_GetApplicationGroupsAsync();

            // Ungrouped applications sort first (key 0), then grouped ones by group name and
            // application name; ToLookup keeps source order within each key, so the tree inherits
            // this order.
            var applications = ApplicationCache.GetApplications()
                .Where(a => string.IsNullOrEmpty(searchTerm) || a.Application_Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) || (a.ApplicationGroup_Name?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ?? false))
                .Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ViewApplication, a.ApplicationGroup_Id, a.Application_Id, null, null))
                .OrderBy(a => a.ApplicationGroup_Id != null ? 1 : 0)
                .ThenBy(a => a.ApplicationGroup_Name)
                .ThenBy(a => a.Application_Name);


            // ToList runs the filter and permission checks once before the lookups are built; the
            // menu items returned are lazy sequences evaluated when enumerated.
            var tree = new ApplicationNavigationTree(applications.ToList(), applicationGroups);

            return tree.Enumerate();
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!WebUserContext.IsAvailable)
                return;

            writer.Write("<div id=\"header-app-search\">");
            writer.Write("<input type=\"hidden\" id=\"privobex-bm-appnav\" />");
            writer.Write("</div>");

            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$(function(){");

            writer.Write("$('#privobex-bm-appnav').inedobm_appnav(");

            // create_new_url is null unless the user may create applications, and selected_icon is
            // the icon control's ToString() result.
            JavaScript.WriteJson(writer, new {
                search_url = Ajax.GetUrl((Func<string?, object>)GetApplications),

                favorites = GetFavoriteApplications(),
                placeholder = this.ApplicationId?.Name ?? "Search applications...",
                selected_value = this.ApplicationId?.Id.ToString(),
                selected_icon = this.ApplicationId == null ? null : new ApplicationIcon(this.ApplicationId.Value, ApplicationIconSize.Icon14).ToString(),

                all_apps_url = AllApplicationsPage.BuildUrl(),
                create_new_url = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_CreateApplication, null, null, null, null) ? CreateApplicationPage.BuildUrl() : null,
                can_favorite = true
            });

            writer.Write(");");
            writer.Write("});");
            writer.Write("</script>");
        }

        /// <summary>
        /// Returns null when there is no user context or no favorites; otherwise one "f" group
        /// listing the cached applications whose ids are among the favorites, in cache order.
        /// </summary>
        private static object? GetFavoriteApplications()
        {
            if (!WebUserContext.IsAvailable)
                return null;

            var favorites = UserConfig.FavoriteApplicationIds.ToList();
            if (favorites.Count == 0)
                return null;

            var apps = ApplicationCache.GetApplications()
                .Where(a => favorites.Contains(a.Application_Id));

            return new[]
            {
                new ApplicationNavigationMenuItem("f", "Favorites", apps.Select(a => new ApplicationNavigationMenuItem(a)))
            };
        }

        /// <summary>
        /// Both lookups are keyed by parent group id, with a missing parent mapped to 0 by
        /// GetValueOrDefault, so key 0 holds the top level.
        /// </summary>
        private sealed class ApplicationNavigationTree
        {
            private ILookup<int, ApplicationGroups> groupedApplicationGroups;
            private ILookup<int, Applications_Extended> groupedApplications;

            public ApplicationNavigationTree(IEnumerable<Applications_Extended> applications, IEnumerable<ApplicationGroups> applicationGroups)
            {
                this.groupedApplicationGroups = applicationGroups.ToLookup(g => g.Parent_ApplicationGroup_Id.GetValueOrDefault());
                this.groupedApplications = applications.ToLookup(a => a.ApplicationGroup_Id.GetValueOrDefault());
            }

            /// <summary>
            /// Top-level groups are kept only if some application sits beneath them at any depth,
            /// and ungrouped applications follow after all groups.
            /// </summary>
            public IEnumerable<ApplicationNavigationMenuItem> Enumerate()
            {
                var applicationGroups = this.groupedApplicationGroups[0];
                var applications = this.groupedApplications[0];

                var items = applicationGroups.Select(
                    g => this.BuildNavigationMenuItemRecursive(g)
                ).Where(
                    i => ContainsAnyDescendantApplications(i)
                ).Concat(
                    applications.Select(
                        a => new ApplicationNavigationMenuItem(a)
                    )
                );

                return items;
            }

            /// <summary>
            /// Ids starting with "g" are groups, so any other child counts as an application;
            /// recursion descends only into group items, which always carry a children sequence.
            /// E.g. a group whose only child is an empty group returns false. This check is applied
            /// to top-level groups only.
            /// </summary>
            private static bool ContainsAnyDescendantApplications(ApplicationNavigationMenuItem i)
            {
                return i.children.Any(c => !c.id.StartsWith("g") || ContainsAnyDescendantApplications(c));
            }

            /// <summary>
            /// Past 25 levels it logs and returns an "Error" leaf instead of recursing, which stops
            /// a chain of groups that loops back on itself; that leaf's empty id does not start
            /// with "g", so ContainsAnyDescendantApplications counts it as an application.
            /// </summary>
            private ApplicationNavigationMenuItem BuildNavigationMenuItemRecursive(ApplicationGroups applicationGroup, int depth = 0)
            {
                const int maxDepth = 25;
                if (depth > maxDepth)
                {
                    Logger.Error($"Navigation menu depth is too large (depth should be < {maxDepth})");
                    return new ApplicationNavigationMenuItem("", "Error");
                }

                var applicationGroups = this.groupedApplicationGroups[applicationGroup.ApplicationGroup_Id];
                var applications = this.groupedApplications[applicationGroup.ApplicationGroup_Id];

                var items = applicationGroups.Select(
                    g => this.BuildNavigationMenuItemRecursive(g, depth + 1)
                ).Concat(
                    applications.Select(
                        a => new ApplicationNavigationMenuItem(a)
                    )
                );

                // Group ids get a "g" prefix, e.g. group 7 becomes "g7", keeping them apart from
                // plain numeric application ids.
                return new ApplicationNavigationMenuItem("g" + applicationGroup.ApplicationGroup_Id, applicationGroup.ApplicationGroup_Name, items);
            }
        }

        /// <summary>
        /// One node of the navigation JSON: applications carry their numeric id and a 14-pixel icon
        /// with no children, while groups carry a "g"-prefixed id and a children sequence.
        /// </summary>
        private sealed class ApplicationNavigationMenuItem
        {
            public ApplicationNavigationMenuItem(string id, string text, IEnumerable<ApplicationNavigationMenuItem>? children = null)
            {
                this.id = id;
                this.text = text;
                this.children = children;
            }
            public ApplicationNavigationMenuItem(Applications_Extended app)
                : this(app.Application_Id.ToString(), app.Application_Name)
            {
                this.icon = new ApplicationIcon(app, ApplicationIconSize.Icon14).ToString();
            }
            public ApplicationNavigationMenuItem(Applications_Extended app, IEnumerable<ApplicationNavigationMenuItem> children)
                : this(app)
            {
                this.children = children;
            }

            public string id { get; }
            public string text { get; }
            public string? icon { get; }
            public IEnumerable<ApplicationNavigationMenuItem>? children { get; }
        }
    }
}
