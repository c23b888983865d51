/*
 * Builds the link for creating a CI project monitor by passing the CIProjectMonitor type, the
 * application and the secure resource to the generic edit page's URL builder.
 */
using System;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;

#nullable disable

internal sealed class CreateCIProjectMonitorPage
{
    public static string BuildUrl(ApplicationId applicationId, int secureResourceId) 
        => EditResourceMonitorPage.BuildUrl(typeof(CIProjectMonitor), applicationId, secureResourceId);
}
