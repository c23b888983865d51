/*
 * Tab categories the application navigation bar compares against its SelectedCategory to decide
 * which tabs render as selected.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout
{
    public enum PrimaryApplicationNavigationCategory
    {
        Overview,
        Builds,
        DeploymentPlans,
        Workflows,
        ConfigurationAndDatabases,
        Settings,
        Docker,
        Deploy,
        Release,
        Scripts,
        Configuration,
        Database,
        Source
    }
}
