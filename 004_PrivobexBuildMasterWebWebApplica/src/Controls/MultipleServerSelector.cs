/*
 * A tag box whose tags are server names read from the database. Servers passed to the constructor
 * are selected at the start, and the selected names are turned back into a comma-separated list of
 * server IDs.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class MultipleServerSelector : TagTextBox
    {
        private readonly Dictionary<string, int> serverNameToIdMap;

        public MultipleServerSelector(IEnumerable<Servers> selectedServers = null, bool includeInactive = false)
        {
            var servers = DB.Servers_GetServers(includeInactive);
            this.Tags = from s in servers select s.Server_Name;
            if (selectedServers != null)
                this.SelectedTags.AddRange(from s in selectedServers select s.Server_Name);
            this.Placeholder = "Select servers...";
            // ToDictionary throws if two servers share a name.
            this.serverNameToIdMap = servers.ToDictionary(s => s.Server_Name, s => s.Server_Id);
        }

        /// <summary>
        /// For example, selected names "web1" and "db1" with IDs 3 and 7 give "3,7". A selected
        /// name that is not in the loaded list throws here.
        /// </summary>
        public string SelectedServerIdsCsv => string.Join(",", from tag in this.SelectedTags select this.serverNameToIdMap[tag]);
    }
}
