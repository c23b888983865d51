/*
 * Secured modal hyperlink that starts with the SmallAddButton CSS class.
 */
namespace Privobex.BuildMaster.Web.Controls
{
    public sealed class SmallAddButton : SecuredModalHyperLink
    {
        public SmallAddButton()
        {
            this.Class = "SmallAddButton";
        }
    }
}
