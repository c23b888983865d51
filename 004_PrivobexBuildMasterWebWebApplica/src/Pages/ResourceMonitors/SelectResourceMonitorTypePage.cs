/*
 * Drives the first two steps of creating a resource monitor in modal pages. The outer page lists
 * every resource monitor extension except ScheduledJobMonitor. Each item links to the nested page,
 * carrying the monitor type and the optional application id. The nested page creates an instance
 * of the chosen type to learn its resource type and offers the stored secure resources of that
 * type within the application scope. It validates the choice on postback, then redirects to
 * EditResourceMonitorPage with the monitor type, application id and resource id. When the flow was
 * opened for a single application, that application is kept and the application picker is hidden.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors
{
    [ModalPage]
    [PageTitle("Create Resource Monitor")]
    [CanonicalUrl("/resource-monitor/create/type")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Monitors_ManageMonitors)]
    internal sealed class SelectResourceMonitorTypePage : BuildMasterSimplePage, ISecuredByApplication
    {
        [IdQueryStringArgument(IsOptional = true)]
        public Privobex.BuildMaster.ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(Privobex.BuildMaster.ApplicationId? applicationId = null) => HttpArgumentProvider.BuildUrl<SelectResourceMonitorTypePage>(Arg("ApplicationId", applicationId));

        protected override void CreateChildControls()
        {
            // The anonymous pair is only an intermediate step to compute each item's link; the
            // list itself shows the component's name and description.
            this.MainContent.Add(
                new PickList(
                    ExtensionsManager.GetComponentsByBaseClass<ResourceMonitor>()
                    .Where(c => c.ComponentType != typeof(ScheduledJobMonitor))
                    .Select(c => new
                    {
                        c,
                        url = SelectAppAndResourcePage.BuildUrl(c.ComponentType, this.ApplicationId)
                    })
                    .Select(a => new PickListItem(a.url, a.c.Name, a.c.Description))
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }

        [ModalPage]
        [PageTitle("Create Resource Monitor")]
        [CanonicalUrl("/resource-monitor/create/type2")]
        [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Monitors_ManageMonitors)]
        internal sealed class SelectAppAndResourcePage : BuildMasterSimplePage
        {
            [IdQueryStringArgument(IsOptional = true)]
            public Privobex.BuildMaster.ApplicationId ApplicationId { get; set; }
            [QualifiedTypeQueryStringArgument]
            public Type MonitorType { get; set; }

            public static string BuildUrl(Type monitorType, Privobex.BuildMaster.ApplicationId? applicationId = null) => BuildUrlBase<SelectResourceMonitorTypePage.SelectAppAndResourcePage>(Arg("MonitorType", monitorType), Arg("ApplicationId", applicationId));

            protected override void CreateChildControls()
            {
                // The monitor type is only instantiated to learn which resource type it needs, so
                // it must have a public parameterless constructor and derive from ResourceMonitor,
                // which is checked before any instance is created.
                if (this.MonitorType == null || !typeof(ResourceMonitor).IsAssignableFrom(this.MonitorType))
                    throw new ArgumentException("MonitorType must derive from ResourceMonitor.");
                // The instance's ResourceType drives both the resource filter below and the
                // wording of the messages shown to the user.
                var resourceType = ((ResourceMonitor)Activator.CreateInstance(this.MonitorType)).ResourceType;

                var ddlApplication = new ApplicationPicker
                {
                    AllowGlobal = true,
                    SelectedApplicationId = this.ApplicationId
                };
                // Each stored resource is deserialized from its configuration XML. Rows that fail
                // to deserialize become null and are dropped, as are resources whose runtime type
                // is not assignable to the required resource type.
                var ddlResources = new Select2(
                    from info in DB.SecureResources_GetSecureResources()
                    let resource = Persistence.TryDeserializeFromPersistedObjectXml<SecureResource>(info.Configuration_Xml, out var deserialized, true) ? deserialized : null
                    where resource != null && resource.GetType().IsAssignableTo(resourceType)
                    where this.ApplicationId.IsGlobal || this.ApplicationId == (Privobex.BuildMaster.ApplicationId)info.Application_Id
                    let name = info.Application_Id == null
                        ? "global::" + info.SecureResource_Name
                        : this.ApplicationId.IsGlobal ? ApplicationCache.GetApplication((Privobex.BuildMaster.ApplicationId)info.Application_Id)?.Application_Name + "::" + info.SecureResource_Name : info.SecureResource_Name
                    select new Option(name, info.SecureResource_Id.ToString())
                    {
                        // Options are grouped by the application's group name; when the cache
                        // returns no application, the null-conditional leaves the group null.
                        OptGroup = ApplicationCache.GetApplication((Privobex.BuildMaster.ApplicationId)info.Application_Id)?.ApplicationGroup_Name
                    }
                );
                var validator = new Div(new SimpleServerValidator(() =>
                {
                    // The validator runs on postback against the submitted selection, so an empty
                    // selection is rejected first.
                    if (string.IsNullOrEmpty(ddlResources.SelectedValue))
                        return new ValidationResults(false, "Resource is required");

                    // Scope is checked only in global mode. Otherwise the list already holds just
                    // the page's application resources and the application picker is hidden.
                    if (this.ApplicationId.IsGlobal)
                    {
                        // Reloads the resource by the id stored in the option value; if it no
                        // longer exists, an InvalidOperationException is thrown instead of a
                        // validation message.
                        var secureResource = DB.SecureResources_GetSecureResource(int.Parse(ddlResources.SelectedValue!))
                            ?? throw new InvalidOperationException("SecureResource ID=" + ddlResources.SelectedValue + " not found");
                        // A global monitor needs a global resource, and an application monitor
                        // needs a resource of the same application chosen in ddlApplication.
                        if (ddlApplication.SelectedApplicationId.IsGlobal && secureResource.Application_Id != null)
                            return new ValidationResults(false, "Global monitors can only use globally-scoped resources.");
                        if (!ddlApplication.SelectedApplicationId.IsGlobal && secureResource.Application_Id != ddlApplication.SelectedApplicationId.Id)
                            return new ValidationResults(false, "Application monitors can only monitor from same application.");
                    }

                    return true;
                }));


                // Display names come from DisplayNameAttribute where present, otherwise from the
                // CLR type name.
                var resourceTypeName = resourceType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? resourceType.Name;
                var monitorTypeName = MonitorType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? MonitorType.Name;
                // With no matching resources the page shows a warning and a close button and
                // returns, so no form or validator is added.
                if (ddlResources.Items.Count == 0)
                {
                    this.MainContent.Add(
                        InfoBox.Warning($"A {monitorTypeName} cannot be created because you have not configured any {resourceTypeName} resources yet."),
                        new CloseModalButtonLink()
                    );
                    return;
                }

                this.MainContent.Add(
                    InfoBox.Info($"Select the {resourceTypeName} resource that you'd like to monitor, and whether the {monitorTypeName} will be global or associated with an application."),
                    new SlimFormField("Application:", ddlApplication) { Visible = this.ApplicationId.IsGlobal },
                    new SlimFormField("Resource:", ddlResources, validator),
                    new ActionButtonContainer(
                        new CloseModalButtonLink(),
                        new PostBackButtonLink("Set Monitor Properties »", () => Context.Response.Redirect(EditResourceMonitorPage.BuildUrl(this.MonitorType, this.ApplicationId.IsGlobal ? ddlApplication.SelectedApplicationId : this.ApplicationId, int.Parse(ddlResources.SelectedValue!))))
                    )
                );
            }
        }
    }
}
