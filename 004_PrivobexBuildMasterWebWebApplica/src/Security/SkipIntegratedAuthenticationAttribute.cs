/*
 * Empty marker attribute, allowed once per class and not inherited by derived classes.
 */
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Security
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class SkipIntegratedAuthenticationAttribute : Attribute
    {
    }
}
