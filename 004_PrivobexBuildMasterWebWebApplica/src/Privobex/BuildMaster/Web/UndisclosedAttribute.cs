namespace Privobex.BuildMaster.Web
{
    /// <summary>
    /// Marks a component, type or member that the web application leaves out of its lists, pickers and reference
    /// pages.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class UndisclosedAttribute : Attribute
    {
    }
}
