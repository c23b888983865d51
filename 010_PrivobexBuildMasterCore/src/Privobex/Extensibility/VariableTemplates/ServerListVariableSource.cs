/*
 * Each enumeration queries the database afresh and yields the server names sorted ordinally
 * ignoring case, so "b", "A", "c" come out as "A", "b", "c".
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Privobex.Documentation;

namespace Privobex.Extensibility.VariableTemplates
{
    /// <summary>A list variable that offers the names of the servers that are not deleted.</summary>
    public sealed class ServerListVariableSource : DynamicListVariableType
    {
        public override RichDescription GetDescription() => new("Server list");

        public override async IAsyncEnumerable<string> EnumerateListValuesAsync(VariableTemplateContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The synchronous database call runs on the thread pool; the token only keeps it from
            // starting, not from finishing once it runs.
            var servers = await Task.Run(() => DB.Servers_GetServers(includeDeleted: (YNIndicator)false), cancellationToken).ConfigureAwait(false);
            foreach (var name in servers.Select(s => s.Server_Name).OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase))
                yield return name;
        }
    }
}
