/*
 * Renders an error page for a failed request, setting the HTTP status code and page title from a
 * WebError and linking to the error log. The error comes either from a cache, looked up by the
 * CachedErrorKey query argument, or from the instance passed to the constructor. When both exist,
 * the cache key wins. BuildUrl produces the cache-key form of the URL.
 */
using System;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Licensing;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Error;

[LicenseNotRequired]
[CanonicalUrl("/error")]
internal sealed class ErrorPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Set only by the WebError constructor; stays null when the page is created through its URL.
    /// </summary>
    private readonly WebError error;

    public static string BuildUrl(string cachedErrorKey) => HttpArgumentProvider.BuildUrl<ErrorPage>(
        Arg(nameof(CachedErrorKey), cachedErrorKey)
    );

    public ErrorPage()
    {
    }
    public ErrorPage(WebError error)
    {
        this.error = error;
    }

    public override bool IsModal
    {
        get
        {
            // When the current handler is this error page itself, asking it for IsModal would
            // re-enter this same getter, so false is returned directly.
            if (this.Context.Handler is ErrorPage)
                return false;
            // Otherwise the page mirrors the modal state of the page that failed, and any
            // exception while reading it falls back to non-modal.
            try
            {
                return (this.Context.Handler as BuildMasterSimplePage)?.IsModal == true;
            }
            catch
            {
                return false;
            }
        }
    }

    [QueryStringArgument(IsOptional = true)]
    public string CachedErrorKey { get; set; }

    protected override void CreateChildControls()
    {
        var error = this.GetErrorInfo();
        // The response carries the error's own status code, so the number shown in the heading and
        // the one sent to the client agree.
        this.Context.Response.StatusCode = (int)error.StatusCode;
        this.Title = error.Title;

        // The error log link targets _top so it opens in the whole browser window rather than
        // inside any modal frame the error appeared in.
        this.MainContent.Add(
            new Banner("Unexpected Error"),
            new ContentContainer(
                new Div(
                    new H2($"({(int)error.StatusCode}) {error.Title}"),
                    new Div(error.Exception?.Message ?? "-"),
                    new Div(
                        new P(
                            "For more information, visit the ",
                            new A(DiagnosticCenterPage.BuildUrl(), "Error Log Page")
                            {
                                Target = "_top",
                            },
                            "."
                        )
                    )
                )
                {
                    Class = "error-message-container"
                }
            )
        );
    }
    private WebError GetErrorInfo()
    {
        if (this.CachedErrorKey != null)
        {
            return WebErrorCache.Get(this.CachedErrorKey);
        }
        return this.error;
    }
    /// <summary>
    /// The empty body adds no privilege requirement of its own, so the page renders whatever the
    /// user's rights.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
