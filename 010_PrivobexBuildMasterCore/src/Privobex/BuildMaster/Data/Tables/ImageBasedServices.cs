/*
 * Carries one row of ImageBasedServices: a named service with repository, tag filter and
 * credential names as strings.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ImageBasedServices".</summary>
    public sealed partial class ImageBasedServices
    {
        public int ImageBasedService_Id { get; set; }
        public string ImageBasedService_Name { get; set; }
        public string Repository_Name { get; set; }
        public string TagFilter_Text { get; set; }
        public string Credential_Name { get; set; }
        /// <summary>
        /// Capabilities as one comma-separated string.
        /// </summary>
        public string Capabilities_Csv { get; set; }
    }
}
