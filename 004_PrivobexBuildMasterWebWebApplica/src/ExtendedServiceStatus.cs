/*
 * Service states whose values 1 to 7 match the Windows ServiceControllerStatus codes, plus
 * negative NotFound and Unknown.
 */
namespace Privobex.BuildMaster.Web.WebApplication
{
    internal enum ExtendedServiceStatus
    {
        NotFound = -2,
        Unknown = -1,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
