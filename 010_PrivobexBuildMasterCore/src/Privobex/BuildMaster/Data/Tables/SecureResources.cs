/*
 * Holds one secure resource's columns. The partial class in SecureResources.Sdk.cs reads
 * Configuration_Xml into a SecureResource, sets its CredentialName from Credential_Name, and
 * builds a qualified name from SecureResource_Name and Application_Id.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "SecureResources".</summary>
    public sealed partial class SecureResources
    {
        public int SecureResource_Id { get; set; }
        public string SecureResource_Name { get; set; }
        public string SecureResource_Description { get; set; }
        public string ResourceType_Code { get; set; }
        public int? Application_Id { get; set; }
        public int? Environment_Id { get; set; }
        public string Credential_Name { get; set; }
        public string Configuration_Xml { get; set; }
        public YNIndicator PrivilegesEnforced_Indicator { get; set; }
    }
}
