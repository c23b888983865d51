/*
 * An async HTTP handler bound to one application through a settable ApplicationId.
 */
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.PageFree
{
    internal interface IApplicationHandler : IHttpAsyncHandler
    {
        ApplicationId ApplicationId { get; set; }
    }
}
