// Stands in for the licence and key server (my.privobex.com, BuildMasterConfig.ServiceUrls.LicenseServer): it refuses
// every key request and every activation with 403, so no key or activation code ever comes from it.
//   LicenseServerStandIn [--urls http://127.0.0.1:5055]
//   point the server at it with the setting ServiceUrls.LicenseServer = http://127.0.0.1:5055 (the Configuration table)
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.Create(args);
app.Run(context =>
{
    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    return context.Response.WriteAsync("This licence server stand-in refuses every request.");
});
app.Run();
