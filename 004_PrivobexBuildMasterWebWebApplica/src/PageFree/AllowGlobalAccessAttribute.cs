namespace Privobex.BuildMaster.Web.WebApplication.PageFree
{
    /// <summary>
    /// An application page that is also served at its own URL outside any application (its list over all
    /// applications), instead of only under /applications/{id}.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    internal sealed class AllowGlobalAccessAttribute : System.Attribute
    {
    }
}
