/*
 * Status levels numbered explicitly, from Success at zero to Failed at five.
 */
namespace Privobex.BuildMaster.Web.Controls
{
    public enum StatusType
    {
        Success = 0,
        NotApplicable = 1,
        Pending = 2,
        Loading = 3,
        Warning = 4,
        Failed = 5
    }
}
