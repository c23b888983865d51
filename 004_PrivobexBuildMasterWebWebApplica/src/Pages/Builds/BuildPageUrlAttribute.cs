/*
 * Marks a build page class with the path segment appended to its build URLs.
 */
using System;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
internal sealed class BuildPageUrlAttribute : Attribute
{
    public BuildPageUrlAttribute(string relativeUrl)
    {
        this.RelativeUrl = relativeUrl;
    }

    public string RelativeUrl { get; }
}
