using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web
{
    /// <summary>Which principals a <see cref="PrincipalPicker"/> suggests.</summary>
    public enum PrincipalPickerFilter
    {
        Users,
        Groups
    }

    /// <summary>A box for the name of a user or a group, suggesting those of the active user directories as the user types.</summary>
    internal sealed class PrincipalPicker : AhTextInput
    {
        public PrincipalPicker() => this.GetAutoCompleteValues = this.FindPrincipals;

        public PrincipalPickerFilter PrincipalTypeFilter { get; set; }

        public string SelectedPrincipal
        {
            get => this.Value;
            set => this.Value = value;
        }

        private async IAsyncEnumerable<string> FindPrincipals(string searchTerm, AhHttpContext context)
        {
            var names = this.PrincipalTypeFilter == PrincipalPickerFilter.Groups
                ? WebSecurity.FindGroups(searchTerm).Select(g => g.Name)
                : WebSecurity.FindUsers(searchTerm).Select(u => u.Name);
            foreach (var name in names.Distinct())
                yield return name;
        }
    }
}
