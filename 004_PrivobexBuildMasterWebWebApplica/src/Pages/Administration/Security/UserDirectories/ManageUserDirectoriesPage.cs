/*
 * Builds the administration page for the sign-in setup. It shows security warnings, the state of
 * built-in sign-on, the login options, and a table of every user directory except the built-in
 * one, each row with its description and delete/enable/edit actions. The row actions call the AJAX
 * handlers SetUserDirectoryEnabled and DeleteDirectory. Each handler checks the other enabled
 * directories and writes inside one DB transaction, then clears the WebSecurity cache so the new
 * state is read again. For Active Directory entries that search the current domain, the domain
 * name is fetched by a separate AJAX call after the page loads.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.UserDirectories;
using Privobex.Extensions.Credentials;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories;

[CanonicalUrl("/administration/security/manage-directories")]
[PageTitle(PageTitle)]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
internal sealed class ManageUserDirectoriesPage : SecurityPageBase
{
    /// <summary>
    /// Also supplies the PageTitle attribute on the class, so the constant must stay a compile-time
    /// string.
    /// </summary>
    public const string PageTitle = "Domains / User Directories";
    /// <summary>
    /// Used by EnableBuiltInUserSignOn to redirect back to this page after a postback.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManageUserDirectoriesPage>();

    protected override void AddMainContent(IList<ISimpleControl> mainContent)
    {
        // The built-in directory is left out of the table because the "Built-in User Sign-on"
        // panel below controls it instead.
        var directories = DB.UserDirectories_GetDirectories()
            .Where(d => d.UserDirectory_Id != WebSecurity.BuiltInDirectoryId)
            .ToList();

        // The same table instance is placed at the bottom of the page and is also passed to the
        // "disable built-in" and "add new directory" modal links.
        var tblUserDirectories = new AhTable
        {
            ID = "tblUserDirectories"
        };

        foreach (var directory in directories)
        {
            // Holds the directory object built from the stored row, or null once building or
            // inspecting it has failed.
            UserDirectory _ = null;
            object renderedInfo;

            try
            {
                // Anything thrown here or while reading the directory's properties below is
                // caught, so one broken directory turns into an error cell in its own row and the
                // rest of the page still renders.
                _ = Factory.CreateUserDirectory(directory);

                // The Active Directory type is matched by its full type name, and its SearchMode
                // and DomainsToSearch are read through reflection rather than through a typed
                // reference.
                if (_.GetType().FullName == "Privobex.Extensions.UserDirectories.ADUserDirectory")
                {
                    var searchMode = _.GetType().GetProperty("SearchMode").GetValue(_)?.ToString();
                    if (AH.NullIf(searchMode, "CurrentDomain") == null)
                    {
                        // Renders the placeholder text first, then swaps in the output of
                        // WriteCurrentDomainName when its AJAX call returns.
                        renderedInfo = new AjaxDelegateRenderer(WriteCurrentDomainName)
                        {
                            ElementName = "span",
                            LoadingContent = new LiteralHtml("Search this machine's current domain (loading...)")
                        };
                    }
                    else if (searchMode == "SpecificDomains")
                    {
                        // Example: for domains { "a.local", "b.local" } the cell reads "Search
                        // domains: a.local, b.local". A null array makes string.Join throw, which
                        // is caught below and shown as an error.
                        string[] domains = (string[])_.GetType().GetProperty("DomainsToSearch").GetValue(_);
                        renderedInfo = $"Search domains: {string.Join(", ", domains)}";
                    }
                    else
                    {
                        // Any search mode other than the current-domain and specific-domain cases
                        // falls through to this text.
                        renderedInfo = "All trusted domains";
                    }
                }
                else
                {
                    // Every other directory type renders its own description as HTML.
                    renderedInfo = new LiteralHtml(_.GetDescription().ToHtml());
                }
            }
            catch (Exception ex)
            {
                _ = null;
                // The row is still added with the error in place of the description, so a
                // directory that fails to load can still be edited or deleted from here.
                renderedInfo = InfoBlock.Error("Error loading directory: ", ex.Message);
            }

            // Each row has three cells: the name tagged Enabled/Disabled (italic when disabled),
            // the description, and the action links.
            tblUserDirectories.AddRow(
                new AhTableRow(
                    new InfoBlock(directory.UserDirectory_Name)
                    {
                        BlockType = directory.Enabled_Indicator ? InfoBlockType.Success : InfoBlockType.Error,
                        Solid = false,
                        Title = directory.Enabled_Indicator ? "Enabled" : "Disabled, and will not be used to login",
                        Style = directory.Enabled_Indicator ? "" : "font-style:italic"
                    },
                    renderedInfo,
                    new AhTableCell(
                        new SimplePageControl(
                            new ActionHyperLink(
                                ActionHandlerDirective.Create(DeleteDirectory, directory.UserDirectory_Id),
                                "delete")
                            {
                                ConfirmationMessage = "Are you sure you want to delete this directory? It cannot be undone.",
                                RefreshOnClose = true
                            },
                            " | ")
                        {
                            // Delete is offered only for disabled directories, so an enabled one
                            // has to be disabled first, and SetUserDirectoryEnabled refuses to
                            // disable the last enabled one.
                            Visible = !directory.Enabled_Indicator
                        },
                        new ActionHyperLink(
                            ActionHandlerDirective.Create<int, bool>(SetUserDirectoryEnabled, directory.UserDirectory_Id, !directory.Enabled_Indicator),
                            directory.Enabled_Indicator ? "disable" : "enable")
                        {
                            RefreshOnClose = true
                        },
                        " | ",
                        new A(CreateOrEditUserDirectoryPage.BuildUrl(directory.UserDirectory_Id), "edit").ToModalLink(true)
                    )
                )
            );
        }

        // account

        var defaultAccountDangerEnabled = WebSecurity.DefaultAdminCredentialsEnabled && WebSecurity.BuiltInActive;
        // True when the anonymous user holds the security-administration task, meaning anyone can
        // change security settings without logging in.
        var anonymousSecurityRisk = new TaskChecker()
            .CanPerformTask(UserDirectory.AnonymousUser, BuildMasterSecuredTask.Admin_ManageSecurity);

        // Page order, top to bottom: the insecure-instance error, the free-edition warning,
        // built-in sign-on next to login options, then the directory table.
        mainContent.Add(
            new ContentContainer(
                new InfoBox(
                    InfoBoxType.Error,
                    new H2("This BuildMaster instance is not secure."),
                    new Ul(
                        new Li(
                            new B("The default, built-in administration account (Admin/Admin) still exists. "),
                            "You can change this on the ",
                            new A(UsersPage.BuildUrl(), "built-in users & groups"),
                            " page.")
                        {
                            // The default-account item shows only when default admin credentials
                            // are enabled and built-in sign-on is active, because otherwise those
                            // credentials cannot be used to log in.
                            Visible = defaultAccountDangerEnabled
                        },
                        new Li(
                            new B("The Anonymous user has been granted Administer access. "),
                            "You can change this on the ",
                            new A(TasksPage.BuildUrl(), "tasks/permissions"),
                            " page.")
                        {
                            Visible = anonymousSecurityRisk
                        }
                    )
                )
                {
                    // The whole error box is hidden unless at least one of its two items is
                    // visible, so it never renders empty.
                    Visible = defaultAccountDangerEnabled || anonymousSecurityRisk
                },
                new InfoBox(
                    InfoBoxType.Warning,
                    new H2("Only the Built-in user directory will be used."),
                    new P("Only the Built-in user directory and the username/password login option are supported in the free edition of BuildMaster. ", "You can configure other user directories and login options, but they won't actually be used to authenticate users and log-in. ")
                )
                {
                    Visible = LicensingInformation.Current.LicenseKey?.LicenseType == BuildMasterLicenseType.Free 
                        && WebSecurity.UserDirectories.Value.Any(d => d.Item1.Enabled_Indicator == true && d.Item2 is not BuiltInDirectory)
                },
                new TwoColumnContainer(
                    new TitledContainer(
                        "Built-in User Sign-on",
                        InfoBox.Info(
                            new P(new B($"Built-in User Sign-on is {(WebSecurity.BuiltInActive ? "Enabled" : "Disabled")}"), $", which means users {(WebSecurity.BuiltInActive ? "can" : "cannot")} log-in with the username/passwords defined on the ", new A(UsersPage.BuildUrl(), "built-in users & groups"), " page."),
                            new ActionButtonContainer(
                                new ButtonLink(Pages.Administration.Security.BuiltIn.DisableBuiltInUsersPage.BuildUrl(),"Disable Built-in User Sign-on")
                                {
                                    Visible = WebSecurity.BuiltInActive
                                }
                                .ToModalLink(tblUserDirectories),
                                new PostBackButtonLink(
                                    "Enable Built-in User Sign-on",
                                    EnableBuiltInUserSignOn)
                                {
                                    Visible = !WebSecurity.BuiltInActive
                                })
                            {
                                // On a free or invalid license, both enable and disable buttons
                                // are hidden, so built-in sign-on cannot be switched from this
                                // page.
                                Visible = !LicensingInformation.IsFreeEditionOrInvalid
                            }
                        )
                    ),
                    new TitledContainer(
                        "Login Options",
                        new AhTable(
                            new AhTableRow(
                                "Username/Password",
                                new AhTableCell(
                                    BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled
                                        ? new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                        : new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Error }),
                                new A(ToggleUserNamePasswordAuthenticationPage.BuildUrl(), "change").ToModalLink(true)
                            ),
                            new AhTableRow(
                                "Windows Integrated Authentication",
                                new AhTableCell(
                                    BuildMasterConfig.Web.IntegratedAuthenticationEnabled
                                        ? new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                        : new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Error }),
                                new A(ToggleIntegratedAuthenticationPage.BuildUrl(), "change").ToModalLink(true)
                            ),
                            new AhTableRow(
                                "SAML",
                                new AhTableCell(
                                    BuildMasterConfig.Web.SAMLAuthenticationEnabled
                                        ? new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                        : new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Error }
                                ),
                                new AhTableCell(
                                    new A(Pages.Administration.Security.External.SelectSamlProviderPage.BuildUrl(), "change")
                                    {
                                        Visible = !BuildMasterConfig.Web.SAMLAuthenticationEnabled
                                    }.ToModalLink(true),
                                    new A(Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.External.ConfigureSamlAuthenticationPage.BuildUrl(false), "change")
                                    {
                                        Visible = BuildMasterConfig.Web.SAMLAuthenticationEnabled
                                    }.ToModalLink(true)
                                )
                            )
                        )
                        {
                            // The login-options table carries its own element ID, separate from
                            // tblUserDirectories.
                            ID = "tblSso"
                        }
                    )
                ),
                new TitledContainer(
                    new TitledContainerHeading(
                        "User Directories / Domains",
                        new A(SelectNewUserDirectoryTypePage.BuildUrl(), "add new directory / domain").ToModalLink(tblUserDirectories)
                    ),
                    tblUserDirectories
                )
            )
        );
    }

    /// <summary>
    /// Adds two top-right actions: testing the configured directories in a modal, and opening the
    /// credentials list filtered to username/password credentials.
    /// </summary>
    protected override MultiButtonLink? GetTopRightMultiButtonLink()
    {
        return new MultiButtonLink(
            new A(TestUserDirectoriesPage.BuildUrl(), "Test User Directories").ToModalLink(),
            new A(ListSecureCredentialsPage.BuildUrl(typeof(UsernamePasswordCredentials)), "Domain Credentials")
        );
    }

    [AjaxMethod]
    private static void WriteCurrentDomainName(AhHttpContext c)
    {
        // Domain lookup through System.DirectoryServices.ActiveDirectory works only on Windows, so
        // other platforms get a warning instead of an exception.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Throws when the machine is not joined to a domain or the domain cannot be
                // reached; the catch below turns that into a warning.
                var name = Domain.GetCurrentDomain().Name;
                c.Response.Write($"Search this machine's current domain ({name})");
            }
            catch (Exception ex)
            {
                // The exception message goes into the tooltip title, while the visible text keeps
                // the same shape as the success case.
                c.Response.Write(
                    new InfoBlock("Search this machine's current domain (unknown)")
                    {
                        Title = $"Error finding domain name: {ex.Message}",
                        Solid = false,
                        BlockType = InfoBlockType.Warning
                    }.ToString()
                );
            }
        }
        else
        {
            c.Response.Write(
                new InfoBlock("Search this machine's current domain (unknown)")
                {
                    Title = "Error finding domain name: Determining machine's domain only supported on Windows",
                    Solid = false,
                    BlockType = InfoBlockType.Warning
                }.ToString()
            );
        }
    }

    [AjaxMethod]
    private static void SetUserDirectoryEnabled(int userDirectoryId, bool enable)
    {
        // The "other enabled directories" check and the update run in one transaction, so they see
        // and change the same state.
        using (var context = new DB.Context())
        {
            context.BeginTransaction();

            // This query is deferred and runs only when Any() is called, inside the open
            // transaction. The built-in directory is not filtered out, so it counts as an enabled
            // alternative.
            var dirs = context.UserDirectories_GetDirectories()
                .Where(dir => dir.UserDirectory_Id != userDirectoryId)
                .Where(dir => dir.Enabled_Indicator == true);

            // to avoid accidentally locking users out, do not allow the last enabled directory to be disabled
            if (enable || dirs.Any())
            {
                // Enabling is always applied. Example: with only directory 5 enabled, disabling 5
                // finds no other enabled rows and nothing is written; if the built-in directory is
                // also enabled, disabling 5 goes ahead.
                context.UserDirectories_SetEnabled(userDirectoryId, enable);
            }

            // The commit runs even when nothing was written, so a refused disable finishes
            // silently without an error back to the caller.
            context.CommitTransaction();
            // Clears the cached directory list so the next login or page load sees the new enabled
            // state.
            WebSecurity.ClearCache();
        }
    }

    [AjaxMethod]
    private static void DeleteDirectory(int id)
    {
        // The built-in directory can never be deleted; the request simply returns.
        if (id == WebSecurity.BuiltInDirectoryId)
        {
            return;
        }

        using (var context = new DB.Context())
        {
            context.BeginTransaction();

            var dirs = context.UserDirectories_GetDirectories()
                .Where(dir => dir.UserDirectory_Id != id)
                .Where(dir => dir.Enabled_Indicator == true);

            // Deletion needs at least one other enabled directory, whether or not the target
            // itself is enabled. The page links delete only for disabled rows, but a direct call
            // is checked the same way.
            if (dirs.Any())
            {
                context.UserDirectories_DeleteDirectory(id);
            }

            context.CommitTransaction();
            // Clears the cache, as after enabling, so the deleted directory stops being used.
            WebSecurity.ClearCache();
        }
    }

    protected override void AddSideBySideResources()
    {
        // Adds the page's own stylesheet to the page's client resources.
        this.IncludeClientResource(new StylesheetResource("/pages/administration/security/userdirectories/manageuserdirectoriespage.cs.css"));
    }

    private void EnableBuiltInUserSignOn()
    {
        // No transaction or check is needed here, because turning a directory on can never leave
        // users without a way to log in.
        DB.UserDirectories_SetEnabled(WebSecurity.BuiltInDirectoryId, true);
        // The cache must be cleared before the redirect, or the reloaded page and the login checks
        // could still see built-in sign-on as disabled.
        WebSecurity.ClearCache();

        // Redirects to this page's own URL, so the reload shows the new built-in sign-on state.
        Context.Response.Redirect(BuildUrl());
    }
}
