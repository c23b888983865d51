/*
 * Secured modal hyperlink that starts with the SmallRunButton CSS class.
 */
namespace Privobex.BuildMaster.Web.Controls
{
    public sealed class SmallRunButton : SecuredModalHyperLink
    {
        public SmallRunButton()
        {
            this.Class = "SmallRunButton";
        }
    }
}
