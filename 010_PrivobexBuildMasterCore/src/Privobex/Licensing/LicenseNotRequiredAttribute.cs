using System;

namespace Privobex.Licensing
{
    /// <summary>The page, handler or AJAX method is served even when the product is not licensed (the licensing pages themselves).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
    public sealed class LicenseNotRequiredAttribute : Attribute
    {
    }

    /// <summary>The page or handler is served even when the database cannot be reached.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DatabaseNotRequiredAttribute : Attribute
    {
    }

    /// <summary>A handler that says itself whether it needs a valid licence.</summary>
    public interface ILicenseable
    {
        bool LicenseRequired { get; }
    }
}
