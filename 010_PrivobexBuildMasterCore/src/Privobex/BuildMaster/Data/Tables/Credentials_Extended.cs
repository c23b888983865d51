/*
 * Holds one row of the Credentials_Extended view: the Credentials columns plus application and
 * environment names. SecureCredentials, in the other partial declaration, reads Configuration_Xml.
 * A failed read is not cached, so each access tries again. QualifiedName is built from
 * Credential_Name and Application_Id.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "Credentials_Extended".</summary>
    public sealed partial class Credentials_Extended
    {
        public int Credential_Id { get; set; }
        public string Credential_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public string LegacyResourceCredentialType_Name { get; set; }
        public string Configuration_Xml { get; set; }
        public string Comments_Text { get; set; }
        public YNIndicator AllowFunctionAccess_Indicator { get; set; }
    }
}
