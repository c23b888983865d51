/*
 * Secured modal hyperlink preset with the "icon delete" CSS class and modal height 300.
 */
namespace Privobex.BuildMaster.Web.Controls
{
    public class SmallDeleteButton : SecuredModalHyperLink
    {
        public SmallDeleteButton()
        {
            this.Class = "icon delete";
            this.ModalHeight = 300;
        }
    }
}
