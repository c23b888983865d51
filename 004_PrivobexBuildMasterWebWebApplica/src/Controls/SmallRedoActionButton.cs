/*
 * A link-style action button with no text, styled through the SmallRedoButton class, that can ask
 * for confirmation first; the one-argument constructor passes an empty message.
 */
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

public class SmallRedoActionButton : ActionHyperLink
{
    public SmallRedoActionButton(ActionHandlerDirective actionHandler) : this(actionHandler, string.Empty) { }
    public SmallRedoActionButton(ActionHandlerDirective actionHandler, string confirmationMessage) : base(actionHandler, string.Empty)
    {
        this.ConfirmationMessage = confirmationMessage;
        this.Classes.Add("SmallRedoButton");
    }
}
