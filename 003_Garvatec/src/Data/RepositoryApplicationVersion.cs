using System;
using System.Diagnostics;
using Garvatec.Analyst.Data;

namespace Garvatec.Data
{
    /// <summary>
    ///     The view interface for a session archive's application version; the version of the application
    ///     that generated or otherwise instigated the session archive data.
    /// </summary>
    [DebuggerDisplay("{Name} Product: {Application.Product.Name} Application: {Application.Name}")]
    internal class RepositoryApplicationVersion : IRepositoryApplicationVersion
    {
        /// <summary>
        ///     Internal constructor.  Instances of this class are created by the parent application.
        /// </summary>
        internal RepositoryApplicationVersion(RepositoryApplication application, string name)
        {
            // Name keeps the original text. Version is the parsed form, so two names that differ
            // only in text still compare by number.
            Name = name;
            Application = application;
            // A name of two to four dot-separated non-negative integers is parsed. For example
            // "2.1.0" parses, while "2.1 beta" or null leave an empty Version (0.0).
            Version parsedVersion;
            Version = Version.TryParse(name, out parsedVersion) ? parsedVersion : new Version();
        }

        #region IRepositoryApplicationVersion Members

        /// <summary>
        ///     The human-readable value of the application version; typically set by the end-user or development staff.
        ///     May not be blank or null.<br />
        ///     The name must be unique within parent application but may only be a version number (and can
        ///     therefore match the product or application name...). It's recommended to use a combination
        ///     of readable text and version numbers
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        ///     The version converted to a standard System.Version object
        /// </summary>
        public Version Version
        {
            get;
            private set;
        }

        /// <summary>
        ///     The parent application associated with this version
        /// </summary>
        public IRepositoryApplication Application
        {
            get;
            private set;
        }

        #endregion
    }
}
