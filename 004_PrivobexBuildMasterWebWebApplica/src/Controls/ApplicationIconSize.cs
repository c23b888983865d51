/*
 * Four sizes for application icons, from Icon64 down to Icon14.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public enum ApplicationIconSize
    {
        Icon64,
        Icon32,
        Icon16,
        Icon14
    }
}
