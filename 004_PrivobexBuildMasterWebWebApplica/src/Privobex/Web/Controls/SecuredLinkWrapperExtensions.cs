using Privobex.Security;

namespace Privobex.Web.Controls;

/// <summary>
/// Turns elements into links that render as disabled, and optionally hidden, when the current user
/// cannot perform a given task.
/// </summary>
public static class SecuredLinkWrapperExtensions
{
#if false
    public static TElement ToSecuredLink<TElement>(this TElement element, ProGetSecuredTask securedTask, int? feedId = null, bool visible = true)
        where TElement : Element
    {
        return element.ToSecuredLink(new ScopedTask(securedTask, feedId), visible);
    }
#endif
    public static TElement ToSecuredLink<TElement>(this TElement element, BuildMasterSecuredTask securedTask, int? applicationId = null, int? applicationGroupId = null, int? environmentId = null, bool visible = true)
        where TElement : Element
    {
        return element.ToSecuredLink(new ScopedTask(securedTask, applicationId, applicationGroupId, environmentId), visible);
    }


    public static TElement ToSecuredLink<TElement>(
      this TElement element,
      ScopedTask task,
      bool visible)
      where TElement : Element
    {
        // The permission check runs when attributes are munged at render time, not when the link
        // is built, so it uses the user context of the rendering request.
        element.AttributeMunge += (object obj, AttributeMungeEventArgs args) =>
        {
            if (!UserContext.Current.CanPerformTask(ref task))
            {
                // if the user does not have access, remove the event and the href to create a "disabled" looking button
                args.Attributes["onclick"] = null;
                args.Attributes["href"] = null;
                // This can only hide an element or keep it hidden; it never makes a hidden element
                // visible again.
                element.Visible = visible && element.Visible;
            }
        };
        return element;
    }

}
