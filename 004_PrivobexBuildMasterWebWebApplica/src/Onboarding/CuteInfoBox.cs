/*
 * Builds onboarding-styled info boxes that hold a heading, body content and an optional image from
 * the otters images folder. The string overloads all chain down to the H2 constructor, and plain
 * body text is wrapped in a paragraph. Unauthorized builds a ready-made "Not Authorized" box that
 * names the task.
 */
using Privobex.Security;
using Privobex.Web.Controls;
using H2 = Privobex.Web.Controls.SimpleHtml.H2;

namespace Privobex.BuildMaster.Web.WebApplication.Onboarding
{
    internal class CuteInfoBox : InfoBox
    {
        protected CuteInfoBox()
        {
        }

        public CuteInfoBox(H2 heading, SimplePageControl bodyContent, string? imageName = null)
        {
            this.BoxType = Privobex.Web.Controls.InfoBoxType.Normal;
            this.Controls.Add(heading, bodyContent);

            // The class is appended rather than replaced, so whatever class is already set stays;
            // an image adds a second class after it.
            this.Class = this.Class + " onboarding";

            if(!string.IsNullOrEmpty(imageName))
            {
                this.Controls.Add(new SimpleHtml.Img("/resources/images/otters/" + imageName));
                this.Class = this.Class + " with-otters";
            }
        }

        public CuteInfoBox(string headingText, SimplePageControl bodyContent, string? imageName = null)
            : this(new H2(headingText), bodyContent, imageName)
        {
        }


        public CuteInfoBox(string headingText, string bodyText, string? imageName = null, params object[] additionalContent)
            : this(headingText, mungeBodyContent(bodyText, additionalContent), imageName)
        {
        }

        /// <summary>
        /// With no extra content the control holds only the paragraph; otherwise the extra objects
        /// are added after it.
        /// </summary>
        private static SimplePageControl mungeBodyContent(string bodyText, object[] additionalContent)
        {
            var pageControl = new SimplePageControl(
                new SimpleHtml.P(bodyText)
            );

            if (additionalContent.Length > 0)
                pageControl.Controls.Add(additionalContent);

            return pageControl;
        }

        public static CuteInfoBox Unauthorized(
            BuildMasterSecuredTask task,
            int? applicationGroupId = null,
            ApplicationId? applicationId = null,
            int? environmentId = null,
            int? serverId = null)
        {
            // A global or missing application id adds no text; an application named Web gives " in
            // the Web application".
            var appText = applicationId.HasValue && !applicationId.Value.IsGlobal ? $" in the {applicationId.Value.Name} application" : "";

            return new CuteInfoBox("Not Authorized", $"You are not authorized for the {task} task{appText}.", "stop.svg");
        }
    }
}
