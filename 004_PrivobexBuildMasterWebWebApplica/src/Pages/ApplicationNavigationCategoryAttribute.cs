/*
 * Marks a class with one primary navigation category, which derived classes inherit and which
 * cannot be applied twice to the same class.
 */
using System;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
internal sealed class ApplicationNavigationCategoryAttribute : Attribute
{
    public ApplicationNavigationCategoryAttribute(PrimaryApplicationNavigationCategory primary)
    {
        this.Primary = primary;
    }

    /// <summary>
    /// Set only by the constructor and read-only afterwards.
    /// </summary>
    public PrimaryApplicationNavigationCategory Primary { get; }
}
