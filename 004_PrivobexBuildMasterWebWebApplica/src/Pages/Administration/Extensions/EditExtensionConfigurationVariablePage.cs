/*
 * Builds a modal admin form for editing one extension configuration variable, named in the query
 * string and optionally tied to a stored variable row by id. CreateChildControlsAsync checks the
 * name, loads the row when an id is given, and asks the variable's suggestion provider for
 * autocomplete values. It then builds scope dropdowns, which are filled and shown only when
 * ExpandScopes is set. The Save handler writes a non-empty value with the chosen scope ids,
 * deletes an existing row whose value was cleared outside expanded mode, and otherwise writes
 * nothing; it then closes the modal. Config is the empty configuration handed to the suggestion
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Variables;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions
{
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    [ModalPage(Width = 650, Height = 500)]
    [CanonicalUrl("/administration/extensions/extension/variables/edit")]
    internal sealed class EditExtensionConfigurationVariablePage : Privobex.BuildMaster.Web.WebApplication.Pages.BuildMasterSimplePage
    {
        /// <summary>
        /// With the defaults, the URL opens the plain editor: no row id and scopes collapsed.
        /// </summary>
        public static string BuildUrl(string variableName, int? variableId = default, bool expandScopes = false) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<EditExtensionConfigurationVariablePage>(Arg(nameof(VariableName), variableName), Arg(nameof(VariableId), variableId), Arg(nameof(ExpandScopes), expandScopes));

        [QueryStringArgument]
        public string VariableName { get; set; } = null!;

        [QueryStringArgument(IsOptional = true)]
        public int? VariableId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public bool ExpandScopes { get; set; }

        protected async override Task CreateChildControlsAsync()
        {
            this.Title = "Edit $" + this.VariableName;
            // The title is set before this check, but nothing else runs for an unknown name, so
            // the later lookup can rely on a defined variable.
            if (!ExtensionConfigurationVariable.IsDefined(this.VariableName))
                throw new InvalidOperationException("Invalid extension or variable name.");

            var variableInfo = ExtensionConfigurationVariable.GetExtensionVariable(this.VariableName);

            Data.Tables.Variables? variable = null;
            if (this.VariableId != null)
            {
                // Without an id, variable stays null and the form starts empty, so Save creates a
                // row instead of updating one.
                variable = Data.DB.Variables_GetVariable(this.VariableId);
            }

            IEnumerable<string>? autoCompleteItems = null;
            if (variableInfo!.SuggestionProvider != null)
            {
                // The provider type needs a public parameterless constructor; a type that does not
                // implement ISuggestionProvider makes this cast throw.
                var provider = (Privobex.Extensibility.ISuggestionProvider)Activator.CreateInstance(variableInfo.SuggestionProvider)!;
                // Config answers every property with default, so the provider gets no configured
                // values. The async sequence is collected into a list before the text input is
                // built.
                autoCompleteItems = await provider.GetSuggestionsAsync(new Config()).ToListAsync();
            }

            // Each scope list starts with an "any" item whose value is empty. The selection comes
            // from the loaded row, for example an Environment_Id of 3 selects "3"; with no row or
            // a null id it is null.
            var ddlEnvironment = new Privobex.Web.Controls.SelectList([new Privobex.Web.Controls.SelectListItem("any environment", "")])
            {
                SelectedValue = variable?.Environment_Id?.ToString(),
            };
            var ddlServerRole = new Privobex.Web.Controls.SelectList([new Privobex.Web.Controls.SelectListItem("any server role", "")])
            {
                SelectedValue = variable?.ServerRole_Id?.ToString(),
            };
            var ddlServer = new Privobex.Web.Controls.SelectList([new Privobex.Web.Controls.SelectListItem("any server", "")])
            {
                SelectedValue = variable?.Server_Id?.ToString(),
            };

            var ddlApplication = new Privobex.Web.Controls.SelectList([new Privobex.Web.Controls.SelectListItem("any application", "")])
            {
                SelectedValue = variable?.Application_Id?.ToString(),
            };
            var ddlApplicationGroup = new Privobex.Web.Controls.SelectList([new Privobex.Web.Controls.SelectListItem("any application group", "")])
            {
                SelectedValue = variable?.ApplicationGroup_Id?.ToString(),
            };

            // The lists get real entries only in expanded mode; otherwise each holds just its
            // "any" item.
            if (this.ExpandScopes)
            {
                ddlEnvironment.Items.AddRange(Data.DB.Environments_GetEnvironments().Select(static e => new Privobex.Web.Controls.SelectListItem(e.Environment_Name, e.Environment_Id.ToString())));
                ddlServerRole.Items.AddRange(Data.DB.ServerRoles_GetServerRoles().Select(static r => new Privobex.Web.Controls.SelectListItem(r.ServerRole_Name, r.ServerRole_Id.ToString())));
                ddlServer.Items.AddRange(Data.DB.Servers_GetServers().Select(static s => new Privobex.Web.Controls.SelectListItem(s.Server_Name, s.Server_Id.ToString())));
            }
            if (this.ExpandScopes)
            {
                ddlApplicationGroup.Items.AddRange(Data.DB.ApplicationGroups_GetApplicationGroups().Select(static g => new Privobex.Web.Controls.SelectListItem(g.ApplicationGroup_Name, g.ApplicationGroup_Id.ToString())));
                ddlApplication.Items.AddRange(ApplicationCache.GetApplications().Select(static a => new Privobex.Web.Controls.SelectListItem(a.Application_Name, a.Application_Id.ToString())));
            }

            // The stored value is decoded as UTF-8, and an empty array gives "" when no row was
            // loaded. Integer maps to Number validation and Whole to Digits; Text and any other
            // type get no validation.
            var txtValue = new AhTextInput
            {
                AutoCompleteValues = autoCompleteItems,
                Required = variableInfo.Required,
                Placeholder = variableInfo.DefaultValue,
                Value = PrivobexLib.UTF8Encoding.GetString(variable?.Variable_Value ?? []),
                Type = AH.Switch<ExpectedValueDataType, ValidationType>(variableInfo?.Type ?? default)
                .Case(ExpectedValueDataType.Integer, ValidationType.Number)
                .Case(ExpectedValueDataType.Whole, ValidationType.Digits)
                .Case(ExpectedValueDataType.Text, ValidationType.None)
                .Default(ValidationType.None)
                .End()
            };

            var save = new PostBackButtonLink("Save", () =>
            {
                // A non-empty value is saved as UTF-8 bytes with the parsed scope ids and the
                // loaded row's id, which is null for a new row.
                if (!string.IsNullOrEmpty(txtValue.Value))
                {
                    Data.DB.Variables_CreateOrUpdateVariable(this.VariableName, "S", PrivobexLib.UTF8Encoding.GetBytes(txtValue.Value), AH.ParseInt(ddlEnvironment.SelectedValue), AH.ParseInt(ddlServerRole.SelectedValue), AH.ParseInt(ddlServer.SelectedValue), AH.ParseInt(ddlApplicationGroup.SelectedValue), AH.ParseInt(ddlApplication.SelectedValue), false, false, variable?.Variable_Id);
                }
                else if (variable != null && !this.ExpandScopes)
                {
                    Data.DB.Variables_DeleteVariable(variable.Variable_Id);
                }

                // The modal closes on every path, including when nothing was written.
                this.CloseModalWindow();
            });

            // The scope fields show only in expanded mode. The "Create at different scope" link
            // reopens this page expanded and without a row id, so saving from there starts a new
            // row. That link is hidden once the page is already expanded.
            this.MainContent.Add(
                new SlimFormField("Extension:", variableInfo.ExtensionName),
                new SlimFormField("Variable name:", new Element("code", "$" + this.VariableName)),
                new SlimFormField("Description:", variableInfo.Description),
                new SimplePageControl(
                    new SlimFormField("Environment:", ddlEnvironment),
                    new SlimFormField("Server role:", ddlServerRole),
                    new SlimFormField("Server:", ddlServer),
                    new SlimFormField("Application group:", ddlApplicationGroup),
                    new SlimFormField("Application", ddlApplication)
                )
                {
                    Visible = this.ExpandScopes
                },
                new SlimFormField("Value:", txtValue),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.VariableName, expandScopes: true), "Create at different scope...") { Class = "button solid grey" }) { Visible = !this.ExpandScopes },
                    save,
                    new CloseModalButtonLink()
                )
            );
        }
        /// <summary>
        /// A configuration whose indexer returns default for any property name and whose editor
        /// context is null.
        /// </summary>
        public class Config : Privobex.Extensibility.IComponentConfiguration
        {
            Privobex.Extensibility.ComponentConfigurationValue Privobex.Extensibility.IComponentConfiguration.this[string propertyName] => default;
            object? Privobex.Extensibility.IComponentConfiguration.EditorContext => null;
        }
    }
}
