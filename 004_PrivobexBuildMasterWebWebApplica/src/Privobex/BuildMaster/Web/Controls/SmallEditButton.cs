/*
 * Secured modal hyperlink that starts with the SmallEditButton CSS class.
 */
namespace Privobex.BuildMaster.Web.Controls
{
    public sealed class SmallEditButton : SecuredModalHyperLink
    {
        public SmallEditButton()
        {
            this.Class = "SmallEditButton";
        }
    }
}
