/*
 * Renders a titled box listing the variables reachable from the given context, with links to bulk
 * edit, add and edit values, and a delete button on each row. Editing is offered only to users who
 * can manage variables. VariableRow narrows that per variable, and its delete buttons call the
 * DeleteVariable Ajax method with the variable's ID. The modal links and delete buttons are tied
 * to this box through UpdateOnClose.
 */
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Variables;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class VariableSummary : Div
{
    public VariableSummary(Privobex.BuildMaster.Extensibility.IBuildMasterContext context)
    {
        this.ID = "variable-summary";
        this.IsIdRequired = true;
        this.Classes.Add("variable-summary");
        
        // When infrastructure sync is on, editing is turned off at the global scope, that is when
        // neither an application group nor an application is set.
        var canEdit = Util.Variables.UserCanManage(context)
            && (BuildMasterConfig.InfrastructureSync.Enabled is false || !(context.ApplicationGroupId is null && context.ApplicationId is null));

        var variables = BuildMasterVariable.GetVariablesAccessibleFromScope(context, null);

        this.Controls.Add
        (
            new TitledContainer
            (
                new TitledContainerHeading(
                    "Variables",
                    new Div(
                        new ModalHyperLink(EditJsonVariablesPage.BuildUrl(context), "bulk edit") { UpdateOnClose = this },
                        " | ",
                        new ModalHyperLink(CreateOrEditVariablePage.BuildUrl(context), "add") { UpdateOnClose = this }
                    ) { Visible = canEdit }
                ),
                new StyledTable(
                    variables.Select(v => new VariableRow(v, this, canEdit)),
                    new StyledTableRow("There are no variables defined at the current scope. " + (canEdit ? "Use the \"add\" link in the upper-right corner of this box to add one." : "")) { Visible = !variables.Any() }
                )
            )
        );
    }

    [AjaxMethod, ForceManualTaskValidation]
    private static void DeleteVariable(int variableId)
    {
        // A variable that no longer exists ends the call without deleting anything.
        var variable = Data.DB.Variables_GetVariable(variableId);

        if (variable is null)
            return;

        // The permission check is made against the stored variable before it is deleted.
        Util.Variables.ValidateManagePermissions(variable);

        Data.DB.Variables_DeleteVariable(variableId);
    }

    private sealed class VariableRow : StyledTableRow
    {
        public VariableRow(BuildMasterVariable variable, Div parent, bool canEdit)
        {
            // Multi-scope and infrastructure-scoped variables cannot be edited or deleted here,
            // even by users with edit rights.
            var allowEditing = canEdit
                && variable.HasMultipleScopes is false
                && variable.Scope != BuildMasterVariableScope.Infrastructure;

            // Sensitive values are replaced by "(hidden)" so the stored value is not written into
            // the page.
            var value = variable.Sensitive ? "(hidden)" : AH.CoalesceString(variable.UnprocessedValue, "(empty)");

            this.Cells.Add(new StyledTableCell(variable.Name));
            // Exactly one of the plain text and the edit link is visible, depending on
            // allowEditing.
            this.Cells.Add
            (
                new StyledTableCell(
                    new Span(value) { Visible = !allowEditing },
                    new ModalHyperLink(CreateOrEditVariablePage.BuildUrl(variable.Id), value) { Visible = allowEditing, UpdateOnClose = parent }
                )
            );
            this.Cells.Add
            (
                new StyledTableCell(
                    new ActionButtonContainer(
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteVariable, (int)variable.Id), "Deleting a variable may affect deployments and your scripts. Are you sure you want to delete this variable?")
                        {
                            Visible = allowEditing,
                            UpdateOnClose = parent
                        },
                        //Either the variable is infrastructure-scoped, the variable has multiple scopes defined, or the user doesn't have permission to manage it.
                        //So give them a disabled icon to display to say they can't.
                        new Span { Class = "icon delete disabled", Visible = !allowEditing }.AddAttributes(new() { { "title", "This variable value cannot be edited or deleted because either your account does not have permission or it has multiple scopes. Visit the Variables page to delete it." } })
                    )
                )
            );
        }
    }
}
