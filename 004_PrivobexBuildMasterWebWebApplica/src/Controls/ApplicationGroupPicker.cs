/*
 * A text box that suggests existing application group names as the user types, and turns the typed
 * name into a group id by finding or creating that group.
 */
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class ApplicationGroupPicker : AhTextInput
{
    public ApplicationGroupPicker() : this(DB.ApplicationGroups_GetApplicationGroups())
    {
    }

    public ApplicationGroupPicker(IEnumerable<Data.Tables.ApplicationGroups> groups)
    {
        base.Placeholder = "not in a group";
        // A null groups argument queries the database for the suggestion list instead.
        base.AutoCompleteValues = (groups ?? DB.ApplicationGroups_GetApplicationGroups()).Select(g => g.ApplicationGroup_Name).ToArray();
    }

    /// <summary>
    /// Uses Context.Default when no context is passed; the result is whatever the lookup-or-create
    /// call returns for the typed text.
    /// </summary>
    public int? GetOrCreateApplicationGroup(Context db = null) => (db ?? Context.Default).ApplicationGroups_GetOrCreateApplicationGroup(this.Value);
}
