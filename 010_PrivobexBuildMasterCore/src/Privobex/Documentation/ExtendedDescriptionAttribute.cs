using System;

namespace Privobex.Documentation
{
    /// <summary>
    /// A short (title-like) and a long description of what the member it marks stands for.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class ExtendedDescriptionAttribute : Attribute
    {
        public ExtendedDescriptionAttribute(string shortDescription, string longDescription)
        {
            this.ShortDescription = shortDescription;
            this.LongDescription = longDescription;
        }

        public string ShortDescription { get; }
        public string LongDescription { get; }
    }
}
